using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using JalroLia.State;

namespace JalroLia
{
    /// <summary>
    /// Construction vocabulary for the workbench. Every surface in the shell is built out of
    /// these few pieces — separated panes, dense buttons with text labels, grid columns with a
    /// divider above every row instead of zebra striping, and segmented controls instead of
    /// toggle switches — because the goal is a tool that reads like Explorer / a debugger and
    /// needs no onboarding, not a card-based showcase.
    /// </summary>
    internal static class ClassicUi
    {
        // Every colour is a theme resource, so a template reskin restyles
        // the whole window without any of the surfaces knowing.
        internal static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

        /// <summary>
        /// Wrap each pivot page's content in a grid and pin the content to the top, then give every
        /// page the same minimum height — the tallest any of them needs — so switching tabs does not
        /// make the pane jump.
        /// </summary>
        internal static Pivot EqualTabs(Pivot tabs)
        {
            var pages = new List<(Grid Frame, FrameworkElement Content)>();
            foreach (var item in tabs.Items)
            {
                // Items that are not PivotItems, and pages whose content is not a
                // FrameworkElement, keep their content as it is. They take no part in the shared
                // height.
                if (item is not PivotItem page || page.Content is not FrameworkElement content)
                {
                    continue;
                }
                // An element can have only one parent, so it is detached from the page before it
                // goes into the new frame; adding it while the PivotItem still holds it would
                // throw.
                page.Content = null;
                // Start at the top, not the container's default stretch: a page with natural
                // height must close up under the tab bar, not float in the middle of a tall
                // empty area.
                content.VerticalAlignment = VerticalAlignment.Top;
                var frame = new Grid();
                frame.Children.Add(content);
                page.Content = frame;
                pages.Add((frame, content));
            }

            // Every page gets one height — the tallest any of them needs. A page whose content
            // has not been laid out yet is measured against the widest frame instead.
            void FitContent()
            {
                // Max throws on an empty sequence, so a pivot with no eligible pages is left
                // alone.
                if (pages.Count == 0)
                {
                    return;
                }
                double width = pages.Max(page => page.Frame.ActualWidth);
                double height = 0;
                foreach (var (_, content) in pages)
                {
                    // Margins included, so content that brings its own margin does not overflow the tab.
                    double desired = content.ActualHeight + content.Margin.Top + content.Margin.Bottom;
                    // A page that has not been laid out yet, such as a tab never shown, reports
                    // zero. It is measured against the widest frame instead, or against unbounded
                    // width if no frame has a width yet. DesiredSize already includes the margin,
                    // so none is added here.
                    if (content.ActualHeight <= 0)
                    {
                        content.Measure(new Size(width > 0 ? width : double.PositiveInfinity, double.PositiveInfinity));
                        desired = content.DesiredSize.Height;
                    }
                    // Rounding up keeps sub-pixel differences (212.4 becomes 213) from making
                    // pages disagree by a fraction. The height is rebuilt from scratch each time,
                    // so it can shrink as well as grow.
                    height = Math.Max(height, Math.Ceiling(desired));
                }
                foreach (var (frame, _) in pages)
                {
                    // Only when it would actually change: setting an equal value still schedules
                    // a layout pass.
                    if (Math.Abs(frame.MinHeight - height) > 0.5)
                    {
                        frame.MinHeight = height;
                    }
                }
            }
            foreach (var (_, content) in pages)
            {
                // Any page growing or shrinking, for example from wrapped text or late-filled
                // lists, re-levels every page.
                content.SizeChanged += (_, _) => FitContent();
            }
            tabs.Loaded += (_, _) => FitContent();
            // The newly selected page may only now have a real size, so the heights are recomputed
            // on every switch.
            tabs.SelectionChanged += (_, _) => FitContent();
            return tabs;
        }

        internal static TextBlock Text(string value, double size = 12, bool primary = false, string tone = "MxPrimaryText", bool wrap = false)
            => new TextBlock
            {
                Text = value,
                FontSize = size,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Brush(tone),
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };

        internal static TextBlock Body(string value) => Text(value, 12, false, "MxSecondaryText", wrap: true);
        internal static TextBlock Caption(string value) => Text(value, 11, false, "MxTertiaryText");

        /// <summary>
        /// Paint a button in an existing hue with white type, for surfaces that own their
        /// colour contract and must not follow the theme. The interaction states are set too,
        /// because <c>Control.Background</c> is only the <i>rest</i> fill: pointer-over is the hue
        /// lightened toward white, pressed is the hue darkened toward black.
        /// </summary>
        internal static T Filled<T>(T button, string brushKey) where T : Control
        {
            // The key must name a SolidColorBrush; any other brush type makes this cast throw.
            Windows.UI.Color from = ((SolidColorBrush)Brush(brushKey)).Color;
            var white = new SolidColorBrush(Colors.White);
            button.Background = Brush(brushKey);
            button.Foreground = white;
            button.Resources["ButtonBackground"] = Brush(brushKey);
            // Each channel moves 14% of the way toward 255 for pointer-over and 16% toward 0 for
            // pressed. For a channel of 32 that gives 32 + 223 × 0.14 = 63 on hover; for 200 it
            // gives 200 − 200 × 0.16 = 168 when pressed.
            button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(ClassicUi.Blend<T>(from, 0xFF, 0.14));
            button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(ClassicUi.Blend<T>(from, 0x00, 0.16));
            button.Resources["ButtonForeground"] = white;
            button.Resources["ButtonForegroundPointerOver"] = white;
            button.Resources["ButtonForegroundPressed"] = white;
            return button;
        }

        internal static T Flat<T>(T control) where T : Control
        {
            // The disabled state is set in one place for every surface, so a greyed button reads the same
            // in the tool bar, in a dialog and on a row action.
            var none = new SolidColorBrush(Colors.Transparent);
            // These resources are read by the control's own template, so the override affects only
            // this control.
            control.Resources["ButtonBackgroundDisabled"] = none;
            control.Resources["ButtonBorderBrushDisabled"] = none;
            control.Resources["ButtonForegroundDisabled"] = Brush("MxTertiaryText");
            return control;
        }

        /// <summary>
        /// Tool-bar / row action: an icon beside a legend.
        /// The glyph carries the meaning and the label makes it self-describing; without a
        /// label the tooltip names the button.
        /// </summary>
        internal static Button ToolButton(string glyph, string label, Action action, string tooltip = null)
        {
            var button = Flat(new Button { Style = (Style)Application.Current.Resources["MxToolButton"], Content = IconLabel(glyph, label) });
            // The label must not be null; Length is read directly. Screen readers get the label,
            // else the tooltip, else an empty name.
            button.SetValue(AutomationProperties.NameProperty, label.Length > 0 ? label : tooltip ?? "");
            // A tooltip is shown when one is given, or when there is no label for the icon to lean
            // on.
            if (tooltip != null || label.Length == 0)
            {
                ToolTipService.SetToolTip(button, tooltip ?? label);
            }
            // A null action is not caught here; it throws only when the button is clicked.
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// The one icon-plus-label vocabulary for every toolbar surface, so an add button
        /// reads as <c>+ New Connection</c> rather than the bare text.
        /// With <c>tinted = false</c> the glyph stays in the button's own foreground.
        /// </summary>
        internal static FrameworkElement IconLabel(string glyph, string label, bool tinted = true)
        {
            Ico Icon(double size) => new() { Kind = glyph, FontSize = size, Tone = tinted ? null : "none", VerticalAlignment = VerticalAlignment.Center };
            // With no label the icon stands alone at 15, a step larger than beside text. With no
            // glyph and a label, only the text is shown.
            if (label.Length == 0)
            {
                return Icon(15);
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (glyph.Length > 0)
            {
                row.Children.Add(Icon(14));
            }
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>Primary dialog action, in the accent button style.</summary>
        internal static Button AccentButton(string label, Action action = null, string icon = "")
        {
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                Content = IconLabel(icon, label, tinted: false),
                Height = 26,
                MinWidth = 64,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(4),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(button, label);
            if (action != null)
            {
                button.Click += (_, _) => action();
            }
            return button;
        }

        /// <summary>Untinted default button whose content can carry an icon beside a legend.</summary>
        internal static Button PlainButton(string label, Action action = null, string icon = "")
        {
            var button = new Button
            {
                Content = IconLabel(icon, label),
                Height = 26,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(4),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(button, label);
            if (action != null)
            {
                button.Click += (_, _) => action();
            }
            return button;
        }

        /// <summary>
        /// Flat text action for rows and tool bars, so repeated actions read as a list instead of a
        /// grid of coloured chips.
        /// </summary>
        internal static Button RowAction(string label, Action action = null, string tone = null)
        {
            var button = Flat(new Button { Style = (Style)Application.Current.Resources["MxRowAction"], Content = label, Height = 22 });
            if (tone != null)
            {
                button.Foreground = Brush(tone);
            }
            if (action != null)
            {
                button.Click += (_, _) => action();
            }
            return button;
        }

        /// <summary>
        /// A terse status mark. The light wash is derived from the tone's own hue (see <see cref="Tint"/>)
        /// rather than looked up, so pill colours cannot fall out of step with the text colour.
        /// </summary>
        internal static Border Badge(string text, string toneKey = null)
        {
            // Amber and green tones use dedicated text keys for readable type, while the wash
            // still derives from the tone itself. Other tone keys colour the text directly, and no
            // tone gives secondary text on the raised surface.
            TextBlock label = Text(text, 11, true, toneKey == "MxPendingAmber" ? "MxWarningText" : toneKey == "MxDemoGreen" ? "MxSuccessText" : toneKey ?? "MxSecondaryText");
            Brush wash = toneKey == null ? Brush("MxSurfaceRaised") : Tint(toneKey, 0x24);
            return new Border
            {
                Child = label,
                Background = wash,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
        }

        /// <summary>Small dot + label used in the tool rail to show runtime state at a glance.</summary>
        internal static FrameworkElement StatusPill(string text, string toneKey)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Brush(toneKey), VerticalAlignment = VerticalAlignment.Center });
            // A dot in the tertiary tone keeps its label at secondary strength; every other tone
            // gets primary text.
            row.Children.Add(Text(text, 12, false, toneKey == "MxTertiaryText" ? "MxSecondaryText" : "MxPrimaryText"));
            return row;
        }

        /// <summary>
        /// A resource colour at reduced opacity, for wash backgrounds behind it.
        /// Deriving from the resource keeps the wash in step with the tone on either palette.
        /// </summary>
        internal static SolidColorBrush Tint(string key, byte alpha)
        {
            // The key must name a SolidColorBrush. The given alpha replaces the colour's own, so
            // 0x24 yields about 14% opacity whatever the source opacity was.
            Windows.UI.Color c = ((SolidColorBrush)Brush(key)).Color;
            return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        internal static Rectangle Divider(bool vertical = false)
        {
            if (!vertical)
            {
                return new Rectangle { Height = 1, Fill = Brush("MxDivider"), HorizontalAlignment = HorizontalAlignment.Stretch };
            }
            return new Rectangle { Width = 1, Fill = Brush("MxDivider"), VerticalAlignment = VerticalAlignment.Stretch };
        }

        /// <summary>
        /// Titled pane header with a right-aligned action cluster, as every Explorer/IDE
        /// side panel has one.
        /// </summary>
        internal static Grid PaneHeader(string title, string count = "", params FrameworkElement[] actions)
        {
            var bar = new Grid
            {
                Height = 28,
                Padding = new Thickness(12, 0, 6, 0),
                ColumnSpacing = 6,
                Background = Brush("MxPanel"),
                BorderBrush = Brush("MxDivider"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // Title, star filler, actions: the filler pushes the action cluster against the right
            // edge however wide the bar is.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title_panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            title_panel.Children.Add(Text(title, 12, true));
            // The count must not be null; an empty string omits it.
            if (count.Length > 0)
            {
                title_panel.Children.Add(Caption(count));
            }
            bar.Children.Add(title_panel);

            var cluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            foreach (FrameworkElement action in actions)
            {
                cluster.Children.Add(action);
            }
            Grid.SetColumn(cluster, 2);
            bar.Children.Add(cluster);
            return bar;
        }

        /// <summary>Subsection title with a divider beneath it.</summary>
        internal static FrameworkElement SectionTitle(string title, string count = "")
        {
            var stack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 2) };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            header.Children.Add(Text(title, 12, true));
            if (count.Length > 0)
            {
                header.Children.Add(Caption(count));
            }
            stack.Children.Add(header);
            stack.Children.Add(Divider());
            return stack;
        }

        /// <summary>Column layout shared by a table's header and its rows so the columns line up.</summary>
        internal static Grid Columns(params GridLength[] widths)
        {
            // A header and its rows line up only when they are built from the same widths array;
            // the spacing is fixed here so it always matches.
            var grid = new Grid { ColumnSpacing = 10 };
            foreach (GridLength width in widths)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }
            return grid;
        }

        internal static Grid ColumnHeader(GridLength[] widths, params string[] labels)
        {
            var grid = Columns(widths);
            grid.Height = 24;
            // The same 12 side padding as TableRow. Without it the header captions would not sit
            // over their row cells even with identical column widths.
            grid.Padding = new Thickness(12, 0, 12, 0);
            grid.Background = Brush("MxPanel");
            grid.BorderBrush = Brush("MxDivider");
            grid.BorderThickness = new Thickness(0, 0, 0, 1);
            for (int i = 0; i < labels.Length; i++)
            {
                TextBlock label = Caption(labels[i]);
                // A label beyond the last defined column is clamped into the last column,
                // overlapping what is there.
                Grid.SetColumn(label, i);
                grid.Children.Add(label);
            }
            return grid;
        }

        /// <summary>
        /// One table row: columns instead of chip pills, a divider instead of a zebra fill. The row is
        /// transparent until hovered, which is what makes the no-zebra rule legible in practice.
        /// </summary>
        internal static Grid TableRow(GridLength[] widths, params FrameworkElement[] cells)
        {
            var row = Columns(widths);
            row.MinHeight = 30;
            row.Padding = new Thickness(12, 3, 12, 3);
            // A transparent brush rather than no brush keeps the whole row hit-testable, so hover
            // fires over the gaps between cells too.
            row.Background = new SolidColorBrush(Colors.Transparent);
            row.BorderBrush = Brush("MxDivider");
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            for (int i = 0; i < cells.Length; i++)
            {
                // Any vertical alignment the caller set on a cell is overwritten so every cell
                // centres in the row.
                cells[i].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cells[i], i);
                row.Children.Add(cells[i]);
            }
            row.PointerEntered += (_, _) => row.Background = Brush("MxRowHover");
            row.PointerExited += (_, _) => row.Background = new SolidColorBrush(Colors.Transparent);
            return row;
        }

        /// <summary>Labelled form field used by every settings and admin surface.</summary>
        internal static Grid FieldRow(string label, FrameworkElement control, double labelWidth = 112, FrameworkElement trailing = null)
        {
            var row = new Grid { ColumnSpacing = 10, MinHeight = 28 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            if (trailing != null)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            TextBlock caption = Text(label, 12, false, "MxSecondaryText");
            // The label column is a fixed width, so a long label wraps onto more lines rather than
            // being cut off with an ellipsis.
            caption.TextWrapping = TextWrapping.Wrap;
            caption.TextTrimming = TextTrimming.None;
            row.Children.Add(caption);
            control.VerticalAlignment = VerticalAlignment.Center;
            // A check box keeps its natural size; other controls fill the middle column at the
            // row's minimum height.
            if (control is Control c and not CheckBox)
            {
                c.MinHeight = 28;
                c.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            if (trailing != null)
            {
                Grid.SetColumn(trailing, 2);
                row.Children.Add(trailing);
            }
            if (label.Length > 0)
            {
                // The caption is a separate TextBlock, so the label is also given to the control
                // as its automation name.
                AutomationProperties.SetName(control, label);
            }
            return row;
        }

        /// <summary>Label/value strip for key run facts (provider, URL, port), bounded like a pane.</summary>
        internal static Border InfoStrip(params (string Label, string Value)[] pairs)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            // A pair with an empty value is dropped along with its label. A null value throws.
            foreach ((string label, string value) in pairs.Where(pair => pair.Value.Length > 0))
            {
                var pair_panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                pair_panel.Children.Add(Text(label, 12, false, "MxSecondaryText"));
                pair_panel.Children.Add(Text(value, 12, true, "MxPrimaryText"));
                row.Children.Add(pair_panel);
            }
            return Box(row, 10);
        }

        /// <summary>The one bordered panel recipe shared by every tab.</summary>
        internal static Border Box(UIElement child, double padding = 10)
            => new Border
            {
                Child = child,
                Padding = new Thickness(padding, Math.Max(0, padding - 3), padding, Math.Max(0, padding - 3)),
                CornerRadius = new CornerRadius(5),
                BorderBrush = Brush("MxDivider"),
                BorderThickness = new Thickness(1),
                Background = Brush("MxBackground"),
            };

        /// <summary>Floating-surface construction for popups/settings cards in secondary framework controls.</summary>
        internal static Border Card(UIElement child, Thickness? padding = null)
            => new Border
            {
                Child = child,
                Padding = padding ?? new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(6),
                BorderBrush = Brush("MxDivider"),
                BorderThickness = new Thickness(1),
                Background = Brush("MxPanel"),
            };

        /// <summary>
        /// Empty-state with a next action: a list that says "empty" with no way forward
        /// strands the operator mid-flow, so every surface that can be empty offers its remedy inline.
        /// </summary>
        internal static FrameworkElement EmptyState(string title, string body, FrameworkElement action = null, string icon = "")
        {
            var stack = new StackPanel { Spacing = 6, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
            if (icon.Length > 0)
            {
                stack.Children.Add(new Ico { Kind = icon, FontSize = 28, Tone = "muted", Margin = new Thickness(0, 0, 0, 4) });
            }
            TextBlock heading = Text(title, 13, true);
            heading.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(heading);
            TextBlock body_text = Body(body);
            body_text.TextAlignment = TextAlignment.Center;
            stack.Children.Add(body_text);
            if (action != null)
            {
                // The caller's alignment and margin on the action are overwritten so it centres
                // under the text.
                action.HorizontalAlignment = HorizontalAlignment.Center;
                action.Margin = new Thickness(0, 6, 0, 0);
                stack.Children.Add(action);
            }
            return stack;
        }

        /// <summary>
        /// A capped reading column: content fills the available width but never grows past the cap, and
        /// the remainder is left as gutter, so a wide window does not turn every dialog and
        /// settings section into a full-width run where form controls drift away from their labels.
        /// </summary>
        internal static Grid Column(UIElement content, double maxWidth)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = maxWidth });
            // The near-zero star column soaks up whatever the capped first column cannot take. At
            // 1200 wide with a 720 cap the content gets 720 and the gutter 480; at 500 wide the
            // content gets all of it.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) });
            if (content is FrameworkElement body)
            {
                // Any MaxWidth the content brings is cleared so the column's cap is the only
                // limit, and the content is stretched to fill it.
                body.MaxWidth = double.PositiveInfinity;
                body.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            grid.Children.Add(content);
            return grid;
        }

        /// <summary>Scrollable page container shared by settings, admin, and builder surfaces.</summary>
        internal static ScrollViewer Scroll(UIElement content, Thickness? padding = null)
            => new ScrollViewer
            {
                Content = content,
                Padding = padding ?? new Thickness(0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };

        internal static TextBox Input(string text = "", string placeholder = "")
            => new TextBox
            {
                Text = text,
                PlaceholderText = placeholder,
                FontSize = 12,
                MinHeight = 28,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4),
            };

        internal static ComboBox Combo()
            => new ComboBox
            {
                FontSize = 12,
                MinHeight = 28,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

        /// <summary>
        /// The shared code/script editing geometry: a chromeless, monospace, themed plain text area.
        /// Every script/text editor surface starts from this so the raw body shares one texture.
        /// </summary>
        internal static void CodeSurface(Control control)
        {
            // The area reads as an extension of its page: one colour, no inset border, no corner radius.
            Brush flush = Brush("MxBackground");
            var transparent = new SolidColorBrush(Colors.Transparent);
            // The template swaps these brushes per visual state. Overriding only the rest state
            // would let the default fill and border come back on hover, focus or disable.
            foreach (string state in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
            {
                control.Resources[state] = flush;
            }
            foreach (string state in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
            {
                control.Resources[state] = transparent;
            }
            control.BorderThickness = new Thickness(0);
            control.CornerRadius = new CornerRadius(0);
            control.Padding = new Thickness(14, 10, 14, 10);
            // A comma list is a fallback chain: Consolas is used where Cascadia Mono is not
            // installed.
            control.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            control.FontSize = 13;
        }

        /// <summary>
        /// Full-width list entry: the content fills the row and the whole row is the hit target, so a detailed activity row
        /// or settings item never has to hit a narrow hardcoded width. Content may be wrapping
        /// multi-line text.
        /// </summary>
        internal static Button ListRow(FrameworkElement content, Action action, string tooltip = null)
        {
            // double.NaN is the Auto value, and as a local value it takes precedence over any
            // Height the style sets.
            var button = Flat(new Button
            {
                Style = (Style)Application.Current.Resources["MxToolButton"],
                Content = content,
                // No fixed height: the row sizes to its content.
                Height = double.NaN,
                Padding = new Thickness(12, 6, 10, 6),
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderBrush = Brush("MxDivider"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            });
            if (tooltip != null)
            {
                ToolTipService.SetToolTip(button, tooltip);
            }
            // The action is required; a null one throws only at click time.
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>Move each channel of an opaque colour part of the way toward a target value.</summary>
        internal static Windows.UI.Color Blend<T>(Windows.UI.Color from, byte toward, double amount) where T : Control
            => Windows.UI.Color.FromArgb(
                255,
                (byte)(from.R + (toward - from.R) * amount),
                (byte)(from.G + (toward - from.G) * amount),
                (byte)(from.B + (toward - from.B) * amount));
    }
}
