/*
 * History record of one cash register session that derives the expected cash and the count
 * difference from its stored amounts, then turns them into an arqueo label.
 */
namespace SELNOLIA.Desktop.Models
{
    public class CajaHistorialModel
    {
        public long CajaId { get; set; }

        public int UsuarioId { get; set; }

        public string Usuario { get; set; } = "";

        public int SucursalId { get; set; }

        public string Sucursal { get; set; } = "";

        public DateTime FechaApertura { get; set; }

        public DateTime? FechaCierre { get; set; }

        public decimal MontoInicial { get; set; }

        public decimal Entradas { get; set; }

        public decimal Salidas { get; set; }

        public decimal MontoFinal { get; set; }

        public string Estado { get; set; } = "";

        /// <summary>
        /// The opening float plus money in, minus money out: 1,000 + 5,000 − 500 gives 5,500.
        /// </summary>
        public decimal SistemaEsperado =>
            MontoInicial + Entradas - Salidas;

        public decimal Diferencia =>
            MontoFinal - SistemaEsperado;

        /// <summary>
        /// An open session is reported as Abierta before any amount is compared. Otherwise a final
        /// amount of 5,450 against an expected 5,500 gives −50, which is Faltante.
        /// </summary>
        public string EstadoArqueo
        {
            get
            {
                if (Estado.Equals("Abierta", StringComparison.OrdinalIgnoreCase))
                    return "Abierta";

                if (Diferencia == 0)
                    return "Cuadrada";

                if (Diferencia > 0)
                    return "Sobrante";

                return "Faltante";
            }
        }
    }
}
