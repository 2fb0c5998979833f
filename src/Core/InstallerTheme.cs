/*
 * Pushes the configured theme into the application-wide resource dictionary by replacing named
 * brush resources, then logs the theme and accent used. An accent from config.AccentColor, when it
 * parses, is folded into the palette first. The "Midnight" palette instead rewrites only the four
 * accent-related brushes and leaves the page brushes as they already are. That branch takes the
 * tint from the CardBgBrush already present, so it must be a SolidColorBrush in
 * Application.Current's resources before Apply runs.
 */
using System.Windows;
using System.Windows.Media;
using SolreRia.Theming;

namespace AppInstaller.Core
{
    public static class InstallerTheme
    {
        /// <summary>
        /// Applies the product theme, then the deployment's accent override.
        /// </summary>
        public static void Apply(InstallerConfig config)
        {
            var resources = Application.Current.Resources;
            // A null result means no accent override anywhere below.
            Color? accent = ThemePalette.TryParseHex(config.AccentColor);
            ThemePalette palette = ThemeCatalog.Get(config.Theme);

            // Midnight keeps its established contract: the accent drives only the
            // accent family and its tint, never a mix of the page.
            if (palette.Name == "Midnight")
            {
                if (accent.HasValue)
                {
                    // The tint comes from the card color already in the resources rather than
                    // palette.Surface, because this branch never rewrites CardBgBrush; it is
                    // blended with the accent using 0.16.
                    Color card = ((SolidColorBrush)resources["CardBgBrush"]).Color;
                    ThemePalette accented = palette.WithAccent(accent.Value);
                    ThemeResources.SetBrush(resources, "AccentBrush", accented.Accent);
                    ThemeResources.SetBrush(resources, "AccentHoverBrush", accented.AccentHover);
                    ThemeResources.SetBrush(resources, "OnAccentBrush", accented.OnAccent);
                    ThemeResources.SetBrush(resources, "AccentTintBrush",
                        ThemePalette.Blend(card, accent.Value, 0.16));
                }
                // Logged before the early return, so a Midnight run is recorded too.
                InstallLog.Write("Theme: Midnight" + (accent.HasValue ? " + accent " + ThemePalette.ToHex(accent.Value) : ""));
                return;
            }

            // The accent is folded in before any brush is set, so every brush below reads from the
            // accented palette.
            if (accent.HasValue) palette = palette.WithAccent(accent.Value);

            ThemeResources.SetBrush(resources, "BgBrush", palette.Bg);
            ThemeResources.SetBrush(resources, "CardBgBrush", palette.Surface);
            ThemeResources.SetBrush(resources, "CardBorderBrush", palette.Border);
            ThemeResources.SetBrush(resources, "AccentBrush", palette.Accent);
            ThemeResources.SetBrush(resources, "AccentHoverBrush", palette.AccentHover);
            ThemeResources.SetBrush(resources, "OnAccentBrush", palette.OnAccent);
            ThemeResources.SetBrush(resources, "TextBrush", palette.Text);
            ThemeResources.SetBrush(resources, "MutedTextBrush", palette.Muted);
            ThemeResources.SetBrush(resources, "DangerBrush", palette.Danger);
            ThemeResources.SetBrush(resources, "SuccessBrush", palette.Success);
            ThemeResources.SetBrush(resources, "AccentTintBrush", palette.AccentTint);
            ThemeResources.SetBrush(resources, "SuccessTintBrush", palette.SuccessTint);
            ThemeResources.SetBrush(resources, "DangerTintBrush", palette.DangerTint);
            ThemeResources.SetBrush(resources, "InputBgBrush", palette.Input);
            ThemeResources.SetBrush(resources, "HoverBrush", palette.Hover);
            // HoverBrush and ItemHoverBrush both take palette.Hover.
            ThemeResources.SetBrush(resources, "ItemHoverBrush", palette.Hover);
            // TrackBrush has no palette entry of its own; it is blended from Surface and Border
            // with 0.7.
            ThemeResources.SetBrush(resources, "TrackBrush",
                ThemePalette.Blend(palette.Surface, palette.Border, 0.7));
            ThemeResources.SetBrush(resources, "ChromeBrush", palette.Chrome);

            InstallLog.Write("Theme: " + palette.Name + (accent.HasValue ? " + accent " + ThemePalette.ToHex(accent.Value) : ""));
        }
    }
}
