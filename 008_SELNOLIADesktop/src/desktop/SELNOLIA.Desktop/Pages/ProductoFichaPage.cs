/*
 * Shows a product's commercial sheet. It reads a one-row summary and the latest stock movements
 * from SQL Server, puts them into text blocks and a grid, and can print them as an A4 FlowDocument
 * or save them as a PDF with PdfSharp. CrearData runs the two queries on one open connection and
 * packs them into ProductoFichaData. CargarFicha sends that result to MostrarData for the screen,
 * while printing and PDF export call CrearDataActual to query again rather than reuse what is on
 * screen. Every query filters on the product id fixed at construction, and each user action
 * reports failures through SafeActionService.Ejecutar with a title, a message and a hint.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ProductoFichaPage : Page
    {
        /// <summary>
        /// Runs once, before the first instance is created, so PdfSharp can resolve installed
        /// Windows fonts such as the Arial that ExportarPdf asks for by name.
        /// </summary>
        static ProductoFichaPage()
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        private readonly int _productoId;

        /// <summary>
        /// Supplies the connection string for every SqlConnection this page opens.
        /// </summary>
        private readonly DatabaseService _databaseService = new DatabaseService();
        /// <summary>
        /// Supplies the company name, tax id and phone for the printed and PDF headers; the code
        /// handles a null result.
        /// </summary>
        private readonly CompanyService _companyService = new CompanyService();
        /// <summary>
        /// Formats every currency amount and provides the tax id label used in both exported
        /// headers.
        /// </summary>
        private readonly RegionalProfileService _regionalProfileService = new RegionalProfileService();

        /// <summary>
        /// The load runs after InitializeComponent because MostrarData writes to named controls
        /// that exist only once it returns.
        /// </summary>
        public ProductoFichaPage(int productoId)
        {
            InitializeComponent();
            _productoId = productoId;
            CargarFicha();
        }

        /// <summary>
        /// Loads the sheet and refreshes the screen on a single connection. Any exception,
        /// including the one ObtenerResumen throws for an unknown id, goes to SafeActionService, so
        /// the controls keep their previous values. The refresh button calls this method too.
        /// </summary>
        private void CargarFicha()
        {
            SafeActionService.Ejecutar(() =>
            {
                using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
                connection.Open();
                var data = CrearData(connection);
                MostrarData(data);
            },
            "Ficha comercial",
            "No fue posible cargar la ficha comercial del producto.",
            "Verifique que el producto exista y que tenga movimientos registrados.",
            Window.GetWindow(this));
        }


        /// <summary>
        /// The summary is read first, so a missing product throws before the movements query runs.
        /// Each reader is disposed when its method returns, which frees the connection for the next
        /// command.
        /// </summary>
        private ProductoFichaData CrearData(SqlConnection connection)
        {
            var resumen = ObtenerResumen(connection);
            var movimientos = ObtenerMovimientos(connection);

            return new ProductoFichaData
            {
                Resumen = resumen,
                Movimientos = movimientos
            };
        }

        /// <summary>
        /// Opens a connection of its own for the export paths, so a print or PDF reflects the
        /// database at that moment and can differ from what is on screen.
        /// </summary>
        private ProductoFichaData CrearDataActual()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return CrearData(connection);
        }

        /// <summary>
        /// Copies a loaded snapshot into the page controls; the return totals appear only here, not
        /// in the A4 or PDF output.
        /// </summary>
        private void MostrarData(ProductoFichaData data)
        {
            var resumen = data.Resumen;

            TxtProducto.Text = resumen.Nombre;
            // The barcode part is added only when the barcode is not blank; the query already
            // turns a NULL barcode into an empty string.
            TxtCodigo.Text = string.IsNullOrWhiteSpace(resumen.CodigoBarra)
                ? "Código SELNOLIA: " + resumen.Codigo
                : "Código SELNOLIA: " + resumen.Codigo + " · Código barra: " + resumen.CodigoBarra;
            // The "0.##" format drops trailing zeros: 12.50 shows as "12.5" and 3 as "3".
            TxtExistencia.Text = resumen.Existencia.ToString("0.##");
            TxtCostoPrecio.Text = FormatoMoneda(resumen.Costo) + " / " + FormatoMoneda(resumen.Precio);
            TxtMargen.Text = resumen.Margen.ToString("N2") + "%";
            TxtEstado.Text = resumen.Activo ? "Activo" : "Inactivo";

            TxtVentas.Text = resumen.VentasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.VentasTotal);
            TxtCompras.Text = resumen.ComprasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.ComprasTotal);
            TxtDevVentas.Text = resumen.DevVentasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.DevVentasTotal);
            TxtDevCompras.Text = resumen.DevComprasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.DevComprasTotal);

            DgMovimientos.ItemsSource = data.Movimientos;
        }

        /// <summary>
        /// Returns one row per product. Each OUTER APPLY adds one aggregate row even when nothing
        /// matches, with NULL sums that ISNULL turns into 0 so GetDecimal never meets DBNull. Sales
        /// and purchases skip 'Anulada' documents and count a NULL status. Returns are split by
        /// TipoDevolucion into sale and purchase totals, and a NULL status is treated as
        /// 'Registrada', so it is counted. The reader reads the columns by position, so the SELECT
        /// order must match the indexes below.
        /// </summary>
        private ProductoFichaResumen ObtenerResumen(SqlConnection connection)
        {
            const string sql = @"SELECT
    p.Codigo,
    ISNULL(p.CodigoBarra, ''),
    p.Nombre,
    ISNULL(p.Costo, 0),
    ISNULL(p.Precio, 0),
    p.Activo,
    ISNULL(i.Existencia, 0),
    ISNULL(v.Cantidad, 0),
    ISNULL(v.Total, 0),
    ISNULL(c.Cantidad, 0),
    ISNULL(c.Total, 0),
    ISNULL(dv.Cantidad, 0),
    ISNULL(dv.Total, 0),
    ISNULL(dc.Cantidad, 0),
    ISNULL(dc.Total, 0)
FROM Productos p
OUTER APPLY
(
    SELECT SUM(Existencia) AS Existencia
    FROM Inventario
    WHERE ProductoId = p.ProductoId
) i
OUTER APPLY
(
    SELECT SUM(vd.Cantidad) AS Cantidad, SUM(vd.TotalLinea) AS Total
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    WHERE vd.ProductoId = p.ProductoId
      AND ISNULL(v.Estado, '') <> 'Anulada'
) v
OUTER APPLY
(
    SELECT SUM(cd.Cantidad) AS Cantidad, SUM(cd.TotalLinea) AS Total
    FROM CompraDetalles cd
    INNER JOIN Compras c ON c.CompraId = cd.CompraId
    WHERE cd.ProductoId = p.ProductoId
      AND ISNULL(c.Estado, '') <> 'Anulada'
) c
OUTER APPLY
(
    SELECT SUM(dd.Cantidad) AS Cantidad, SUM(dd.Total) AS Total
    FROM DevolucionDetalles dd
    INNER JOIN Devoluciones d ON d.DevolucionId = dd.DevolucionId
    WHERE dd.ProductoId = p.ProductoId
      AND d.TipoDevolucion = 'Venta'
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
) dv
OUTER APPLY
(
    SELECT SUM(dd.Cantidad) AS Cantidad, SUM(dd.Total) AS Total
    FROM DevolucionDetalles dd
    INNER JOIN Devoluciones d ON d.DevolucionId = dd.DevolucionId
    WHERE dd.ProductoId = p.ProductoId
      AND d.TipoDevolucion = 'Compra'
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
) dc
WHERE p.ProductoId = @ProductoId;";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@ProductoId", _productoId);
            using var reader = command.ExecuteReader();
            // No row means no product with this id. The exception message reaches the user through
            // the SafeActionService call that wrapped the load.
            if (!reader.Read())
            {
                throw new InvalidOperationException("El producto seleccionado no existe.");
            }

            var costo = reader.GetDecimal(3);
            var precio = reader.GetDecimal(4);
            // Margin is measured on price, not on cost. Cost 60 and price 80 give (20 / 80) × 100
            // = 25; cost 100 and price 80 give −25. A price of zero or below returns 0 and avoids
            // division by zero.
            var margen = precio <= 0 ? 0 : ((precio - costo) / precio) * 100m;

            return new ProductoFichaResumen
            {
                Codigo = reader.GetString(0),
                CodigoBarra = reader.GetString(1),
                Nombre = reader.GetString(2),
                Costo = costo,
                Precio = precio,
                Activo = reader.GetBoolean(5),
                Existencia = reader.GetDecimal(6),
                VentasCantidad = reader.GetDecimal(7),
                VentasTotal = reader.GetDecimal(8),
                ComprasCantidad = reader.GetDecimal(9),
                ComprasTotal = reader.GetDecimal(10),
                DevVentasCantidad = reader.GetDecimal(11),
                DevVentasTotal = reader.GetDecimal(12),
                DevComprasCantidad = reader.GetDecimal(13),
                DevComprasTotal = reader.GetDecimal(14),
                Margen = margen
            };
        }

        /// <summary>
        /// Takes the 150 most recent kardex rows by KardexId, which is insertion order rather than
        /// Fecha. Each value is turned into display text here, so the grid, the A4 document and the
        /// PDF show the same strings.
        /// </summary>
        private List<ProductoMovimientoView> ObtenerMovimientos(SqlConnection connection)
        {
            const string sql = @"SELECT TOP 150
    Fecha,
    TipoMovimiento,
    ISNULL(Referencia, ''),
    ISNULL(Entrada, 0),
    ISNULL(Salida, 0),
    ISNULL(ExistenciaAnterior, 0),
    ISNULL(ExistenciaNueva, 0)
FROM Kardex
WHERE ProductoId = @ProductoId
ORDER BY KardexId DESC;";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@ProductoId", _productoId);
            var rows = new List<ProductoMovimientoView>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new ProductoMovimientoView
                {
                    Fecha = reader.IsDBNull(0) ? "" : reader.GetDateTime(0).ToString("dd/MM/yyyy hh:mm tt"),
                    Movimiento = reader.GetString(1),
                    Referencia = reader.GetString(2),
                    Entrada = reader.GetDecimal(3).ToString("0.##"),
                    Salida = reader.GetDecimal(4).ToString("0.##"),
                    Anterior = reader.GetDecimal(5).ToString("0.##"),
                    Nueva = reader.GetDecimal(6).ToString("0.##")
                });
            }
            return rows;
        }

        /// <summary>
        /// Reloads both the summary and the movements from the database.
        /// </summary>
        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            CargarFicha();
        }

        /// <summary>
        /// Fresh data is queried and the document is built before the print dialog opens, so both
        /// happen even if the user cancels.
        /// </summary>
        private void BtnImprimirA4_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var document = CrearDocumentoA4(CrearDataActual());
                var dialog = new PrintDialog();
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // Replaces the A4 size from CrearDocumentoA4 with the chosen printer's printable
                // area. ColumnWidth is kept close to the full page width so the FlowDocument keeps
                // a single column instead of splitting text into several.
                document.PageWidth = dialog.PrintableAreaWidth;
                document.PageHeight = dialog.PrintableAreaHeight;
                document.ColumnWidth = dialog.PrintableAreaWidth - 60;
                // FlowDocument implements DocumentPaginator explicitly, so the interface reference
                // is needed to reach it.
                IDocumentPaginatorSource paginator = document;
                dialog.PrintDocument(paginator.DocumentPaginator, "Ficha comercial del producto SELNOLIA");
            },
            "Ficha comercial",
            "No fue posible imprimir la ficha comercial A4.",
            "Verifique la impresora y que el producto tenga datos válidos.",
            Window.GetWindow(this));
        }

        /// <summary>
        /// The save dialog runs outside SafeActionService, and cancelling returns before any query.
        /// The default name carries the product id and the current date and time to the minute.
        /// </summary>
        private void BtnGuardarPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PDF A4 (*.pdf)|*.pdf",
                FileName = $"FichaProducto_SELNOLIA_{_productoId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                ExportarPdf(CrearDataActual(), dialog.FileName);
                // Reached only when ExportarPdf finished without throwing.
                SelnoliaMessageBox.Show("PDF generado", "La ficha comercial del producto fue guardada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            },
            "Ficha comercial",
            "No fue posible guardar el PDF de la ficha comercial.",
            "Verifique permisos de escritura o cierre el archivo si está abierto.",
            Window.GetWindow(this));
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, and
            // then the click does nothing. Going back builds a new ProductosPage.
            NavigationService?.Navigate(new ProductosPage());
        }

        /// <summary>
        /// Used by the screen, the A4 table and the PDF so all three show amounts in the same
        /// regional format.
        /// </summary>
        private string FormatoMoneda(decimal value)
        {
            return _regionalProfileService.FormatearMoneda(value);
        }

        /// <summary>
        /// Builds the printable layout: a company header, a centered title, a summary table and the
        /// movements table.
        /// </summary>
        private FlowDocument CrearDocumentoA4(ProductoFichaData data)
        {
            var empresa = _companyService.ObtenerEmpresaPrincipal();
            var perfil = _regionalProfileService.ObtenerPerfilActual();

            // Sizes are in WPF units of 1/96 inch: 793.92 × 1122.24 is 8.27 × 11.69 inches, which
            // is A4, and 713.92 is that width minus the 40-unit padding on each side.
            var document = new FlowDocument
            {
                PageWidth = 793.92,
                PageHeight = 1122.24,
                ColumnWidth = 713.92,
                PagePadding = new Thickness(40),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12
            };

            var title = new Paragraph { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) };
            // Falls back to a fixed name when no company is returned; the missing tax id and phone
            // print as "-".
            title.Inlines.Add(empresa?.Nombre ?? "SELNOLIA Enterprise");
            document.Blocks.Add(title);

            var subtitle = new Paragraph { Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 16) };
            subtitle.Inlines.Add($"{perfil.BusinessTaxIdName}: {empresa?.RNC ?? "-"}  |  Tel: {empresa?.Telefono ?? "-"}  |  Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}");
            document.Blocks.Add(subtitle);

            var heading = new Paragraph { TextAlignment = TextAlignment.Center, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 18) };
            heading.Inlines.Add("FICHA COMERCIAL DEL PRODUCTO");
            document.Blocks.Add(heading);

            document.Blocks.Add(CrearResumenTabla(data.Resumen));
            document.Blocks.Add(CrearMovimientosTabla(data.Movimientos));
            return document;
        }

        /// <summary>
        /// Builds a four-column label and value grid. The first row gives the product name three
        /// columns so it can use the full width.
        /// </summary>
        private Table CrearResumenTabla(ProductoFichaResumen resumen)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 18) };
            for (int i = 0; i < 4; i++) table.Columns.Add(new TableColumn());

            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            var row1 = new TableRow();
            row1.Cells.Add(Celda("Producto", true));
            row1.Cells.Add(Celda(resumen.Nombre, false, 3));
            group.Rows.Add(row1);

            var row2 = new TableRow();
            row2.Cells.Add(Celda("Código", true));
            row2.Cells.Add(Celda(resumen.Codigo));
            row2.Cells.Add(Celda("Código barra", true));
            row2.Cells.Add(Celda(resumen.CodigoBarra));
            group.Rows.Add(row2);

            var row3 = new TableRow();
            row3.Cells.Add(Celda("Existencia", true));
            row3.Cells.Add(Celda(resumen.Existencia.ToString("0.##")));
            row3.Cells.Add(Celda("Margen", true));
            row3.Cells.Add(Celda(resumen.Margen.ToString("N2") + "%"));
            group.Rows.Add(row3);

            var row4 = new TableRow();
            row4.Cells.Add(Celda("Ventas", true));
            row4.Cells.Add(Celda(resumen.VentasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.VentasTotal)));
            row4.Cells.Add(Celda("Compras", true));
            row4.Cells.Add(Celda(resumen.ComprasCantidad.ToString("0.##") + " und. · " + FormatoMoneda(resumen.ComprasTotal)));
            group.Rows.Add(row4);

            return table;
        }

        /// <summary>
        /// Column widths are fixed in WPF units. Rows follow the query order, newest first, under a
        /// header row built with the header style.
        /// </summary>
        private static Table CrearMovimientosTabla(List<ProductoMovimientoView> movimientos)
        {
            var table = new Table { CellSpacing = 0 };
            foreach (var width in new[] { 120d, 120d, 220d, 80d, 80d, 80d, 80d })
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(width) });
            }

            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            var header = new TableRow();
            foreach (var title in new[] { "Fecha", "Movimiento", "Referencia", "Entrada", "Salida", "Anterior", "Nueva" })
            {
                header.Cells.Add(Celda(title, true));
            }
            group.Rows.Add(header);

            foreach (var item in movimientos)
            {
                var row = new TableRow();
                row.Cells.Add(Celda(item.Fecha));
                row.Cells.Add(Celda(item.Movimiento));
                row.Cells.Add(Celda(item.Referencia));
                row.Cells.Add(Celda(item.Entrada));
                row.Cells.Add(Celda(item.Salida));
                row.Cells.Add(Celda(item.Anterior));
                row.Cells.Add(Celda(item.Nueva));
                group.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Header cells are bold, size 11, on a light gray background. Other cells are size 10 on
        /// white. columnSpan defaults to one column.
        /// </summary>
        private static TableCell Celda(string text, bool header = false, int columnSpan = 1)
        {
            return new TableCell(new Paragraph(new Run(text)))
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(5),
                ColumnSpan = columnSpan,
                FontSize = header ? 11 : 10,
                FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                Background = header ? new SolidColorBrush(Color.FromRgb(229, 231, 235)) : Brushes.White
            };
        }


        /// <summary>
        /// Draws the PDF with absolute coordinates in points, moving a y cursor down the page.
        /// PdfSharp's A4 page is about 595 points wide, so the usable width is about 595 − 72 =
        /// 523, and the column offsets below stay inside it.
        /// </summary>
        private void ExportarPdf(ProductoFichaData data, string rutaArchivo)
        {
            var empresa = _companyService.ObtenerEmpresaPrincipal();
            var perfil = _regionalProfileService.ObtenerPerfilActual();

            var resumen = data.Resumen;

            var pdf = new PdfDocument();
            pdf.Info.Title = "Ficha comercial SELNOLIA - " + resumen.Nombre;

            var page = pdf.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);

            var titleFont = new XFont("Arial", 15, XFontStyleEx.Bold);
            var headingFont = new XFont("Arial", 16, XFontStyleEx.Bold);
            var labelFont = new XFont("Arial", 9, XFontStyleEx.Bold);
            var tableFont = new XFont("Arial", 8, XFontStyleEx.Regular);
            var totalFont = new XFont("Arial", 10, XFontStyleEx.Bold);

            double margin = 36;
            // The y values passed to DrawString with a bare point are text baselines.
            double y = 34;
            double width = page.Width.Point - margin * 2;

            gfx.DrawString(empresa?.Nombre ?? "SELNOLIA Enterprise", titleFont, XBrushes.Black, margin, y);
            y += 16;
            gfx.DrawString($"{perfil.BusinessTaxIdName}: {empresa?.RNC ?? "-"}  |  Tel: {empresa?.Telefono ?? "-"}  |  Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}", tableFont, XBrushes.Black, margin, y);
            y += 28;
            gfx.DrawString("FICHA COMERCIAL DEL PRODUCTO", headingFont, XBrushes.Black, new XRect(margin, y, width, 24), XStringFormats.TopCenter);
            y += 36;

            // The 92-point box holds three lines of label and value pairs at 18, 42 and 66 points
            // below its top edge.
            gfx.DrawRectangle(XPens.DarkSlateGray, margin, y, width, 92);
            DrawPdfPair(gfx, labelFont, tableFont, margin + 12, y + 18, "Producto:", resumen.Nombre);
            DrawPdfPair(gfx, labelFont, tableFont, margin + 12, y + 42, "Código:", resumen.Codigo);
            DrawPdfPair(gfx, labelFont, tableFont, margin + 270, y + 42, "Código barra:", resumen.CodigoBarra);
            DrawPdfPair(gfx, labelFont, tableFont, margin + 12, y + 66, "Existencia:", resumen.Existencia.ToString("0.##"));
            DrawPdfPair(gfx, labelFont, tableFont, margin + 160, y + 66, "Costo:", FormatoMoneda(resumen.Costo));
            DrawPdfPair(gfx, labelFont, tableFont, margin + 300, y + 66, "Precio:", FormatoMoneda(resumen.Precio));
            DrawPdfPair(gfx, labelFont, tableFont, margin + 435, y + 66, "Margen:", resumen.Margen.ToString("N2") + "%");
            y += 116;

            DrawPdfHeader(gfx, labelFont, margin, y, width);
            y += 22;

            foreach (var row in data.Movimientos)
            {
                // Starts a new page when the cursor passes 58 points above the bottom edge (842 −
                // 58 = 784 on A4). The old XGraphics is disposed first because it is tied to its
                // own page. The column header is then redrawn at y 42.
                if (y > page.Height.Point - 58)
                {
                    gfx.Dispose();
                    page = pdf.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    y = 42;
                    DrawPdfHeader(gfx, labelFont, margin, y, width);
                    y += 22;
                }

                // Only Entrada, Salida and Nueva are printed here. Movement and reference text is
                // shortened with Cortar to fit the 88- and 150-point boxes, and the amounts are
                // right-aligned. Each row advances 16 points.
                gfx.DrawString(row.Fecha, tableFont, XBrushes.Black, new XRect(margin + 4, y, 80, 14), XStringFormats.TopLeft);
                gfx.DrawString(Cortar(row.Movimiento, 18), tableFont, XBrushes.Black, new XRect(margin + 88, y, 88, 14), XStringFormats.TopLeft);
                gfx.DrawString(Cortar(row.Referencia, 34), tableFont, XBrushes.Black, new XRect(margin + 180, y, 150, 14), XStringFormats.TopLeft);
                gfx.DrawString(row.Entrada, tableFont, XBrushes.Black, new XRect(margin + 335, y, 58, 14), XStringFormats.TopRight);
                gfx.DrawString(row.Salida, tableFont, XBrushes.Black, new XRect(margin + 398, y, 58, 14), XStringFormats.TopRight);
                gfx.DrawString(row.Nueva, tableFont, XBrushes.Black, new XRect(margin + 462, y, 60, 14), XStringFormats.TopRight);
                y += 16;
            }

            // Footer placed after the last movement row, below a thin separator line.
            y += 18;
            gfx.DrawLine(XPens.LightGray, margin, y, margin + width, y);
            y += 20;
            gfx.DrawString($"Existencia actual: {resumen.Existencia:0.##}   Margen: {resumen.Margen:N2}%", totalFont, XBrushes.Black, new XRect(margin, y, width, 18), XStringFormats.TopRight);

            // The graphics object is disposed before Save so the last page's drawing is complete.
            gfx.Dispose();
            pdf.Save(rutaArchivo);
        }

        /// <summary>
        /// Draws a bold label and its value on the same baseline, with the value 68 points to the
        /// right. A long value can run past the next pair.
        /// </summary>
        private static void DrawPdfPair(XGraphics gfx, XFont labelFont, XFont valueFont, double x, double y, string label, string value)
        {
            gfx.DrawString(label, labelFont, XBrushes.Black, x, y);
            gfx.DrawString(value, valueFont, XBrushes.Black, x + 68, y);
        }

        /// <summary>
        /// The gray band runs from 13 points above the baseline to 7 below it, so it frames header
        /// text drawn at baseline y. It is filled with a brush first and then outlined with a pen.
        /// </summary>
        private static void DrawPdfHeader(XGraphics gfx, XFont font, double margin, double y, double width)
        {
            gfx.DrawRectangle(XBrushes.LightGray, margin, y - 13, width, 20);
            gfx.DrawRectangle(XPens.Gray, margin, y - 13, width, 20);
            gfx.DrawString("Fecha", font, XBrushes.Black, margin + 4, y);
            gfx.DrawString("Movimiento", font, XBrushes.Black, margin + 88, y);
            gfx.DrawString("Referencia", font, XBrushes.Black, margin + 180, y);
            gfx.DrawString("Entrada", font, XBrushes.Black, margin + 352, y);
            gfx.DrawString("Salida", font, XBrushes.Black, margin + 420, y);
            gfx.DrawString("Nueva", font, XBrushes.Black, margin + 490, y);
        }

        /// <summary>
        /// Keeps text within max characters by replacing the tail with an ellipsis. "Ajuste de
        /// inventario manual" (27 characters) with max 18 becomes its first 17 characters plus "…",
        /// 18 in total. Math.Max stops a max of 0 from giving a negative length.
        /// </summary>
        private static string Cortar(string value, int max)
        {
            return value.Length <= max ? value : value.Substring(0, Math.Max(0, max - 1)) + "…";
        }

        /// <summary>
        /// Carries one load result between the queries and the screen or export code; both
        /// properties start non-null.
        /// </summary>
        private sealed class ProductoFichaData
        {
            public ProductoFichaResumen Resumen { get; set; } = new();
            public List<ProductoMovimientoView> Movimientos { get; set; } = new();
        }
        /// <summary>
        /// Holds the summary query row field for field; Margen is the only value computed in C# and
        /// not read from a column.
        /// </summary>
        private sealed class ProductoFichaResumen
        {
            public string Codigo { get; set; } = "";
            public string CodigoBarra { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Costo { get; set; }
            public decimal Precio { get; set; }
            public bool Activo { get; set; }
            public decimal Existencia { get; set; }
            public decimal Margen { get; set; }
            public decimal VentasCantidad { get; set; }
            public decimal VentasTotal { get; set; }
            public decimal ComprasCantidad { get; set; }
            public decimal ComprasTotal { get; set; }
            public decimal DevVentasCantidad { get; set; }
            public decimal DevVentasTotal { get; set; }
            public decimal DevComprasCantidad { get; set; }
            public decimal DevComprasTotal { get; set; }
        }

        /// <summary>
        /// Holds every field as preformatted text, so the grid and both exports need no further
        /// number or date formatting.
        /// </summary>
        private sealed class ProductoMovimientoView
        {
            public string Fecha { get; set; } = "";
            public string Movimiento { get; set; } = "";
            public string Referencia { get; set; } = "";
            public string Entrada { get; set; } = "";
            public string Salida { get; set; } = "";
            public string Anterior { get; set; } = "";
            public string Nueva { get; set; } = "";
        }
    }
}
