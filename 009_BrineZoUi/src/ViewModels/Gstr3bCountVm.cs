/*
 * Two display-only row types for the GSTR-3B screen. Count rows carry their own indent and
 * emphasis flags. Table rows derive bold, highlight, note and indent from a single Kind string.
 * Both expose the indent as a left-only Thickness for binding.
 */
using System.Windows;

namespace BrineZo.Ui.ViewModels;

/// <summary>One summary count row (Total / Included / Not Relevant / …).</summary>
public class Gstr3bCountVm
{
    public string Label { get; init; } = "";
    public string Count { get; init; } = "";
    public bool Bold { get; init; }
    public bool Muted { get; init; }
    public double Indent { get; init; }
    public Thickness LabelMargin => new(Indent, 0, 0, 0);
}

/// <summary>One GSTR-3B table row.</summary>
public class Gstr3bRowVm
{
    public string Kind { get; init; } = "Data";   // Plain|Highlight|Section|Header|Data|Note
    public string Label { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Igst { get; init; } = "";
    public string Cgst { get; init; } = "";
    public string Sgst { get; init; } = "";
    public string Cess { get; init; } = "";
    public string Tax { get; init; } = "";

    public bool IsHighlight => Kind == "Highlight";
    public bool IsBold => Kind is "Plain" or "Section" or "Header" or "Highlight";
    public bool IsNote => Kind == "Note";
    /// <summary>
    /// Data rows indent 18 and notes indent 34; any other Kind, including an unrecognised string,
    /// gets 0.
    /// </summary>
    public double Indent => Kind switch { "Data" => 18, "Note" => 34, _ => 0 };
    public Thickness LabelMargin => new(Indent, 0, 0, 0);
}
