/*
 * Maps icon kind names to a glyph in a bundled icon font plus a default tone name, and turns tone
 * names into brushes from the application resources. Ico is a FontIcon that reruns this lookup
 * whenever Kind or Tone is set, so it always shows the latest pair. When loaded, it walks up the
 * visual tree to the first button or menu item, subscribes to that control's IsEnabledChanged and
 * dims itself while the control is disabled. It drops that subscription on unload and before each
 * new search. Menu builds a 14-point Ico with a 1-pixel margin for use in menus.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;

namespace JalroLia
{
    /// <summary>
    /// Pack icons on a FontIcon, drawn from the bundled Tabler icon font.
    /// </summary>
    internal static class MxIcons
    {
        /// <summary>Tone name for icons drawn in the inherited foreground;
        /// also the tone returned for unknown kinds.</summary>
        internal const string None = "none";

        /// <summary>
        /// The ms-appx URI points at the packaged font file, and the part after '#' picks the font
        /// family inside it. Every Ico shares this one instance.
        /// </summary>
        internal static readonly FontFamily Font = new FontFamily("ms-appx:///Assets/Icons/tabler-icons-300.ttf#tabler-icons");
        /// <summary>
        /// Live view of the table's keys, in no guaranteed order.
        /// </summary>
        internal static IEnumerable<string> Names => Table.Keys;

        // kind → (Tabler codepoint, default tone).
        private static readonly Dictionary<string, (string Glyph, string Tone)> Table = new()
        {
            ["x"]=("\uEB55", "none"), ["chevron-down"]=("\uEA5F", "none"), ["chevron-left"]=("\uEA60", "none"), ["chevron-right"]=("\uEA61", "none"), ["chevron-up"]=("\uEA62", "none"), ["pencil"]=("\uEB04", "none"), ["search"]=("\uEB1C", "none"), ["settings"]=("\uEB20", "none"), ["adjustments-horizontal"]=("\uEC38", "none"), ["dots"]=("\uEA95", "none"), ["copy"]=("\uEA7A", "none"), ["eye"]=("\uEA9A", "none"), ["eye-off"]=("\uECF0", "none"), ["minus"]=("\uEAF2", "none"),
            ["plus"]=("\uEB0B", "blue"), ["refresh"]=("\uEB13", "blue"), ["external-link"]=("\uEA99", "blue"), ["app-window"]=("\uEFE6", "blue"), ["browser-plus"]=("\uEFD7", "blue"), ["template"]=("\uEB39", "blue"), ["layout-grid"]=("\uEDBA", "blue"), ["layout-columns"]=("\uEAD4", "blue"), ["layout-rows"]=("\uEAD8", "blue"), ["layout-bottombar"]=("\uEAD3", "blue"), ["layout-dashboard"]=("\uF02C", "blue"), ["square"]=("\uEB2C", "blue"), ["square-plus"]=("\uEB2A", "blue"), ["grid-4x4"]=("ﲥ", "blue"), ["chart-candle"]=("\uEA5A", "blue"), ["chart-line"]=("\uEA5C", "blue"), ["chart-area-line"]=("\uEA57", "blue"), ["chart-bar"]=("\uEA59", "blue"), ["user-circle"]=("\uEF68", "blue"), ["device-floppy"]=("\uEB62", "blue"), ["file-plus"]=("\uEAA0", "blue"), ["link"]=("\uEADE", "blue"), ["paperclip"]=("\uEB02", "blue"), ["arrow-up"]=("\uEA25", "blue"), ["trending-up"]=("\uEB43", "blue"), ["microphone"]=("\uEAF0", "blue"), ["history"]=("\uEBEA", "blue"), ["restore"]=("\uFAFD", "blue"), ["news"]=("\uEAFD", "blue"), ["login"]=("\uEBA7", "blue"),
            ["robot"]=("\uF00B", "green"), ["player-play"]=("\uED46", "green"), ["check"]=("\uEA5E", "green"), ["circle-check"]=("\uEA67", "green"), ["plug-connected"]=("\uF00A", "green"),
            ["bell"]=("\uEA35", "amber"), ["star"]=("\uEB2E", "amber"), ["key"]=("\uEAC7", "amber"), ["clock"]=("\uEA70", "amber"), ["alert-triangle"]=("\uEA06", "amber"), ["basket"]=("\uEBE1", "amber"), ["calendar-event"]=("\uEA52", "amber"), ["stopwatch"]=("ﾛ", "amber"), ["folder"]=("\uEAAD", "amber"), ["folder-open"]=("\uFAF7", "amber"), ["folders"]=("\uEAAE", "amber"), ["player-pause"]=("\uED45", "amber"),
            ["code"]=("\uEA77", "violet"), ["braces"]=("\uEBCC", "violet"), ["sparkles"]=("\uF6D7", "violet"), ["math-function"]=("\uEEB2", "violet"), ["chart-dots"]=("\uEE2F", "violet"), ["chart-histogram"]=("\uF65C", "violet"), ["wand"]=("\uEBCB", "violet"), ["tool"]=("\uEB40", "violet"), ["file-code"]=("\uEBD0", "violet"), ["flask"]=("\uEBD2", "violet"), ["report-analytics"]=("\uEECB", "violet"),
            ["trash"]=("\uEB41", "coral"), ["player-stop"]=("\uED4A", "coral"), ["alert-circle"]=("\uEA05", "coral"), ["arrow-down"]=("\uEA16", "coral"), ["trending-down"]=("\uEB42", "coral"), ["logout"]=("\uEBA8", "coral"), ["plug-connected-x"]=("\uF0A0", "coral"),
            ["pointer"]=("\uF265", "teal"), ["crosshair"]=("\uEC3E", "teal"), ["line"]=("\uEC40", "teal"), ["separator-vertical"]=("\uEC7A", "teal"), ["slashes"]=("\uF588", "teal"), ["menu-deep"]=("\uFAFB", "teal"), ["polygon"]=("\uEFD0", "teal"), ["wave-saw-tool"]=("\uECD3", "teal"), ["activity-heartbeat"]=("\uF0DB", "teal"), ["spacing-horizontal"]=("\uEF54", "teal"), ["chart-arcs"]=("\uEE28", "teal"), ["wave-sine"]=("\uECD4", "teal"), ["arrow-bar-up"]=("\uEA10", "teal"), ["arrow-bar-down"]=("\uEA0D", "teal"), ["chart-dots-2"]=("\uF097", "teal"), ["chart-pie"]=("\uEA5D", "teal"), ["chart-infographic"]=("\uEE30", "teal"), ["chart-bar-popular"]=("ﻷ", "teal"), ["arrows-vertical"]=("\uEB5B", "teal"), ["arrows-horizontal"]=("\uEB59", "teal"), ["dimensions"]=("\uEE7B", "teal"), ["brush"]=("\uEBB8", "teal"), ["highlight"]=("\uEF3F", "teal"), ["rectangle"]=("\uED37", "teal"), ["square-rotated"]=("\uECDF", "teal"), ["circle"]=("\uEA6B", "teal"), ["oval-vertical"]=("\uF02D", "teal"), ["triangle"]=("\uEB44", "teal"), ["route"]=("\uEB17", "teal"), ["vector-spline"]=("\uF565", "teal"), ["vector-bezier-arc"]=("\uF4CD", "teal"), ["vector-bezier-2"]=("\uF1A3", "teal"), ["vector-bezier"]=("\uEF1D", "teal"), ["arrow-up-right"]=("\uEA24", "teal"), ["arrow-left"]=("\uEA19", "teal"), ["arrow-right"]=("\uEA1F", "teal"), ["text-size"]=("\uF2B1", "teal"), ["note"]=("\uEB6D", "teal"), ["report-money"]=("\uEECD", "teal"), ["tag"]=("𐂖", "teal"), ["message-2"]=("\uEAEC", "teal"), ["message-dots"]=("\uEAEE", "teal"), ["map-pin"]=("\uEAE8", "teal"), ["sign-right"]=("\uF06C", "teal"), ["table"]=("\uEBA1", "teal"), ["text-resize"]=("\uEF87", "teal"), ["pinned"]=("\uED60", "teal"), ["flag"]=("\uEAA6", "teal"), ["ruler-2"]=("\uEED2", "teal"),
        };

        // Lookup(kind) → (glyph, default tone). Unknown kinds log a warning and
        // draw nothing, so a new icon shows up in the run log instead of as an
        // invisible gap.
        internal static (string Glyph, string Tone) Lookup(string kind)
        {
            // For example, "plus" returns its glyph with tone "blue".
            if (Table.TryGetValue(kind, out var icon))
                return icon;
            // An empty kind, which is what a new Ico starts with and what a null Kind becomes,
            // returns quietly without logging.
            if (kind.Length > 0)
                RunLog.Line($"unknown icon '{kind}'");
            // An empty glyph renders nothing. The "none" tone makes ToneBrush return null, so the
            // icon keeps its inherited foreground.
            return ("", None);
        }

        // Resolves the tone name to the theme icon brush; null for no tint.
        internal static Brush? ToneBrush(string tone)
        {
            // "none" and any unlisted tone fall through to null. "muted" borrows a text brush
            // rather than an icon brush.
            var key = tone switch
            {
                "blue" => "MxIconBlue", "green" => "MxIconGreen", "amber" => "MxIconAmber",
                "violet" => "MxIconViolet", "coral" => "MxIconCoral", "teal" => "MxIconTeal",
                "muted" => "MxTertiaryText",
                _ => null,
            };
            // The resource is read on every call, so Apply uses whatever brush the application
            // resources hold at that moment.
            return key is null ? null : (Brush)Application.Current.Resources[key];
        }


        // ── Menu consumption helper ────────────────────────────────────────
        internal static Ico Menu(string kind, string? tone = null) => new()
        {
            Kind = kind,
            Tone = tone, // null → the table default resolves inside Ico.Apply
            FontSize = 14,
            Margin = new Thickness(1),
        };
    }

    /// <summary>
    /// One pack icon. Dims to 0.4 opacity while its nearest button or menu-item
    /// ancestor is disabled.
    /// </summary>
    public sealed class Ico : FontIcon
    {
        /// <summary>
        /// Starts empty so the first Apply, and any lookup before Kind is set, logs nothing.
        /// </summary>
        private string _kind = "";
        /// <summary>
        /// Null means the kind's own default tone from the table applies.
        /// </summary>
        private string? _tone;
        /// <summary>
        /// The control whose IsEnabledChanged this icon subscribed to. It is kept so Detach can
        /// unsubscribe. It is null while unloaded or when no button or menu-item ancestor exists.
        /// </summary>
        private Control? _owner;

        public Ico()
        {
            FontFamily = MxIcons.Font;
            FontSize = 14;
            // Keeps the glyph at its set size when the system text scale changes.
            IsTextScaleFactorEnabled = false;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public string Kind
        {
            get => _kind;
            // Each set reruns Apply, so setting Kind and Tone in either order gives the same final
            // glyph and brush.
            set { _kind = value ?? ""; Apply(); }
        }

        // Null uses the kind's default tone.
        public string? Tone
        {
            get => _tone;
            // Changing only the tone still redoes the full lookup, because the fallback tone comes
            // from the kind.
            set { _tone = value; Apply(); }
        }

        private void Apply()
        {
            var (glyph, kindDefaultTone) = MxIcons.Lookup(_kind);
            Glyph = glyph;
            // An explicit tone wins over the kind default. For example, Kind "plus" with Tone
            // "coral" gets the coral brush, while Tone null gets "blue".
            var brush = MxIcons.ToneBrush(_tone ?? kindDefaultTone);
            // Clearing the local value, rather than leaving the old brush, removes a previous tint
            // when the tone becomes untinted, letting the inherited foreground show again.
            if (brush is not null)
                Foreground = brush;
            else
                ClearValue(IconElement.ForegroundProperty);
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            // Loaded can fire again when the element is re-added to the tree. Detaching first
            // avoids a second subscription or a stale owner.
            Detach();
            for (DependencyObject? node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
            {
                // The nearest matching ancestor wins. The loop breaks at the first one, so outer
                // buttons are ignored.
                if (node is ButtonBase or MenuFlyoutItem or MenuFlyoutSubItem)
                {
                    _owner = (Control)node;
                    _owner.IsEnabledChanged += OnOwnerEnabledChanged;
                    break;
                }
            }
            // Runs even when no owner was found. Opacity then resets to 1.
            Dim();
        }

        /// <summary>
        /// Unsubscribing stops the owner from calling back into an icon that has left the tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

        private void Detach()
        {
            if (_owner is not null)
            {
                // The handler is removed before the reference is cleared so the unsubscribe
                // reaches the same control that was subscribed to.
                _owner.IsEnabledChanged -= OnOwnerEnabledChanged;
                _owner = null;
            }
        }

        private void OnOwnerEnabledChanged(object sender, DependencyPropertyChangedEventArgs args) => Dim();

        private void Dim()
        {
            // The property pattern fails on a null owner, so an icon with no owner stays fully
            // opaque. Only a found owner with IsEnabled false gives 0.4.
            Opacity = _owner is { IsEnabled: false } ? 0.4 : 1;
        }
    }
}
