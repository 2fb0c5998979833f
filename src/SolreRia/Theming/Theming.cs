using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SolreRia.Theming;

/// <summary>
/// A complete color set for one theme. Everything in the UI is painted from these
/// few values, so adding a theme is adding one line to the catalog - no control
/// needs to know which theme is active.
/// </summary>
public sealed record ThemePalette(
    string Name,
    bool IsDark,
    Color Bg,        // window background
    Color Surface,   // cards / panels
    Color Border,    // outlines and dividers
    Color Accent,    // primary actions and highlights
    Color Text,      // primary text
    Color Muted,     // secondary text
    Color Success,
    Color Danger,
    Color Warning,
    Color Chrome,
    Color Input,     // text boxes
    Color Hover)
{
    public Color AccentHover => Shade(Accent, IsDark ? -0.14 : -0.12);
    public Color SuccessHover => Shade(Success, -0.14);
    public Color OnAccent => ReadableOn(Accent);
    public Color OnSuccess => ReadableOn(Success);

    public Color AccentTint => Blend(Surface, Accent, IsDark ? 0.16 : 0.10);
    public Color SuccessTint => Blend(Surface, Success, IsDark ? 0.16 : 0.10);
    public Color DangerTint => Blend(Surface, Danger, IsDark ? 0.16 : 0.10);

    /// A raised control: clearly above the surface, with a little hover room left.
    public Color ButtonBg => Blend(Surface, Hover, 0.5);

    /// Sunken wells (folder picker, code): slightly below the surface behind them.
    public Color InsetBg => Blend(Bg, Surface, 0.4);

    public Color ConsoleBg => IsDark ? Shade(Bg, -0.25) : Color.FromRgb(250, 251, 253);
    public Color ConsoleHeader => Blend(ConsoleBg, Chrome, 0.7);

    public Color CodeText => IsDark ? Hex("#34D399") : Hex("#047857");
    public Color CodeAlt => IsDark ? Hex("#38BDF8") : Hex("#0369A1");
    public Color CodeWarn => IsDark ? Hex("#FBBF24") : Hex("#B45309");

    // Translucent layers: themed by being paler/darker rather than by a colour
    // that would have to change with the theme.
    public Color Overlay => IsDark ? Color.FromArgb(204, 9, 10, 18) : Color.FromArgb(140, 30, 34, 48);

    /// <summary>
    /// The derived colours are computed properties, so they follow the new accent.
    /// </summary>
    public ThemePalette WithAccent(Color accent) => this with { Accent = accent };

    public static Color Hex(string value) => (Color)ColorConverter.ConvertFromString(value);

    public static Color? TryParseHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        // The '#' is prepended so bare hex parses, which also means named colours are rejected.
        if (!s.StartsWith('#')) s = "#" + s;
        try { return (Color)ColorConverter.ConvertFromString(s); }
        catch { return null; }
    }

    /// <summary>
    /// Alpha is dropped, so the result always parses back as opaque.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// An amount of 0 returns from and 1 returns to; for example, 0.5 between 0 and 255 gives 128
    /// after rounding.
    /// </summary>
    public static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount),
        (byte)Math.Round(from.G + (to.G - from.G) * amount),
        (byte)Math.Round(from.B + (to.B - from.B) * amount));

    /// <summary>
    /// Positive amounts move toward white and negative toward black; -0.14 keeps 86% of each
    /// channel, so 200 becomes 172.
    /// </summary>
    public static Color Shade(Color c, double amount) => amount >= 0
        ? Blend(c, Colors.White, amount)
        : Blend(c, Colors.Black, -amount);

    public static double Luminance(Color c)
    {
        double Channel(byte v)
        {
            var x = v / 255.0;
            // sRGB channel linearisation, which must run before weighting or mid-greys come out
            // too dark.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// The readable one of the two choices, by contrast rather than by naming.
    public static Color ReadableOn(Color background)
    {
        // Contrast ratios as (lighter + 0.05) / (darker + 0.05), with white at luminance 1 and
        // black at 0. The crossover is near l = 0.18: l = 0.18 gives 1.05 / 0.23 ≈ 4.57 against
        // white and 0.23 / 0.05 = 4.6 against black, so dark text wins.
        var l = Luminance(background);
        var againstLight = 1.05 / (l + 0.05);
        var againstDark = (l + 0.05) / 0.05;
        // Dark text is #111111 rather than pure black, so the comparison against black is a close
        // estimate.
        return againstDark > againstLight ? Color.FromRgb(0x11, 0x11, 0x11) : Colors.White;
    }
}

/// <summary>
/// Writes frozen color brushes into a resource dictionary under the given keys.
/// </summary>
public static class ThemeResources
{
    public static void SetBrush(ResourceDictionary resources, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can be shared across threads and skips change tracking; replacing the key
        // is what updates its consumers.
        brush.Freeze();
        resources[key] = brush;
    }
}

/// <summary>
/// The available themes and a pleasant default.
/// </summary>
public static class ThemeCatalog
{
    public const string Default = "Midnight";

    /// <summary>
    /// Hex throws on a bad string, so one wrong entry fails the whole catalog at type
    /// initialisation.
    /// </summary>
    public static IReadOnlyList<ThemePalette> All { get; } = new[]
    {
        // name      dark  bg        surface   border    accent    text      muted     success   danger    warning   chrome    input     hover
        P("Midnight", true,  "#0F1117", "#181924", "#26283B", "#6366F1", "#F8FAFC", "#94A3B8", "#10B981", "#EF4444", "#F59E0B", "#141622", "#12131C", "#292B40"),
        P("Daylight", false, "#F3F4F8", "#FFFFFF", "#DDE1EA", "#4F46E5", "#111827", "#5B6475", "#059669", "#DC2626", "#B45309", "#E9EBF2", "#F8F9FC", "#E4E7F0"),
        P("Ocean",    true,  "#0B1622", "#102233", "#1E3A52", "#0EA5E9", "#E6F4FF", "#8FB3CC", "#14B8A6", "#F43F5E", "#F59E0B", "#0D1B29", "#0C1A27", "#1A3248"),
        P("Forest",   true,  "#0E1512", "#15201B", "#253A2F", "#16A34A", "#ECFDF3", "#9DB8A8", "#65A30D", "#F87171", "#FBBF24", "#111A16", "#101915", "#203127"),
        P("Dracula",  true,  "#1E1F29", "#282A36", "#3B3E51", "#BD93F9", "#F8F8F2", "#A4ABCF", "#2EB872", "#FF5555", "#F1FA8C", "#21222C", "#1F2029", "#343746"),
        P("Nord",     true,  "#242933", "#2E3440", "#3B4252", "#5E81AC", "#ECEFF4", "#A3ACBD", "#4C8C6A", "#BF616A", "#D08770", "#272C36", "#262B35", "#434C5E"),
        P("Sunset",   true,  "#1A1215", "#241A1E", "#3D2A30", "#F97316", "#FFF4ED", "#C4A69B", "#10B981", "#EF4444", "#FACC15", "#1E1518", "#1C1417", "#36252B"),
        P("Blossom",  false, "#FDF2F6", "#FFFFFF", "#F3D3E0", "#DB2777", "#2A1320", "#7A5566", "#059669", "#DC2626", "#B45309", "#FBE7EF", "#FFF8FB", "#F8DDE8"),
        P("Graphite", true,  "#161616", "#1F1F1F", "#333333", "#3B82F6", "#F5F5F5", "#A3A3A3", "#16A34A", "#EF4444", "#F59E0B", "#1A1A1A", "#181818", "#2C2C2C"),
        P("High Contrast", true, "#000000", "#000000", "#FFFFFF", "#FFD400", "#FFFFFF", "#E0E0E0", "#00C853", "#FF4D4D", "#FFD400", "#000000", "#0A0A0A", "#333333"),
    };

    /// <summary>
    /// "System" leads the list but has no palette; Exists accepts it and Get maps it.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = new[] { SystemTheme }.Concat(All.Select(p => p.Name)).ToArray();

    public const string SystemTheme = "System";

    private static ThemePalette P(string name, bool dark, string bg, string surface, string border,
        string accent, string text, string muted, string success, string danger,
        string warning, string chrome, string input, string hover) =>
        new(name, dark, ThemePalette.Hex(bg), ThemePalette.Hex(surface), ThemePalette.Hex(border),
            ThemePalette.Hex(accent), ThemePalette.Hex(text), ThemePalette.Hex(muted),
            ThemePalette.Hex(success), ThemePalette.Hex(danger), ThemePalette.Hex(warning),
            ThemePalette.Hex(chrome), ThemePalette.Hex(input), ThemePalette.Hex(hover));

    public static bool Exists(string? name) =>
        !string.IsNullOrWhiteSpace(name) && Names.Any(n => n.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    public static ThemePalette Get(string? name)
    {
        var n = (name ?? "").Trim();
        // "System" is not in All, so it has to be resolved before the lookup or it would fall
        // through to Default.
        if (n.Equals(SystemTheme, StringComparison.OrdinalIgnoreCase))
            n = WindowsUsesLightTheme() ? "Daylight" : Default;
        // A null, blank or unknown name yields Default rather than throwing.
        return All.FirstOrDefault(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase))
               ?? All.First(p => p.Name == Default);
    }

    public static bool WindowsUsesLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a non-int value or any registry error reads as dark, which picks
            // Default.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }
}
