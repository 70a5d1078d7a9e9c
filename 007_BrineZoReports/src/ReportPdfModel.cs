using System;
using System.Collections.Generic;

namespace BrineZo.Reports
{
    /// <summary>
    /// Modèle d’entrée pour générer un PDF.
    /// </summary>
    public class ReportPdfModel
    {
        public bool TitleOnLeft { get; set; }
        public bool TitleAlignCenter { get; set; }
        public bool? Landscape { get; set; }
        public string? StatutoryForm { get; set; }
        public bool FontBold { get; set; }
        public bool FontItalic { get; set; }
        /// <summary>Police par défaut (voir <see cref="EffectiveFont" />).</summary>
        public const string DefaultFontFamily = "Segoe UI";
        /// <summary>
        /// Inclusive bounds shared by EffectiveScale and ScaleFromPercent through InRange, so a
        /// scale of exactly 0.7 or 1.6 is kept.
        /// </summary>
        public const double MinScale = 0.7;
        public const double MaxScale = 1.6;
        public const string StyleRegular = "Regular";
        public const string StyleBold = "Bold";
        public const string StyleItalic = "Italic";

        public string EffectiveFont
        {
            get
            {
                // A null, empty or whitespace-only FontFamily falls back to DefaultFontFamily; any
                // other value is returned trimmed, so " Arial " yields "Arial".
                if (!string.IsNullOrWhiteSpace(FontFamily))
                {
                    return FontFamily.Trim();
                }
                return DefaultFontFamily;
            }
        }

        public double EffectiveScale
        {
            get
            {
                // Any FontScale outside 0.7–1.6 reads as 1 rather than being clamped: 2.0 gives 1,
                // not 1.6. NaN also fails both comparisons and gives 1.
                if (!InRange(FontScale))
                {
                    return 1d;
                }
                return FontScale;
            }
        }

        private static bool InRange(double s) { return s >= MinScale && s <= MaxScale; }

        /// <summary>
        /// Convertit un pourcentage (70 %–160 %) en facteur d’échelle de police ; 1 si la valeur est invalide ou hors plage.
        /// </summary>
        public static double ScaleFromPercent(string percent)
        {
            // Parses with the invariant culture, so "85.5" works and "85,5" does not. Null or
            // unparsable input returns 1 instead of throwing.
            if (!double.TryParse(percent, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double p))
            {
                return 1d;
            }
            // The percent is divided by 100 and then range-checked: "85" gives 0.85 and is kept,
            // while "200" gives 2.0 and falls back to 1.
            double s = p / 100d;
            return InRange(s) ? s : 1d;
        }

        /// <summary>
        /// Comparison is ordinal and ignores case, so "bold" and "BOLD" both match. Null or any
        /// other text gives false, and "Regular" sets neither flag.
        /// </summary>
        public static bool BoldFromStyle(string style) { return string.Equals(style, StyleBold, System.StringComparison.OrdinalIgnoreCase); }
        public static bool ItalicFromStyle(string style) { return string.Equals(style, StyleItalic, System.StringComparison.OrdinalIgnoreCase); }

        public string CompanyName { get; set; } = "";
        public string CompanyAddress { get; set; } = "";
        public string CompanyCityLine { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>Sous-titre optionnel affiché sous le titre.</summary>
        public string SubTitle { get; set; } = "";
        public string HeaderRight { get; set; } = "";
        public string HeaderCenter { get; set; } = "";
        public List<(string Label, string Value)> FooterLines { get; set; } = new List<(string Label, string Value)>();
        /// <summary>Libellé, clé de colonne de <see cref="Rows"/>, alignement à droite, puis largeurs de colonne.</summary>
        public List<(string Key, string Heading, bool Right, double Flex, double Pt, double MinPt, double Preferred)> Columns { get; set; } = new List<(string Key, string Heading, bool Right, double Flex, double Pt, double MinPt, double Preferred)>();
        public List<Dictionary<string, string>> Rows { get; set; } = new List<Dictionary<string, string>>();
        public Dictionary<string, string> Totals { get; set; } = new Dictionary<string, string>();
        public HashSet<string> NoFitKeys { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        public string CompanyLicense { get; set; } = "";
        public string CompanyCity { get; set; } = "";
        public List<string> ReceiptDetailLines { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to the same family as DefaultFontFamily, so an untouched model and a blank
        /// FontFamily resolve to the same font.
        /// </summary>
        public string FontFamily { get; set; } = "Segoe UI";
        /// <summary>
        /// The default of 1 lies inside MinScale–MaxScale, so EffectiveScale returns it unchanged.
        /// </summary>
        public double FontScale { get; set; } = 1d;
    }
}
