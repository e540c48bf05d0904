/*
 * Produces a fixed checklist of A4 report coverage per module and turns any such list into counts
 * and a completion percentage. Evaluar returns ten items, all built by Listo, so each one carries
 * Estado "Listo". ObtenerResumen counts the items whose EsListo is true and derives the pending
 * count and the percentage.
 */
using System.Collections.Generic;
using System.Linq;

using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;

public class A4ReportCoverageService
{
    public List<A4ReportCoverageItemModel> Evaluar()
    {
        return new List<A4ReportCoverageItemModel>
        {
            Listo("Ventas", "Factura / reporte de venta A4", "Botones Imprimir A4 y PDF A4 disponibles en Ventas e Historial."),
            Listo("Compras", "Resumen de compras A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Inventario", "Inventario y Kardex A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Caja", "Movimientos y cierre de caja A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Finanzas", "CxC / CxP A4", "Disponible desde el servicio central A4 operativo."),
            Listo("RRHH", "Resumen RRHH A4", "Disponible desde el catálogo general de reportes A4."),
            Listo("Nómina", "Nómina A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Fiscal documental", "Evidencia fiscal A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Seguridad", "Auditoría A4", "Disponible desde el servicio central A4 operativo."),
            Listo("Reportes", "Catálogo general A4", "Centralizado en Reportes y servicio A4 operativo.")
        };
    }

    /// <summary>
    /// Casting listos to decimal before multiplying keeps integer division from truncating, and the
    /// result is rounded to 2 places. For example, 7 of 9 gives 77.78. An empty list returns 0
    /// instead of dividing by zero.
    /// </summary>
    public A4ReportCoverageSummaryModel ObtenerResumen(List<A4ReportCoverageItemModel> items)
    {
        var total = items.Count;
        var listos = items.Count(x => x.EsListo);
        var pendientes = total - listos;
        var porcentaje = total == 0 ? 0 : decimal.Round((decimal)listos * 100 / total, 2);

        return new A4ReportCoverageSummaryModel
        {
            Total = total,
            Listos = listos,
            Pendientes = pendientes,
            Porcentaje = porcentaje
        };
    }

    /// <summary>
    /// Every item built here gets Estado "Listo"; only the module, report label and recommended
    /// action vary.
    /// </summary>
    private static A4ReportCoverageItemModel Listo(string modulo, string reporte, string accion)
    {
        return new A4ReportCoverageItemModel
        {
            Modulo = modulo,
            ReporteA4 = reporte,
            Estado = "Listo",
            AccionRecomendada = accion
        };
    }
}
