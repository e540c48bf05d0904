/*
 * Cash count for one register that compares the counted amount with the system amount and labels
 * the result.
 */
namespace SELNOLIA.Desktop.Models
{
    public class ArqueoCajaModel
    {
        public long CajaId { get; set; }

        public decimal MontoSistema { get; set; }

        public decimal MontoContado { get; set; }

        /// <summary>
        /// A positive value means more cash was counted than expected: counted 1,050 against system
        /// 1,000 gives 50, which is reported as Sobrante.
        /// </summary>
        public decimal Diferencia => MontoContado - MontoSistema;

        public string Estado
        {
            get
            {
                if (Diferencia == 0)
                    return "Cuadrada";

                if (Diferencia > 0)
                    return "Sobrante";

                return "Faltante";
            }
        }
    }
}
