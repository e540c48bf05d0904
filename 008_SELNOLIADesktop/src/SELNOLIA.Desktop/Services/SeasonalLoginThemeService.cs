/*
 * Chooses the colors and artwork for the login screen according to the current day. A text file in
 * the config folder turns seasonal themes on or off, and any failure to read it counts as on. When
 * themes are on, an environment variable can force a theme by key. Otherwise the date is matched
 * against fixed month and day windows, and the first match wins. Seasonal themes are built on each
 * call, and ToBrush turns their color strings into frozen brushes.
 */
using System.IO;

using System.Windows.Media;

namespace SELNOLIA.Desktop.Services;
public sealed class SeasonalLoginThemeService
{
    /// <summary>
    /// The file sits in RuntimePathService.ConfigDirectory, and its trimmed text decides whether
    /// seasonal themes are used.
    /// </summary>
    private const string SettingsFileName = "login-seasonal-theme.config";

    /// <summary>
    /// The default theme, returned when seasonal themes are off or a preview key is unknown. It is
    /// the only theme kept as one shared instance.
    /// </summary>
    private static readonly SeasonalLoginTheme Original =
        new(
            key: "original",
            nameKey: "Login.SeasonOriginal",
            background: "#08111F",
            backgroundSecondary: "#020617",
            panel: "#0F172A",
            panelSecondary: "#1E293B",
            primary: "#0EA5E9",
            primaryDark: "#2563EB",
            accent: "#38BDF8",
            accentText: "",
            muted: "#94A3B8",
            artworkFileName: "original.png");

    /// <summary>
    /// Defaults to enabled. A missing file, any I/O error, or any text other than "disabled"
    /// returns true. The check ignores case and surrounding whitespace, so "off" or an empty file
    /// still counts as enabled.
    /// </summary>
    public bool IsEnabled()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return true;
            }

            return !File.ReadAllText(path).Trim()
                .Equals("disabled", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Creates the config folder first, because this file may be the first one written there.
    /// Errors are swallowed, so a failed write silently keeps the previous setting.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(RuntimePathService.ConfigDirectory);
            File.WriteAllText(GetSettingsPath(), enabled ? "enabled" : "disabled");
        }
        catch
        {
            // Las preferencias visuales no deben impedir el acceso.
        }
    }

    public SeasonalLoginTheme GetThemeForToday()
    {
        if (!IsEnabled())
        {
            return Original;
        }

        // A non-blank preview environment variable overrides the date. An unrecognised key falls
        // back to Original, not to the date-based theme.
        var preview = Environment.GetEnvironmentVariable("SELNOLIA_SEASON_PREVIEW");
        if (!string.IsNullOrWhiteSpace(preview))
        {
            return GetThemeByKey(preview.Trim()) ?? Original;
        }

        return GetThemeForDate(DateTime.Today);
    }

    /// <summary>
    /// The tests run in a fixed order and the first match wins. The two three-day independence
    /// windows are checked first, so they take precedence over the winter and summer windows that
    /// contain them.
    /// </summary>
    public static SeasonalLoginTheme GetThemeForDate(DateTime today)
    {
        if (today.Month == 2 && today.Day is >= 26 and <= 28)
        {
            return IndependenceTheme("independencia-do", "Login.IndependenceDO", "independence-do.png");
        }

        if (today.Month == 7 && today.Day is >= 3 and <= 5)
        {
            return IndependenceTheme("independencia-us", "Login.IndependenceUS", "independence-us.png");
        }

        // Start (12,1) is later than end (1,7) in the same year, so IsBetween treats the window as
        // wrapping around the year. Month 12 day 20 and month 1 day 3 both match.
        if (IsBetween(today, 12, 1, 1, 7))
        {
            return new SeasonalLoginTheme(
                key: "navidad",
                nameKey: "Login.SeasonChristmas",
                background: "#051835",
                backgroundSecondary: "#031024",
                panel: "#CC051C42",
                panelSecondary: "#ABDEFF",
                primary: "#16C0FF",
                primaryDark: "#0566FF",
                accent: "#A8E6FF",
                accentText: "",
                muted: "#E7F8FF",
                artworkFileName: "christmas.png");
        }

        // Each of the five season windows ends the day before the next one begins. Every day of
        // the year, month 2 day 29 included, falls into one of them.
        if (IsBetween(today, 1, 8, 3, 19))
        {
            return new SeasonalLoginTheme(
                key: "invierno",
                nameKey: "Login.SeasonWinter",
                background: "#051835",
                backgroundSecondary: "#031024",
                panel: "#CC051C42",
                panelSecondary: "#ABDEFF",
                primary: "#16C0FF",
                primaryDark: "#0566FF",
                accent: "#A8E6FF",
                accentText: "",
                muted: "#E7F8FF",
                artworkFileName: "winter.png");
        }

        if (IsBetween(today, 3, 20, 6, 20))
        {
            return new SeasonalLoginTheme(
                key: "primavera",
                nameKey: "Login.SeasonSpring",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#CC08224C",
                panelSecondary: "#CAE6FF",
                primary: "#26CAFF",
                primaryDark: "#0588FF",
                accent: "#FFB4D1",
                accentText: "",
                muted: "#CFFFD7",
                artworkFileName: "spring.png");
        }

        if (IsBetween(today, 6, 21, 9, 21))
        {
            return new SeasonalLoginTheme(
                key: "verano",
                nameKey: "Login.SeasonSummer",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#CC06244E",
                panelSecondary: "#B3E2FF",
                primary: "#32BFFF",
                primaryDark: "#0677FF",
                accent: "#FFE8A6",
                accentText: "",
                muted: "#00D5EE",
                artworkFileName: "summer.png");
        }

        if (IsBetween(today, 9, 22, 11, 30))
        {
            return new SeasonalLoginTheme(
                key: "otono",
                nameKey: "Login.SeasonAutumn",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#DD0D182E",
                panelSecondary: "#CB825B",
                primary: "#FF901E",
                primaryDark: "#F97316",
                accent: "#FF901E",
                accentText: "",
                muted: "#FFB44F",
                artworkFileName: "autumn.png");
        }

        return Original;
    }

    /// <summary>
    /// Both independence themes share one palette and differ only in key, name key and artwork
    /// file.
    /// </summary>
    private static SeasonalLoginTheme IndependenceTheme(
        string key,
        string name,
        string artwork)
    {
        return new SeasonalLoginTheme(
            key: key,
            nameKey: name,
            background: "#08111F",
            backgroundSecondary: "#020617",
            panel: "#DD0D182E",
            panelSecondary: "#E11D48",
            primary: "#38BDF8",
            primaryDark: "#2563EB",
            accent: "#38BDF8",
            accentText: "",
            muted: "#E7F8FF",
            artworkFileName: artwork);
    }

    /// <summary>
    /// Lower-cases the key with the invariant culture and accepts Spanish and English aliases,
    /// including both otono and otoño. It always returns the Spanish canonical key, and returns
    /// null for an unknown key.
    /// </summary>
    private static SeasonalLoginTheme? GetThemeByKey(string themeKey)
    {
        return themeKey.ToLowerInvariant() switch
        {
            "independencia-do" => IndependenceTheme(
                "independencia-do", "Login.IndependenceDO", "independence-do.png"),

            "independencia-us" => IndependenceTheme(
                "independencia-us", "Login.IndependenceUS", "independence-us.png"),

            "navidad" or "christmas" => new SeasonalLoginTheme(
                key: "navidad",
                nameKey: "Login.SeasonChristmas",
                background: "#051835",
                backgroundSecondary: "#031024",
                panel: "#CC051C42",
                panelSecondary: "#ABDEFF",
                primary: "#16C0FF",
                primaryDark: "#0566FF",
                accent: "#A8E6FF",
                accentText: "",
                muted: "#E7F8FF",
                artworkFileName: "christmas.png"),

            "invierno" or "winter" => new SeasonalLoginTheme(
                key: "invierno",
                nameKey: "Login.SeasonWinter",
                background: "#051835",
                backgroundSecondary: "#031024",
                panel: "#CC051C42",
                panelSecondary: "#ABDEFF",
                primary: "#16C0FF",
                primaryDark: "#0566FF",
                accent: "#A8E6FF",
                accentText: "",
                muted: "#E7F8FF",
                artworkFileName: "winter.png"),

            "primavera" or "spring" => new SeasonalLoginTheme(
                key: "primavera",
                nameKey: "Login.SeasonSpring",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#CC08224C",
                panelSecondary: "#CAE6FF",
                primary: "#26CAFF",
                primaryDark: "#0588FF",
                accent: "#FFB4D1",
                accentText: "",
                muted: "#CFFFD7",
                artworkFileName: "spring.png"),

            "verano" or "summer" => new SeasonalLoginTheme(
                key: "verano",
                nameKey: "Login.SeasonSummer",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#CC06244E",
                panelSecondary: "#B3E2FF",
                primary: "#32BFFF",
                primaryDark: "#0677FF",
                accent: "#FFE8A6",
                accentText: "",
                muted: "#00D5EE",
                artworkFileName: "summer.png"),

            "autumn" or "otono" or "otoño" or "fall" => new SeasonalLoginTheme(
                key: "otono",
                nameKey: "Login.SeasonAutumn",
                background: "#08111F",
                backgroundSecondary: "#020617",
                panel: "#DD0D182E",
                panelSecondary: "#CB825B",
                primary: "#FF901E",
                primaryDark: "#F97316",
                accent: "#FF901E",
                accentText: "",
                muted: "#FFB44F",
                artworkFileName: "autumn.png"),

            "original" => Original,

            _ => null
        };
    }

    /// <summary>
    /// Parses any string that BrushConverter accepts, such as #RRGGBB or the eight-digit form that
    /// also carries alpha. The brush is frozen, which makes it immutable and usable from other
    /// threads. A result that is not a solid color brush becomes Transparent.
    /// </summary>
    public static System.Windows.Media.Brush ToBrush(string color)
    {
        if (new System.Windows.Media.BrushConverter().ConvertFromString(color)
            is System.Windows.Media.SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }

        return System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>
    /// If the lookup returns null, empty or whitespace, the raw key, such as Login.SeasonWinter, is
    /// shown instead.
    /// </summary>
    public static string GetLocalizedThemeName(
        string themeNameKey,
        LocalizationService localizationService)
    {
        var localized = localizationService.T(themeNameKey);

        if (!string.IsNullOrWhiteSpace(localized))
        {
            return localized;
        }

        return themeNameKey;
    }

    private static string GetSettingsPath()
    {
        return Path.Combine(
            RuntimePathService.ConfigDirectory,
            SettingsFileName);
    }

    /// <summary>
    /// Compares only the day part, inclusive at both ends, and builds both bounds in the date's own
    /// year.
    /// </summary>
    private static bool IsBetween(
        DateTime date,
        int startMonth,
        int startDay,
        int endMonth,
        int endDay)
    {
        // For example, take month 3 day 19. With window (1,8)-(3,19), start is not after end and
        // the date equals end, so it matches. With window (3,20)-(6,20), the date is before start
        // and does not match.
        var start = new DateTime(date.Year, startMonth, startDay);
        var end = new DateTime(date.Year, endMonth, endDay);

        // When start falls after end, a date matches if it is on or after start, or on or before
        // end.
        if (start <= end)
        {
            return date.Date >= start && date.Date <= end;
        }

        // Rango cruzando fin/inicio de año.
        return date.Date >= start || date.Date <= end;
    }
}
