/*
 * Describes a login-screen colour theme as an immutable record holding a key, a display-name key,
 * colour strings, decorative text and an artwork file name. A second constructor forwards its
 * arguments to the primary one by position.
 */
namespace SELNOLIA.Desktop.Services;

public sealed record SeasonalLoginTheme(
    string Key,
    string DisplayNameKey,
    string LeftBackground,
    string RightBackground,
    string PanelBackground,
    string PanelBorder,
    string FieldBorder,
    string ButtonPrimary,
    string Accent,
    string DecorativeText,
    string DecorativeForeground,
    string ArtworkFileName)
{
    // Nombres que usa SeasonalLoginThemeService al crear cada tema.
    public SeasonalLoginTheme(string key, string nameKey, string background, string backgroundSecondary, string panel, string panelSecondary, string primary, string primaryDark, string accent, string accentText, string muted, string artworkFileName, bool named = true)
        : this(key, nameKey, background, backgroundSecondary, panel, panelSecondary, primary, primaryDark, accent, accentText, muted, artworkFileName) { }

    /// <summary>
    /// Compares the key without regard to case, so "Original" and "ORIGINAL" both mark the original
    /// theme.
    /// </summary>
    public bool IsOriginal => Key.Equals("original", StringComparison.OrdinalIgnoreCase);
}
