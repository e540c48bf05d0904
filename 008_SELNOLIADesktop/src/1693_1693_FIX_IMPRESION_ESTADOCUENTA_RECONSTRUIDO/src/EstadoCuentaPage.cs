/*
 * Shows the account statement of one client or one supplier, read from SQL Server, and lets the
 * user refresh it, print it through WPF, or save it as a PDF drawn with PdfSharp. The _esCliente
 * flag picks the receivables or payables queries and every label, so both cases share one code
 * path. CrearData runs a summary query and then a movements query on one open connection. The
 * screen, the print and the PDF each fetch their own copy of that data. Movements are turned into
 * display strings as they are read, so the grid, the printed table and the PDF all show the same
 * text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class EstadoCuentaPage : Page
    {
        /// <summary>
        /// Runs once, before the first page is built and so before ExportarPdf creates any XFont;
        /// it lets PdfSharp take the installed Windows fonts, which is where the "Arial" requests
        /// are resolved.
        /// </summary>
        static EstadoCuentaPage()
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        private readonly int _entidadId;
        private readonly string _entidadNombre;
        /// <summary>
        /// True means client and receivables, false means supplier and payables; read by almost
        /// every method to choose queries and texts.
        /// </summary>
        private readonly bool _esCliente;
        private readonly DatabaseService _databaseService = new();
        private readonly CompanyService _companyService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        /// <summary>
        /// InitializeComponent must run first because ConfigurarVista and CargarEstadoCuenta write
        /// into controls it creates; the data is loaded here, so the database is queried before the
        /// page is displayed.
        /// </summary>
        public EstadoCuentaPage(int entidadId, string entidadNombre, bool esCliente)
        {
            InitializeComponent();
            _entidadId = entidadId;
            _entidadNombre = entidadNombre;
            _esCliente = esCliente;
            ConfigurarVista();
            CargarEstadoCuenta();
        }

        /// <summary>
        /// Sets the fixed texts for the client or supplier case; the amounts are filled later by
        /// CargarEstadoCuenta.
        /// </summary>
        private void ConfigurarVista()
        {
            TxtTitulo.Text = _esCliente ? "Estado de cuenta del cliente" : "Estado de cuenta del proveedor";
            TxtEntidadEtiqueta.Text = _esCliente ? "Cliente" : "Proveedor";
            TxtAplicadoEtiqueta.Text = _esCliente ? "Abonos recibidos" : "Pagos realizados";
            TxtEntidad.Text = _entidadNombre;
            BtnRegresar.Content = _esCliente ? "← Regresar a Clientes" : "← Regresar a Proveedores";
        }

        /// <summary>
        /// Hands the load to SafeActionService.Ejecutar with a title, a message, a hint and the
        /// owning window; the refresh button calls it again.
        /// </summary>
        private void CargarEstadoCuenta()
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // The using declaration closes the connection when the lambda ends, after both
                    // queries have read their rows.
                    using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
                    connection.Open();
                    var data = CrearData(connection);

                    TxtOriginal.Text = FormatoMoneda(data.Resumen.Original);
                    TxtPendiente.Text = FormatoMoneda(data.Resumen.Pendiente);
                    TxtAplicado.Text = FormatoMoneda(data.Resumen.Aplicado);
                    // N0 prints the count with group separators and no decimals, e.g. 1234 becomes
                    // "1,234" in a culture that uses commas.
                    TxtVencidas.Text = data.Resumen.Vencidas.ToString("N0");
                    // Replaces the whole list, so a refresh shows only the rows from the latest
                    // query.
                    DgMovimientos.ItemsSource = data.Movimientos;
                },
                "Estado de cuenta",
                "No fue posible cargar el estado de cuenta.",
                "Verifique que existan movimientos financieros para la entidad seleccionada.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// The summary query runs before the movements query on the same connection; each query
        /// method disposes its reader before returning, so the next command can start on that
        /// connection.
        /// </summary>
        private EstadoCuentaData CrearData(SqlConnection connection)
        {
            var resumen = _esCliente ? ObtenerResumenCliente(connection) : ObtenerResumenProveedor(connection);
            var movimientos = _esCliente ? ObtenerMovimientosCliente(connection) : ObtenerMovimientosProveedor(connection);
            return new EstadoCuentaData { Resumen = resumen, Movimientos = movimientos };
        }

        /// <summary>
        /// Opens its own connection and queries again instead of reading the grid, so printed or
        /// saved output reflects the database at the moment of the click.
        /// </summary>
        private EstadoCuentaData CrearDataActual()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return CrearData(connection);
        }

        /// <summary>
        /// Original and Pendiente add up the client's receivables that are not 'Anulada'. Aplicado
        /// is a subquery over every payment on any receivable of the client, with no state filter.
        /// Vencidas counts open rows whose due date is before today, e.g. a 'Pendiente' row due
        /// yesterday counts 1 and a 'Pagada' row counts 0. ISNULL turns the sums of a client with
        /// no rows into 0, so GetDecimal never meets a NULL there.
        /// </summary>
        private EstadoCuentaResumen ObtenerResumenCliente(SqlConnection connection)
        {
            using var command = new SqlCommand(@"SELECT
    ISNULL(SUM(cc.MontoOriginal), 0) AS Original,
    ISNULL(SUM(cc.MontoPendiente), 0) AS Pendiente,
    ISNULL((SELECT SUM(a.Monto)
            FROM AbonosCuentasPorCobrar a
            INNER JOIN CuentasPorCobrar c2 ON c2.CuentaCobrarId = a.CuentaCobrarId
            WHERE c2.ClienteId = @EntidadId), 0) AS Aplicado,
    ISNULL(SUM(CASE WHEN cc.Estado NOT IN ('Pagada', 'Anulada') AND cc.FechaVencimiento < CAST(GETDATE() AS date) THEN 1 ELSE 0 END), 0) AS Vencidas
FROM CuentasPorCobrar cc
WHERE cc.ClienteId = @EntidadId
  AND cc.Estado <> 'Anulada';", connection);
            command.Parameters.AddWithValue("@EntidadId", _entidadId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return new EstadoCuentaResumen();
            return new EstadoCuentaResumen
            {
                Original = reader.GetDecimal(0),
                Pendiente = reader.GetDecimal(1),
                Aplicado = reader.GetDecimal(2),
                Vencidas = reader.GetInt32(3)
            };
        }

        /// <summary>
        /// Same summary as the client version, but over payables, supplier payments and
        /// ProveedorId.
        /// </summary>
        private EstadoCuentaResumen ObtenerResumenProveedor(SqlConnection connection)
        {
            using var command = new SqlCommand(@"SELECT
    ISNULL(SUM(cp.MontoOriginal), 0) AS Original,
    ISNULL(SUM(cp.MontoPendiente), 0) AS Pendiente,
    ISNULL((SELECT SUM(p.Monto)
            FROM PagosCuentasPorPagar p
            INNER JOIN CuentasPorPagar c2 ON c2.CuentaPagarId = p.CuentaPagarId
            WHERE c2.ProveedorId = @EntidadId), 0) AS Aplicado,
    ISNULL(SUM(CASE WHEN cp.Estado NOT IN ('Pagada', 'Anulada') AND cp.FechaVencimiento < CAST(GETDATE() AS date) THEN 1 ELSE 0 END), 0) AS Vencidas
FROM CuentasPorPagar cp
WHERE cp.ProveedorId = @EntidadId
  AND cp.Estado <> 'Anulada';", connection);
            command.Parameters.AddWithValue("@EntidadId", _entidadId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return new EstadoCuentaResumen();
            return new EstadoCuentaResumen
            {
                Original = reader.GetDecimal(0),
                Pendiente = reader.GetDecimal(1),
                Aplicado = reader.GetDecimal(2),
                Vencidas = reader.GetInt32(3)
            };
        }

        /// <summary>
        /// Joins three sources into one list: each receivable as a debit, each payment received as
        /// a credit, and each sale return as a credit with Pendiente 0. A receivable without a
        /// linked sale takes its due date as Fecha and "CxC-" plus its id as Documento. Payment
        /// rows show the receivable's current balance and state, not the balance after that
        /// payment. Style 103 writes the due date as dd/mm/yyyy. The column order must match the
        /// ordinals read in LeerMovimientos. ORDER BY Fecha DESC puts the newest movement first.
        /// </summary>
        private List<EstadoCuentaMovimientoView> ObtenerMovimientosCliente(SqlConnection connection)
        {
            using var command = new SqlCommand(@"SELECT Fecha, Tipo, Documento, Debe, Haber, Pendiente, Estado, Detalle
FROM
(
    SELECT
        ISNULL(v.Fecha, CAST(cc.FechaVencimiento AS datetime2)) AS Fecha,
        'Venta a crédito' AS Tipo,
        ISNULL(CONVERT(nvarchar(30), cc.VentaId), CONCAT('CxC-', cc.CuentaCobrarId)) AS Documento,
        cc.MontoOriginal AS Debe,
        CAST(0 AS decimal(18,2)) AS Haber,
        cc.MontoPendiente AS Pendiente,
        cc.Estado,
        CONCAT('Vence: ', CONVERT(nvarchar(10), cc.FechaVencimiento, 103)) AS Detalle
    FROM CuentasPorCobrar cc
    LEFT JOIN Ventas v ON v.VentaId = cc.VentaId
    WHERE cc.ClienteId = @EntidadId
      AND cc.Estado <> 'Anulada'

    UNION ALL

    SELECT
        a.Fecha,
        'Abono recibido' AS Tipo,
        CONCAT('CxC-', cc.CuentaCobrarId) AS Documento,
        CAST(0 AS decimal(18,2)) AS Debe,
        a.Monto AS Haber,
        cc.MontoPendiente AS Pendiente,
        cc.Estado,
        CONCAT(ISNULL(mp.Nombre, 'Método no especificado'), CASE WHEN ISNULL(a.Referencia, '') = '' THEN '' ELSE CONCAT(' · Ref. ', a.Referencia) END) AS Detalle
    FROM AbonosCuentasPorCobrar a
    INNER JOIN CuentasPorCobrar cc ON cc.CuentaCobrarId = a.CuentaCobrarId
    LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = a.MetodoPagoId
    WHERE cc.ClienteId = @EntidadId

    UNION ALL

    SELECT
        d.Fecha,
        'Devolución aplicada' AS Tipo,
        CONCAT('DEV-', d.DevolucionId) AS Documento,
        CAST(0 AS decimal(18,2)) AS Debe,
        d.Total AS Haber,
        CAST(0 AS decimal(18,2)) AS Pendiente,
        ISNULL(d.Estado, 'Registrada') AS Estado,
        ISNULL(d.Motivo, '') AS Detalle
    FROM Devoluciones d
    INNER JOIN Ventas v ON v.VentaId = d.VentaId
    WHERE v.ClienteId = @EntidadId
      AND d.TipoDevolucion = 'Venta'
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
) x
ORDER BY Fecha DESC;", connection);
            command.Parameters.AddWithValue("@EntidadId", _entidadId);
            return LeerMovimientos(command);
        }

        /// <summary>
        /// Mirror of the client query for payables: purchases as debits, supplier payments and
        /// purchase returns as credits, with "CxP-" as the fallback document prefix.
        /// </summary>
        private List<EstadoCuentaMovimientoView> ObtenerMovimientosProveedor(SqlConnection connection)
        {
            using var command = new SqlCommand(@"SELECT Fecha, Tipo, Documento, Debe, Haber, Pendiente, Estado, Detalle
FROM
(
    SELECT
        ISNULL(c.Fecha, CAST(cp.FechaVencimiento AS datetime2)) AS Fecha,
        'Compra a crédito' AS Tipo,
        ISNULL(CONVERT(nvarchar(30), cp.CompraId), CONCAT('CxP-', cp.CuentaPagarId)) AS Documento,
        cp.MontoOriginal AS Debe,
        CAST(0 AS decimal(18,2)) AS Haber,
        cp.MontoPendiente AS Pendiente,
        cp.Estado,
        CONCAT('Vence: ', CONVERT(nvarchar(10), cp.FechaVencimiento, 103)) AS Detalle
    FROM CuentasPorPagar cp
    LEFT JOIN Compras c ON c.CompraId = cp.CompraId
    WHERE cp.ProveedorId = @EntidadId
      AND cp.Estado <> 'Anulada'

    UNION ALL

    SELECT
        p.Fecha,
        'Pago realizado' AS Tipo,
        CONCAT('CxP-', cp.CuentaPagarId) AS Documento,
        CAST(0 AS decimal(18,2)) AS Debe,
        p.Monto AS Haber,
        cp.MontoPendiente AS Pendiente,
        cp.Estado,
        CONCAT(ISNULL(mp.Nombre, 'Método no especificado'), CASE WHEN ISNULL(p.Referencia, '') = '' THEN '' ELSE CONCAT(' · Ref. ', p.Referencia) END) AS Detalle
    FROM PagosCuentasPorPagar p
    INNER JOIN CuentasPorPagar cp ON cp.CuentaPagarId = p.CuentaPagarId
    LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = p.MetodoPagoId
    WHERE cp.ProveedorId = @EntidadId

    UNION ALL

    SELECT
        d.Fecha,
        'Devolución al proveedor' AS Tipo,
        CONCAT('DEV-', d.DevolucionId) AS Documento,
        CAST(0 AS decimal(18,2)) AS Debe,
        d.Total AS Haber,
        CAST(0 AS decimal(18,2)) AS Pendiente,
        ISNULL(d.Estado, 'Registrada') AS Estado,
        ISNULL(d.Motivo, '') AS Detalle
    FROM Devoluciones d
    INNER JOIN Compras c ON c.CompraId = d.CompraId
    WHERE c.ProveedorId = @EntidadId
      AND d.TipoDevolucion = 'Compra'
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
) x
ORDER BY Fecha DESC;", connection);
            command.Parameters.AddWithValue("@EntidadId", _entidadId);
            return LeerMovimientos(command);
        }

        /// <summary>
        /// Reads by column position, so the first eight SELECT columns of both movement queries
        /// must keep this order and these types. Amounts are formatted with the regional currency
        /// here, and dates use a 12-hour clock, e.g. 14:05 becomes "02:05" followed by the
        /// culture's PM designator. An empty result gives an empty list, which the grid and both
        /// outputs show as a table with no rows.
        /// </summary>
        private static List<EstadoCuentaMovimientoView> LeerMovimientos(SqlCommand command)
        {
            var list = new List<EstadoCuentaMovimientoView>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new EstadoCuentaMovimientoView
                {
                    Fecha = reader.GetDateTime(0).ToString("dd/MM/yyyy hh:mm tt"),
                    Tipo = reader.GetString(1),
                    Documento = reader.GetString(2),
                    Debe = FormatoMoneda(reader.GetDecimal(3)),
                    Haber = FormatoMoneda(reader.GetDecimal(4)),
                    Pendiente = FormatoMoneda(reader.GetDecimal(5)),
                    Estado = reader.GetString(6),
                    Detalle = reader.GetString(7)
                });
            }

            return list;
        }

        /// <summary>
        /// Reruns the whole load, including the summary boxes.
        /// </summary>
        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            CargarEstadoCuenta();
        }

        /// <summary>
        /// The data is fetched and the document built before the print dialog opens; cancelling the
        /// dialog discards them and prints nothing.
        /// </summary>
        private void BtnImprimirA4_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    var data = CrearDataActual();
                    var document = CrearDocumentoA4(data);

                    var dialog = new PrintDialog();
                    if (dialog.ShowDialog() != true) return;

                    // The printer's printable area replaces the A4 size set in CrearDocumentoA4.
                    // The column width stays larger than the space left inside the 40-unit padding
                    // on each side, so the document flows in a single column.
                    document.PageWidth = dialog.PrintableAreaWidth;
                    document.PageHeight = dialog.PrintableAreaHeight;
                    document.ColumnWidth = dialog.PrintableAreaWidth - 60;

                    IDocumentPaginatorSource paginatorSource = document;
                    // The second argument is the job description shown in the print queue.
                    dialog.PrintDocument(paginatorSource.DocumentPaginator, $"Estado de cuenta SELNOLIA - {_entidadNombre}");
                },
                "Estado de cuenta",
                "No fue posible imprimir el estado de cuenta A4.",
                "Verifique la impresora y que la entidad tenga datos válidos.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// The save dialog opens before any database work, so cancelling it returns without
        /// querying.
        /// </summary>
        private void BtnGuardarPdf_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name holds the case, the entity id and the current time, e.g. client
            // 15 yields "EstadoCuenta_Cliente_15_" followed by yyyyMMdd_HHmm and ".pdf".
            var dialog = new SaveFileDialog
            {
                Filter = "PDF A4 (*.pdf)|*.pdf",
                FileName = $"EstadoCuenta_{(_esCliente ? "Cliente" : "Proveedor")}_{_entidadId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dialog.ShowDialog() != true) return;

            SafeActionService.Ejecutar(
                () =>
                {
                    var data = CrearDataActual();
                    ExportarPdf(data, dialog.FileName);
                    // The success message is shown only after ExportarPdf has returned from saving
                    // the file.
                    SelnoliaMessageBox.Show("PDF generado", "El estado de cuenta fue guardado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
                },
                "Estado de cuenta",
                "No fue posible guardar el PDF del estado de cuenta.",
                "Verifique permisos de escritura o cierre el archivo si está abierto.",
                Window.GetWindow(this));
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container; the
            // conditional call then does nothing.
            NavigationService?.Navigate(_esCliente ? new ClientesPage() : new ProveedoresPage());
        }

        /// <summary>
        /// Builds the printable version as a FlowDocument: company header, title, summary table,
        /// movements table and a closing line. 793.92 by 1122.24 device-independent units is A4 at
        /// 96 per inch. The column width equals the width inside the 40-unit padding, so the text
        /// flows in a single column.
        /// </summary>
        private FlowDocument CrearDocumentoA4(EstadoCuentaData data)
        {
            var empresa = _companyService.ObtenerEmpresaPrincipal();
            var perfil = _regionalProfileService.ObtenerPerfilActual();

            var document = new FlowDocument
            {
                PageWidth = 793.92,
                PageHeight = 1122.24,
                ColumnWidth = 793.92 - 80,
                PagePadding = new Thickness(40),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12
            };

            var title = new Paragraph
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // Falls back to a fixed name when no main company is returned.
            title.Inlines.Add(empresa?.Nombre ?? "SELNOLIA Enterprise");
            document.Blocks.Add(title);

            var info = new Paragraph
            {
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The tax id label comes from the regional profile; a missing company or a missing
            // field prints "-".
            info.Inlines.Add($"{perfil.BusinessTaxIdName}: {empresa?.RNC ?? "-"}  |  Tel: {empresa?.Telefono ?? "-"}  |  Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}");
            document.Blocks.Add(info);

            var docTitle = new Paragraph
            {
                TextAlignment = TextAlignment.Center,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 18)
            };
            docTitle.Inlines.Add(_esCliente ? "ESTADO DE CUENTA DEL CLIENTE" : "ESTADO DE CUENTA DEL PROVEEDOR");
            document.Blocks.Add(docTitle);

            document.Blocks.Add(CrearResumenTabla(data));
            document.Blocks.Add(CrearMovimientosTabla(data.Movimientos));

            var thanks = new Paragraph
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 24, 0, 0)
            };
            thanks.Inlines.Add("Documento generado desde SELNOLIA Enterprise.");
            document.Blocks.Add(thanks);

            return document;
        }

        /// <summary>
        /// A four-column grid: the first row puts the entity name in a cell spanning three columns,
        /// and the next two rows hold label and value pairs.
        /// </summary>
        private System.Windows.Documents.Table CrearResumenTabla(EstadoCuentaData data)
        {
            var table = new System.Windows.Documents.Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 18)
            };

            for (var i = 0; i < 4; i++) table.Columns.Add(new TableColumn());
            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var row1 = new TableRow();
            group.Rows.Add(row1);
            row1.Cells.Add(Celda("Entidad", true));
            row1.Cells.Add(Celda(_entidadNombre, false, 3));

            var row2 = new TableRow();
            group.Rows.Add(row2);
            row2.Cells.Add(Celda("Original", true));
            row2.Cells.Add(Celda(FormatoMoneda(data.Resumen.Original)));
            row2.Cells.Add(Celda("Pendiente", true));
            row2.Cells.Add(Celda(FormatoMoneda(data.Resumen.Pendiente)));

            var row3 = new TableRow();
            group.Rows.Add(row3);
            row3.Cells.Add(Celda(_esCliente ? "Abonos" : "Pagos", true));
            row3.Cells.Add(Celda(FormatoMoneda(data.Resumen.Aplicado)));
            row3.Cells.Add(Celda("Vencidas", true));
            row3.Cells.Add(Celda(data.Resumen.Vencidas.ToString("N0")));

            return table;
        }

        /// <summary>
        /// Eight fixed widths adding up to 814 units, one per header label and per field of each
        /// row, in the same order. With no movements the table holds only the header row.
        /// </summary>
        private static System.Windows.Documents.Table CrearMovimientosTabla(List<EstadoCuentaMovimientoView> movimientos)
        {
            var table = new System.Windows.Documents.Table { CellSpacing = 0 };
            var widths = new[] { 105d, 115d, 85d, 82d, 82d, 90d, 80d, 175d };
            foreach (var width in widths)
                table.Columns.Add(new TableColumn { Width = new GridLength(width) });

            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var header = new TableRow();
            group.Rows.Add(header);
            foreach (var h in new[] { "Fecha", "Tipo", "Doc.", "Debe", "Haber", "Pendiente", "Estado", "Detalle" })
                header.Cells.Add(Celda(h, true));

            foreach (var item in movimientos)
            {
                var row = new TableRow();
                group.Rows.Add(row);
                row.Cells.Add(Celda(item.Fecha));
                row.Cells.Add(Celda(item.Tipo));
                row.Cells.Add(Celda(item.Documento));
                row.Cells.Add(Celda(item.Debe));
                row.Cells.Add(Celda(item.Haber));
                row.Cells.Add(Celda(item.Pendiente));
                row.Cells.Add(Celda(item.Estado));
                row.Cells.Add(Celda(item.Detalle));
            }

            return table;
        }

        /// <summary>
        /// Header cells are bold 11-point text on light gray, and other cells are normal 10-point
        /// text on white; columnSpan is above 1 only for the entity name in the summary table.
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
        /// Draws the PDF by hand, with y as a cursor in points from the top of the page that each
        /// block moves down. The header takes the cursor from 34 to 114, where a 72-point summary
        /// box is drawn. The movements header sits at 208 and the first row at 230. The summary box
        /// shows neither the overdue count nor the Detalle column.
        /// </summary>
        private void ExportarPdf(EstadoCuentaData data, string rutaArchivo)
        {
            var empresa = _companyService.ObtenerEmpresaPrincipal();
            var perfil = _regionalProfileService.ObtenerPerfilActual();

            var document = new PdfDocument
            {
                Info =
                {
                    Title = $"Estado de cuenta SELNOLIA - {_entidadNombre}"
                }
            };

            var page = document.AddPage();
            // The size is set before XGraphics is created and before page.Width is read, so both
            // work with A4 dimensions.
            page.Size = PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);

            var titleFont = new XFont("Arial", 15, XFontStyleEx.Bold);
            var bigTitleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
            var labelFont = new XFont("Arial", 9, XFontStyleEx.Bold);
            var smallFont = new XFont("Arial", 8, XFontStyleEx.Regular);
            var totalFont = new XFont("Arial", 10, XFontStyleEx.Bold);

            double margin = 36;
            double y = 34;
            // Usable width is the page width less a 36-point margin on each side.
            double width = page.Width.Point - margin * 2;

            gfx.DrawString(empresa?.Nombre ?? "SELNOLIA Enterprise", titleFont, XBrushes.Black, margin, y);
            y += 16;
            gfx.DrawString($"{perfil.BusinessTaxIdName}: {empresa?.RNC ?? "-"}  |  Tel: {empresa?.Telefono ?? "-"}  |  Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}", smallFont, XBrushes.Black, margin, y);
            y += 28;

            gfx.DrawString(_esCliente ? "ESTADO DE CUENTA DEL CLIENTE" : "ESTADO DE CUENTA DEL PROVEEDOR", bigTitleFont, XBrushes.Black, new XRect(margin, y, width, 24), XStringFormats.TopCenter);
            y += 36;

            // Labels and values are drawn on two baselines inside the box, 18 and 42 points below
            // its top edge.
            gfx.DrawRectangle(XPens.DarkSlateGray, margin, y, width, 72);
            DrawPdfPair(gfx, labelFont, smallFont, margin + 12, y + 18, _esCliente ? "Cliente:" : "Proveedor:", _entidadNombre);
            DrawPdfPair(gfx, labelFont, smallFont, margin + 12, y + 42, "Original:", FormatoMoneda(data.Resumen.Original));
            DrawPdfPair(gfx, labelFont, smallFont, margin + 190, y + 42, "Pendiente:", FormatoMoneda(data.Resumen.Pendiente));
            DrawPdfPair(gfx, labelFont, smallFont, margin + 380, y + 42, _esCliente ? "Abonos:" : "Pagos:", FormatoMoneda(data.Resumen.Aplicado));
            y += 94;

            DrawPdfHeader(gfx, labelFont, margin, y, width);
            y += 22;

            foreach (var movimiento in data.Movimientos)
            {
                // Each row takes 16 points, and a new page starts once y passes 58 points above
                // the bottom. The first page holds 35 rows, from y 230 to 774. A continuation page
                // restarts at 42 with only the column header, so its rows start at 64 and it holds
                // about 45 of them.
                if (y > page.Height.Point - 58)
                {
                    // Each XGraphics draws on a single page, so the current one is disposed before
                    // the next page gets its own.
                    gfx.Dispose();
                    page = document.AddPage();
                    page.Size = PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    y = 42;
                    DrawPdfHeader(gfx, labelFont, margin, y, width);
                    y += 22;
                }

                // Each text sits in a 14-point-high box; the three amounts are right-aligned in
                // their boxes, and Tipo and Estado are shortened so they fit their narrow columns.
                gfx.DrawString(movimiento.Fecha, smallFont, XBrushes.Black, new XRect(margin + 4, y, 78, 14), XStringFormats.TopLeft);
                gfx.DrawString(Cortar(movimiento.Tipo, 18), smallFont, XBrushes.Black, new XRect(margin + 86, y, 88, 14), XStringFormats.TopLeft);
                gfx.DrawString(movimiento.Documento, smallFont, XBrushes.Black, new XRect(margin + 178, y, 68, 14), XStringFormats.TopLeft);
                gfx.DrawString(movimiento.Debe, smallFont, XBrushes.Black, new XRect(margin + 250, y, 70, 14), XStringFormats.TopRight);
                gfx.DrawString(movimiento.Haber, smallFont, XBrushes.Black, new XRect(margin + 325, y, 70, 14), XStringFormats.TopRight);
                gfx.DrawString(movimiento.Pendiente, smallFont, XBrushes.Black, new XRect(margin + 400, y, 75, 14), XStringFormats.TopRight);
                gfx.DrawString(Cortar(movimiento.Estado, 12), smallFont, XBrushes.Black, new XRect(margin + 482, y, 56, 14), XStringFormats.TopLeft);
                y += 16;
            }

            // The total is written under the last row on the current page; it shows the summary's
            // Pendiente, not a sum of the rows.
            y += 18;
            gfx.DrawLine(XPens.LightGray, margin, y, margin + width, y);
            y += 20;
            gfx.DrawString($"TOTAL PENDIENTE: {FormatoMoneda(data.Resumen.Pendiente)}", totalFont, XBrushes.Black, new XRect(margin, y, width, 18), XStringFormats.TopRight);

            gfx.Dispose();
            // Saving writes over any file at the chosen path; the dialog's filter and name only
            // suggest it.
            document.Save(rutaArchivo);
        }

        /// <summary>
        /// Places the value 70 points right of the label on the same baseline.
        /// </summary>
        private static void DrawPdfPair(XGraphics gfx, XFont labelFont, XFont valueFont, double x, double y, string label, string value)
        {
            gfx.DrawString(label, labelFont, XBrushes.Black, x, y);
            gfx.DrawString(value, valueFont, XBrushes.Black, x + 70, y);
        }

        /// <summary>
        /// The gray band begins 13 points above y because DrawString puts the text baseline at y,
        /// so the labels sit inside the 20-point band. The band is filled first and outlined second
        /// so the border stays visible. The Debe, Haber and Pendiente labels sit near the right end
        /// of their columns, where those amounts are right-aligned.
        /// </summary>
        private static void DrawPdfHeader(XGraphics gfx, XFont font, double margin, double y, double width)
        {
            gfx.DrawRectangle(XBrushes.LightGray, margin, y - 13, width, 20);
            gfx.DrawRectangle(XPens.Gray, margin, y - 13, width, 20);
            gfx.DrawString("Fecha", font, XBrushes.Black, margin + 4, y);
            gfx.DrawString("Tipo", font, XBrushes.Black, margin + 86, y);
            gfx.DrawString("Doc.", font, XBrushes.Black, margin + 178, y);
            gfx.DrawString("Debe", font, XBrushes.Black, margin + 292, y);
            gfx.DrawString("Haber", font, XBrushes.Black, margin + 365, y);
            gfx.DrawString("Pendiente", font, XBrushes.Black, margin + 415, y);
            gfx.DrawString("Estado", font, XBrushes.Black, margin + 482, y);
        }

        /// <summary>
        /// Text longer than max is cut to max - 1 characters plus an ellipsis, so the result is max
        /// characters long, e.g. "Devolución al proveedor" with 18 becomes "Devolución al pro…".
        /// Math.Max keeps the slice from going negative when max is 0.
        /// </summary>
        private static string Cortar(string value, int max)
        {
            if (value.Length <= max) return value;
            return value[..Math.Max(0, max - 1)] + "…";
        }

        /// <summary>
        /// Static so that LeerMovimientos, which is static, can use it; it creates a new
        /// RegionalProfileService on each call, which happens once per amount shown.
        /// </summary>
        private static string FormatoMoneda(decimal valor)
        {
            var perfil = new RegionalProfileService();
            return perfil.FormatearMoneda(valor);
        }

        /// <summary>
        /// Both properties start out empty, so a statement with no data can still be rendered.
        /// </summary>
        private sealed class EstadoCuentaData
        {
            public EstadoCuentaResumen Resumen { get; set; } = new();
            public List<EstadoCuentaMovimientoView> Movimientos { get; set; } = new();
        }

        /// <summary>
        /// Totals from the summary query; Aplicado holds payments received for a client and
        /// payments made for a supplier.
        /// </summary>
        private sealed class EstadoCuentaResumen
        {
            public decimal Original { get; set; }
            public decimal Pendiente { get; set; }
            public decimal Aplicado { get; set; }
            public int Vencidas { get; set; }
        }

        /// <summary>
        /// Every field is already a formatted string, so the grid, the FlowDocument and the PDF
        /// show the same text without formatting it again.
        /// </summary>
        private sealed class EstadoCuentaMovimientoView
        {
            public string Fecha { get; set; } = "";
            public string Tipo { get; set; } = "";
            public string Documento { get; set; } = "";
            public string Debe { get; set; } = "";
            public string Haber { get; set; } = "";
            public string Pendiente { get; set; } = "";
            public string Estado { get; set; } = "";
            public string Detalle { get; set; } = "";
        }
    }
}
