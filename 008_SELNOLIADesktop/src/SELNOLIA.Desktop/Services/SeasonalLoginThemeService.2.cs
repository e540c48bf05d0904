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
    public bool IsOriginal => Key.Equals("original", StringComparison.OrdinalIgnoreCase);
}
