/*
 * Builds the help page for one chapter as WPF elements, redrawing whenever the attached view model
 * raises Render. Attach subscribes to a ManualViewModel once it is both the DataContext and new,
 * and Detach drops it on unload. RenderChapter clears the page and the anchor map, turns each
 * block into an element through a per-kind builder, and then scrolls to a requested heading. The
 * view model's language choice, read through ShowEn and ShowHi, decides which text every builder
 * emits. Rich parses inline bold and code markers for every paragraph, list item, callout and
 * table cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineZo.Help;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Renders the bilingual help model as WPF elements.
/// </summary>
public partial class ManualView : UserControl
{
    /// <summary>
    /// Looked up on every access so a theme change is picked up; falls back to a fixed blue when
    /// there is no application or the resource is not a Brush.
    /// </summary>
    private static Brush Accent => Application.Current?
        .TryFindResource("Brush.AccentDark") as Brush ?? Frozen(29, 78, 216);

    /// <summary>
    /// Frozen brushes cannot change, so one instance can be shared by many elements; each call
    /// still creates a new brush.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The view model whose Render event is hooked, or null when detached; it also supplies
    /// Language, Status and ScreensDir.
    /// </summary>
    private ManualViewModel? subscribed;
    /// <summary>
    /// Heading id to its outer panel, rebuilt on every render; a repeated id keeps the last heading
    /// seen.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> anchors = new();

    public ManualView()
    {
        InitializeComponent();
        // Either DataContextChanged or Loaded may arrive first, so both call Attach, and its guard
        // turns the second call into a no-op.
        DataContextChanged += (_, _) => Attach();
        Loaded += (_, _) => Attach();
        // Unhooking on unload stops the view model's event from holding this control and redrawing
        // it while off screen.
        Unloaded += (_, _) => Detach();
        PreviewKeyDown += OnKeyDown;
    }

    private void Attach()
    {
        // Skipping the already subscribed model keeps the handler from being added twice and
        // avoids a needless redraw.
        if (DataContext is not ManualViewModel vm || vm == subscribed)
            return;
        // Drops any earlier model first, so only one Render source drives the page.
        Detach();
        vm.Render += RenderChapter;
        subscribed = vm;
        // Draws the current selection at once rather than waiting for the next Render event; with
        // no selection the status text shows.
        RenderChapter(vm.SelectedEntry?.Chapter, vm.SelectedEntry?.Heading);
    }

    private void Detach()
    {
        if (subscribed == null) return;
        subscribed.Render -= RenderChapter;
        subscribed = null;
    }

    /// <summary>The plain help file, with its find and print.</summary>
    private void HelpFile_Click(object sender, RoutedEventArgs e) =>
        new HelpDialog { Owner = Window.GetWindow(this) }.ShowDialog();

    /// <summary>
    /// PreviewKeyDown tunnels, so Ctrl+F reaches here even when a child has focus; marking it
    /// handled stops further key processing.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// With no model attached both languages show. ShowEn is false only in Hindi mode and ShowHi
    /// only in English mode.
    /// </summary>
    private ManualViewModel.Lang Lang => subscribed?.Language ?? ManualViewModel.Lang.Both;
    private bool ShowEn => Lang != ManualViewModel.Lang.Hindi;
    private bool ShowHi => Lang != ManualViewModel.Lang.English;

    // ---------- rendering ----------
    private void RenderChapter(Chapter? chapter, Heading? goTo)
    {
        // Clearing anchors together with the children keeps every id pointing at an element on the
        // current page.
        Page.Children.Clear();
        anchors.Clear();
        if (chapter == null)
        {
            Page.Children.Add(new TextBlock
            {
                Text = subscribed?.Status ?? "",
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 0)
            });
            return;
        }

        // Only images advance the counter, and the pre-increment makes the first one Figure 1.
        var figure = 0;
        foreach (var block in chapter.Blocks)
        {
            FrameworkElement? element = block switch
            {
                Heading h => HeadingBlock(h),
                Para p => Bilingual(p.Text, 13.5, new Thickness(0, 0, 0, 9)),
                Img i => ImageBlock(i, ++figure),
                ListBlock l => ListBlockElement(l),
                Callout c => CalloutBlock(c),
                TableBlock t => TableBlockElement(t),
                _ => null
            };
            // Block kinds with no builder yield null and are left out.
            if (element != null)
                Page.Children.Add(element);
        }
        // A chapter opens at its top unless a heading target is found below.
        PageScroll.ScrollToTop();

        // The scroll is queued at Loaded priority so the new elements are laid out first; an
        // unknown heading id leaves the page at the top.
        if (goTo != null && anchors.TryGetValue(goTo.Id, out var target))
            Dispatcher.BeginInvoke(new Action(() => target.BringIntoView()),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private FrameworkElement HeadingBlock(Heading h)
    {
        // Level 1 is 22, level 2 is 16.5, and every deeper level is 14.
        var size = h.Level switch { 1 => 22.0, 2 => 16.5, _ => 14.0 };
        var panel = new StackPanel
        {
            Margin = new Thickness(0, h.Level == 1 ? 0 : 16, 0, 7)
        };

        var row = new DockPanel();
        // The edition chip is added first and docked right; the title, added last, fills the width
        // that remains.
        if (h.Edition is { } edition)
        {
            var chip = new Border
            {
                Background = Frozen(253, 230, 138),
                CornerRadius = new CornerRadius(3),
                BorderBrush = Frozen(217, 119, 6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = edition,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Frozen(120, 53, 15)
                }
            };
            row.Children.Add(chip);
        }
        // Only the chip can be present at this point, so it is the child that gets docked.
        if (row.Children.Count > 0)
            DockPanel.SetDock(row.Children[0], Dock.Right);

        var text = new TextBlock
        {
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (ShowEn)
            text.Inlines.Add(new Run(h.Text.En));
        // Hindi is appended only when flagged and non-empty, after three spaces when English
        // precedes it on the same line.
        if (ShowHi && h.Text.HasHindi && h.Text.Hi.Length > 0)
        {
            text.Inlines.Add(new Run((ShowEn ? "   " : "") + h.Text.Hi)
            {
                Foreground = HindiInk
            });
        }
        row.Children.Add(text);
        panel.Children.Add(row);

        // Give H1/H2 a rule beneath.
        if (h.Level <= 2)
            panel.Children.Add(new Border
            {
                Height = h.Level == 1 ? 3 : 1,
                Background = h.Level == 1 ? Accent : Rule,
                Margin = new Thickness(0, 5, 0, 0)
            });

        // Map the topic id to the outer panel for cross-reference navigation.
        anchors[h.Id] = panel;
        return panel;
    }

    /// <summary>
    /// Bilingual paragraph. When both languages show, Hindi is set off by a thin rule on its left.
    /// </summary>
    private FrameworkElement Bilingual(Bi text, double size, Thickness margin,
        bool markHindi = true)
    {
        var panel = new StackPanel { Margin = margin };
        // The side rule is used only when both languages show and both texts are non-empty.
        var both = ShowEn && ShowHi && text.HasHindi && text.En.Length > 0 && text.Hi.Length > 0;

        if (ShowEn && text.En.Length > 0)
            panel.Children.Add(Rich(text.En, size, Ink, default));
        // Hindi text also shows without the HasHindi flag when English is hidden, so Hindi mode is
        // not left blank.
        if (ShowHi && text.Hi.Length > 0 && (text.HasHindi || !ShowEn))
        {
            var hi = Rich(text.Hi, size, HindiInk,
                both ? new Thickness(both && markHindi ? 8 : 0, 2, 0, 0) : default);
            if (both && markHindi)
            {
                panel.Children.Add(new Border
                {
                    BorderBrush = Rule,
                    BorderThickness = new Thickness(2, 0, 0, 0),
                    Margin = new Thickness(0, 3, 0, 0),
                    Child = hi
                });
            }
            else
            {
                panel.Children.Add(hi);
            }
        }
        return panel;
    }

    /// <summary>
    /// Rich text with light inline formatting. Bold opens only on "**" and pairs with the next "**";
    /// code opens on a back-quote, pairs with the next and renders as a grey box.
    /// A marker with no partner is kept.
    /// </summary>
    private static TextBlock Rich(string s, double size, Brush colour, Thickness margin = default)
    {
        var tb = new TextBlock
        {
            FontSize = size,
            Foreground = colour,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = size * 1.5,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Margin = margin
        };
        var buf = new StringBuilder();

        // Emits the buffered plain text as one Run; an empty buffer adds nothing.
        void Flush()
        {
            if (buf.Length == 0) return;
            tb.Inlines.Add(new Run(buf.ToString()));
            buf.Clear();
        }

        var i = 0;
        while (i < s.Length)
        {
            if (s[i] == '`')
            {
                // Searching starts after the opening quote, so any match is above zero and -1
                // means unpaired. For "Press `Ctrl` now" this gives Run "Press ", a code box
                // "Ctrl", then Run " now".
                var end = s.IndexOf('`', i + 1);
                if (end > 0)
                {
                    Flush();
                    tb.Inlines.Add(new InlineUIContainer(new Border
                    {
                        Background = CodeBg,
                        BorderBrush = CodeEdge,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(4, 0, 4, 1),
                        Margin = new Thickness(1, 0, 1, 0),
                        Child = new TextBlock
                        {
                            Text = s[(i + 1)..end],
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = size - 1.5,
                            Foreground = Ink
                        }
                    }) { BaselineAlignment = System.Windows.BaselineAlignment.Center });
                    i = end + 1;
                    continue;
                }
            }
            // Code is tested before bold, and each span's content is taken verbatim, so markers
            // inside it are not parsed. For "a **b** c" this gives "a ", bold "b", " c"; "****"
            // yields an empty bold run.
            if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '*')
            {
                var end = s.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (end > 0)
                {
                    Flush();
                    tb.Inlines.Add(new Run(s[(i + 2)..end]) { FontWeight = FontWeights.Bold });
                    i = end + 2;
                    continue;
                }
            }
            // Single asterisks and unpaired markers are copied into the plain text as they are.
            buf.Append(s[i]);
            i++;
        }
        Flush();
        return tb;
    }

    /// <summary>
    /// Shared palette for all pages; the brushes are frozen so the statics can be reused by every
    /// element.
    /// </summary>
    private static readonly Brush Ink = Frozen(11, 18, 32);
    private static readonly Brush HindiInk = Frozen(51, 65, 85);
    private static readonly Brush Muted = Frozen(71, 85, 105);
    private static readonly Brush Rule = Frozen(203, 213, 225);
    private static readonly Brush CodeBg = Frozen(226, 232, 240);
    private static readonly Brush CodeEdge = Frozen(148, 163, 184);
    private static readonly Brush Zebra = Frozen(248, 250, 252);
    private static readonly Brush FrameEdge = Frozen(148, 163, 184);

    private FrameworkElement ImageBlock(Img img, int number)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 14) };
        // With no view model the file name resolves against the process working directory.
        var path = Path.Combine(subscribed?.ScreensDir ?? "", img.File);

        // Frame each screenshot so it stands apart from the page background.
        if (File.Exists(path))
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad caching reads the whole file at EndInit, so the file is not kept open after
            // loading.
            bmp.UriSource = new Uri(Path.GetFullPath(path));
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // The header is read without decoding pixels just to learn the width. Images wider
            // than 1400 px are decoded at 1400 px with their height scaled to match, so 2800×1600
            // becomes 1400×800.
            using (var stream = File.OpenRead(path))
                if (BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None).Frames[0].PixelWidth > 1400)
                    bmp.DecodePixelWidth = 1400;
            bmp.EndInit();
            bmp.Freeze();
            // DownOnly with MaxWidth at the decoded width lets the image shrink to fit the page
            // but never grow past its own size.
            var image = new Image
            {
                Source = bmp,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = bmp.PixelWidth
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            panel.Children.Add(new Border
            {
                BorderBrush = FrameEdge,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = image
            });
        }
        else
        {
            // A missing file still gets a caption and uses up its figure number, so later figures
            // keep their numbers.
            panel.Children.Add(new TextBlock
            {
                Text = "[ screenshot missing: " + img.File + " ]",
                Foreground = Muted,
                FontStyle = FontStyles.Italic
            });
        }

        var cap = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        cap.Inlines.Add(new Run($"Figure {number} - ")
        {
            FontWeight = FontWeights.Bold,
            Foreground = Accent
        });
        // The caption reads "Figure n - ", then English, then " / " and Hindi when both show.
        if (ShowEn)
            cap.Inlines.Add(new Run(img.Caption.En) { FontStyle = FontStyles.Italic });
        if (ShowHi && img.Caption.HasHindi && img.Caption.Hi.Length > 0)
        {
            cap.Inlines.Add(new Run((ShowEn ? "  /  " : "") + img.Caption.Hi)
            {
                FontStyle = FontStyles.Italic
            });
        }
        panel.Children.Add(cap);
        return panel;
    }

    private FrameworkElement ListBlockElement(ListBlock list)
    {
        var grid = new Grid { Margin = new Thickness(6, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // n counts items from 1; it is the numbered marker and, minus one, the grid row.
        var n = 0;
        foreach (var item in list.Items)
        {
            n++;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var marker = new TextBlock
            {
                Text = list.Numbered ? $"{n}." : "•",
                FontWeight = FontWeights.Bold,
                Foreground = Accent,
                FontSize = 13.5,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(marker, n - 1);
            grid.Children.Add(marker);
            var body = Bilingual(item, 13.5, new Thickness(0, 0, 0, 6));
            Grid.SetRow(body, n - 1);
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
        }
        return grid;
    }

    private FrameworkElement CalloutBlock(Callout callout)
    {
        // Kind "tip" or "warn" picks its colours and labels; any other value, including null,
        // falls to Note.
        var (label, rawLabel, accent, fill, edge) = callout.Kind switch
        {
            "tip" => ("Tip", "टिप", Frozen(20, 83, 45), Frozen(220, 252, 231), Frozen(134, 239, 172)),
            "warn" => ("Warning", "सावधान", Frozen(127, 29, 29), Frozen(254, 226, 226), Frozen(252, 165, 165)),
            _ => ("Note", "नोट", Frozen(30, 41, 59), Frozen(226, 232, 240), Frozen(203, 213, 225))
        };

        var body = new StackPanel();
        var heading = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = accent,
            Margin = new Thickness(0, 0, 0, 4),
            Text = ShowEn && ShowHi ? label + "  /  " + rawLabel : (ShowHi ? rawLabel : label)
        };
        body.Children.Add(heading);
        foreach (var paragraph in callout.Paragraphs)
            body.Children.Add(Bilingual(paragraph, 13, new Thickness(0, 0, 0, 4)));

        // The outer border gives the fill and thin edge, and the inner border draws the 4 px
        // accent bar on the left.
        return new Border
        {
            Background = fill,
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 4, 0, 12),
            Child = new Border
            {
                BorderBrush = accent,
                BorderThickness = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(11, 9, 11, 7),
                Child = body
            }
        };
    }

    private FrameworkElement TableBlockElement(TableBlock table)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 12) };
        // The first row fixes the column count; extra cells in later rows are dropped and short
        // rows leave blank cells.
        var cols = table.Rows.Count > 0 ? table.Rows[0].Count : 0;

        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var r = 0; r < table.Rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var isHeader = r == 0;
            for (var c = 0; c < table.Rows[r].Count && c < cols; c++)
            {
                // Cells draw only right and bottom lines and the outer frame draws left and top,
                // so each grid line is drawn once. Body rows alternate, with row 1 white and row 2
                // striped.
                var cell = new Border
                {
                    BorderBrush = Rule,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Background = isHeader ? CodeBg : (r % 2 == 0 ? Zebra : Brushes.White),
                    Padding = new Thickness(8, 5, 8, 5),
                    Child = Bilingual(table.Rows[r][c], 12.5, default, markHindi: false)
                };
                if (isHeader)
                    cell.Child.SetValue(TextElement.FontWeightProperty, FontWeights.Bold);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return new Border
        {
            BorderBrush = Rule,
            BorderThickness = new Thickness(1, 1, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid
        };
    }
}
