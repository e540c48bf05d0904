/*
 * Stateless helper: Fix depends only on its argument.
 */
namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Reemplaza secuencias de texto mal codificado (por ejemplo "Ã³" por "ó")
/// y símbolos dañados por equivalentes legibles.
/// </summary>
public static class TextEncodingRepairService
{
    public static string Fix(string? value)
    {
        // Null, empty and whitespace-only input all return an empty string. Other input is trimmed
        // before any replacement.
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Replacements run in sequence, each on the previous result. The last one removes every
        // U+FFFD replacement character still present.
        return text
            .Replace("Ã¡", "á")
            .Replace("Ã©", "é")
            .Replace("Ã\u00AD", "í")
            .Replace("Ã³", "ó")
            .Replace("Ãº", "ú")
            .Replace("Ã±", "ñ")
            .Replace("Ã\u0081", "Á")
            .Replace("Ã\u0089", "É")
            .Replace("Ã\u008D", "Í")
            .Replace("Ã\u0093", "Ó")
            .Replace("Ã\u009A", "Ú")
            .Replace("Ã\u0091", "Ñ")
            .Replace("Â¿", "¿")
            .Replace("Â¡", "¡")
            .Replace("Â©", "(c)")
            .Replace("â\u02DC\u00B0", "menu")
            .Replace("â\u0153\u201C", "OK")
            .Replace("â\u0153\u2022", "X")
            .Replace("\uFFFD", "");
    }
}
