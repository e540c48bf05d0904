/*
 * Per-branch dashboard row with sales, inventory, stock alerts and open registers, plus a status
 * label that defaults to Estable with a green color string.
 */
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Models
{
    public sealed class BranchDashboardModel
    {
        public int SucursalId { get; set; }
        public string Sucursal { get; set; } = "";
        public decimal VentasHoy { get; set; }
        public decimal VentasSemana { get; set; }
        /// <summary>
        /// Each read builds a new RegionalProfileService to format the amount, so the text is
        /// whatever that service returns at the moment the property is read.
        /// </summary>
        public string VentasHoyTexto => new RegionalProfileService().FormatearMoneda(VentasHoy);
        public string VentasSemanaTexto => "Semana " + new RegionalProfileService().FormatearMoneda(VentasSemana);
        public decimal Inventario { get; set; }
        public int AlertasStock { get; set; }
        public int CajasAbiertas { get; set; }
        public string Estado { get; set; } = "Estable";
        public string EstadoColor { get; set; } = "#22C55E";
    }
}
