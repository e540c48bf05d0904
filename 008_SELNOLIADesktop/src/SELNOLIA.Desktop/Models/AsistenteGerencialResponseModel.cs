/*
 * Response shown by the management assistant, made of a title, a summary, bullet points and a
 * suggested action, with a level that defaults to INFO and a matching color string.
 */
using System.Collections.Generic;

namespace SELNOLIA.Desktop.Models
{
    public sealed class AsistenteGerencialResponseModel
    {
        public string Titulo { get; set; } = "";

        public string Resumen { get; set; } = "";

        public List<string> Puntos { get; set; } = new();

        public string AccionRecomendada { get; set; } = "";

        public string Nivel { get; set; } = "INFO";

        public string NivelColor { get; set; } = "#38BDF8";
    }
}
