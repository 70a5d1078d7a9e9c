using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One checkable row in a list of data categories, each with a code, a name, a module and an
/// optional count.
/// </summary>
public partial class BulkTypeVm : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property from this field, which raises change notices so
    /// the check box and the view model stay in step.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>Affichage seul : libellé court associé à la ligne.</summary>
    public string Hint { get; init; }

    /// <summary>Affichage seul : compte de la catégorie. 0 = pas de compte affiché.</summary>
    [ObservableProperty]
    private int count;

    /// <summary>Libellé d’affichage : nom seul si Count ≤ 0, sinon « Nom  (Count) ».</summary>
    public string Label => Count > 0 ? $"{Name}  ({Count})" : Name;

    /// <summary>
    /// Label is computed from Count, so the toolkit does not raise its change notice on its own;
    /// without this call the shown text would keep the old count after Count changes. Name is
    /// init-only, so Count is the only input that can change later.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(Label));

    /// <summary>Stable key of the data category.</summary>
    public string Code { get; init; } = "";

    /// <summary>Human-readable category name shown in the list.</summary>
    public string Name { get; init; } = "";

    /// <summary>Module / data-area group the category belongs to (for an optional grouped display).</summary>
    public string Module { get; init; } = "";
}

/// <summary>
/// Groupe-section de la liste : un module avec ses lignes <see cref="BulkTypeVm"/>.
/// </summary>
public sealed class BulkTypeGroupVm
{
    /// <summary>Nom du module (affichage seul).</summary>
    public string Module { get; init; } = "";

    /// <summary>Lignes du module.</summary>
    public IReadOnlyList<BulkTypeVm> Items { get; init; } = System.Array.Empty<BulkTypeVm>();
}
