/*
 * Writes report summaries or audit entries to a new single-sheet workbook with ClosedXML and saves
 * it at the given path. Both methods follow the same steps: header labels in row 1, one row per
 * item from row 2 down, a bold white-on-dark-blue header, and then column widths fitted to
 * content. An empty list yields a file with only the header row.
 */
using ClosedXML.Excel;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class ExcelExportService
    {
        public void ExportarResumenReportes(List<ReporteResumenModel> datos, string rutaArchivo)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Resumen");

            sheet.Cell(1, 1).Value = "Módulo";
            sheet.Cell(1, 2).Value = "Cantidad";
            sheet.Cell(1, 3).Value = "Total";
            sheet.Cell(1, 4).Value = "Desde";
            sheet.Cell(1, 5).Value = "Hasta";

            // Data starts at row 2 because row 1 holds the headers. The cell columns below must
            // stay in step with the header labels above.
            int fila = 2;
            foreach (var item in datos)
            {
                sheet.Cell(fila, 1).Value = item.Modulo;
                sheet.Cell(fila, 2).Value = item.Cantidad;
                sheet.Cell(fila, 3).Value = item.Total;
                sheet.Cell(fila, 4).Value = item.FechaDesde;
                sheet.Cell(fila, 5).Value = item.FechaHasta;
                fila++;
            }

            // The range A1:E1 covers exactly the five header cells, so adding a column means
            // widening this range too.
            sheet.Range("A1:E1").Style.Font.Bold = true;
            sheet.Range("A1:E1").Style.Fill.BackgroundColor = XLColor.DarkBlue;
            sheet.Range("A1:E1").Style.Font.FontColor = XLColor.White;
            // Runs after all rows are written, so the widths account for the data and not just the
            // headers.
            sheet.Columns().AdjustToContents();

            workbook.SaveAs(rutaArchivo);
        }

        public void ExportarAuditoria(List<AuditoriaModel> datos, string rutaArchivo)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Auditoria");

            sheet.Cell(1, 1).Value = "ID";
            sheet.Cell(1, 2).Value = "Usuario";
            sheet.Cell(1, 3).Value = "Módulo";
            sheet.Cell(1, 4).Value = "Acción";
            sheet.Cell(1, 5).Value = "Descripción";
            sheet.Cell(1, 6).Value = "Registro";
            sheet.Cell(1, 7).Value = "Equipo";
            sheet.Cell(1, 8).Value = "Fecha";

            int fila = 2;
            foreach (var item in datos)
            {
                sheet.Cell(fila, 1).Value = item.AuditoriaId;
                sheet.Cell(fila, 2).Value = item.Usuario;
                sheet.Cell(fila, 3).Value = item.Modulo;
                sheet.Cell(fila, 4).Value = item.Accion;
                sheet.Cell(fila, 5).Value = item.Descripcion;
                sheet.Cell(fila, 6).Value = item.RegistroAfectado;
                sheet.Cell(fila, 7).Value = item.Equipo;
                sheet.Cell(fila, 8).Value = item.Fecha;
                fila++;
            }

            // A1:H1 spans the eight audit headers and must grow with them.
            sheet.Range("A1:H1").Style.Font.Bold = true;
            sheet.Range("A1:H1").Style.Fill.BackgroundColor = XLColor.DarkBlue;
            sheet.Range("A1:H1").Style.Font.FontColor = XLColor.White;
            sheet.Columns().AdjustToContents();

            workbook.SaveAs(rutaArchivo);
        }
    }
}
