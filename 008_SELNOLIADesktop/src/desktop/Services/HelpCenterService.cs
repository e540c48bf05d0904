/*
 * Supplies help topics from HelpTopicCatalog and filters them by free-text query or by page name.
 * Buscar compares text only after Normalize strips accents, lowercases letters and turns every
 * other character into a space.
 */
using System.Globalization;
using System.Text;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class HelpCenterService
{
    public List<HelpCenterTopicModel> ObtenerTemas()
    {
        return HelpTopicCatalog.Create();
    }

    /// <summary>
    /// After common Spanish filler words are dropped, a topic matches only if every remaining word
    /// occurs as a substring of its combined fields; an empty query therefore returns all topics.
    /// </summary>
    public List<HelpCenterTopicModel> Buscar(IEnumerable<HelpCenterTopicModel> topics, string query)
    {
        var normalized = Normalize(query);
        var words = normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !new[] { "como", "que", "el", "la", "los", "las", "un", "una", "de", "del", "en", "al", "a", "para", "por", "y" }.Contains(w, StringComparer.Ordinal))
            .ToArray();

        return topics.Where(t =>
        {
            var searchable = Normalize(string.Join(" ", t.Titulo, t.Categoria, t.Resumen, t.Antes, t.Pasos, t.Efectos, t.Problemas, t.Recomendacion, t.PalabrasClave));
            return words.All(word => searchable.Contains(word, StringComparison.Ordinal));
        }).ToList();
    }

    public string? TopicForPage(string page)
    {
        return ObtenerTemas().FirstOrDefault(t => t.Pages.Contains(page, StringComparer.Ordinal))?.Key;
    }

    /// <summary>
    /// Example: "¿Cómo cerrar Caja?" becomes " como cerrar caja ", because FormD splits accents off
    /// as non-spacing marks, which are then skipped.
    /// </summary>
    private static string Normalize(string value)
    {
        var sb = new StringBuilder();
        var formD = value.Normalize(NormalizationForm.FormD);
        foreach (var c in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
