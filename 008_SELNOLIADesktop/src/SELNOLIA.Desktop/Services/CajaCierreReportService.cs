/*
 * Builds the closing report for one cash-register session in three forms: an A4 FlowDocument, an
 * A4 PDF drawn with PDFsharp, and an 88 mm receipt sent to a printer. The A4 forms load the
 * session summary, its movements, the main company and the regional profile through the service
 * fields, and they show the same summary and movement data. The PDF places that data by absolute
 * coordinates instead of tables. The receipt path checks branch and permission, then passes all
 * data to the static receipt builder. That builder checks the movements against the stored totals
 * before any layout, and the audit entry is written only after printing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELNOLIA.Desktop.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace SELNOLIA.Desktop.Services;

public sealed class CajaCierreReportService
{
    /// <summary>
    /// Each service is created with this report service and used by the instance methods; the
    /// static helpers below cannot reach these fields.
    /// </summary>
    private readonly CajaHistorialService _historialService = new();
    private readonly CajaService _cajaService = new();
    private readonly CompanyService _companyService = new();
    private readonly RegionalProfileService _regionalProfileService = new();

    /// <summary>
    /// Runs once before the type is first used, so it is set before any XFont is built in
    /// ExportarPdf; it lets PDFsharp take "Arial" from the installed Windows fonts.
    /// </summary>
    static CajaCierreReportService()
    {
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
    }

    /// <summary>
    /// Throws through ObtenerCaja when the session id is unknown; a missing company falls back to
    /// the product name, and blank tax id or address lines are left out.
    /// </summary>
    public FlowDocument CrearDocumentoA4(long cajaId)
    {
        var caja = ObtenerCaja(cajaId);
        var movimientos = _cajaService.ObtenerMovimientos(cajaId);
        var empresa = _companyService.ObtenerEmpresaPrincipal();
        var profile = _regionalProfileService.ObtenerPerfilActual();

        // Sizes are device-independent pixels at 96 per inch: 793 x 1122 is A4 (210 mm * 96 / 25.4
        // ≈ 793.7), and the column width 705 = 793 - 2 * 44 padding, so the text runs in one
        // column.
        var document = new FlowDocument
        {
            PageWidth = 793,
            PageHeight = 1122,
            PagePadding = new Thickness(44),
            FontFamily = new FontFamily("Arial"),
            FontSize = 11,
            ColumnWidth = 705
        };

        var title = new Paragraph(new Run("CIERRE DE CAJA"))
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        document.Blocks.Add(title);

        document.Blocks.Add(new Paragraph(new Run(empresa?.Nombre ?? "SELNOLIA Enterprise"))
        {
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0)
        });
        if (!string.IsNullOrWhiteSpace(empresa?.RNC))
        {
            // The tax id label comes from the regional profile, so only its caption changes by
            // region, not the stored value.
            document.Blocks.Add(new Paragraph(new Run(profile.BusinessTaxIdName + ": " + empresa.RNC))
            {
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
        if (!string.IsNullOrWhiteSpace(empresa?.Direccion))
        {
            document.Blocks.Add(new Paragraph(new Run(empresa.Direccion)) { Margin = new Thickness(0, 0, 0, 2) });
        }

        // Summary first, then every movement, with no row limit; the PDF export keeps the same
        // order but caps the rows.
        document.Blocks.Add(CrearResumenTabla(caja));
        document.Blocks.Add(CrearMovimientosTabla(movimientos));

        document.Blocks.Add(new Paragraph(new Run("Documento generado desde SELNOLIA Enterprise como evidencia del cierre y arqueo de caja."))
        {
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0)
        });

        return document;
    }

    /// <summary>
    /// Loads the same data as CrearDocumentoA4 but draws a single A4 page with PDFsharp and saves
    /// it to rutaArchivo; an unknown id throws before the file is created.
    /// </summary>
    public void ExportarPdf(long cajaId, string rutaArchivo)
    {
        var caja = ObtenerCaja(cajaId);
        var movimientos = _cajaService.ObtenerMovimientos(cajaId);
        var empresa = _companyService.ObtenerEmpresaPrincipal();
        var profile = _regionalProfileService.ObtenerPerfilActual();

        var pdf = new PdfDocument();
        pdf.Info.Title = $"Cierre de caja SELNOLIA #{caja.CajaId}";
        var page = pdf.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        var gfx = XGraphics.FromPdfPage(page);
        var titleFont = new XFont("Arial", 18, XFontStyleEx.Bold);
        var sectionFont = new XFont("Arial", 15, XFontStyleEx.Bold);
        var labelFont = new XFont("Arial", 9, XFontStyleEx.Bold);
        var valueFont = new XFont("Arial", 9, XFontStyleEx.Regular);
        var emphasisFont = new XFont("Arial", 11, XFontStyleEx.Bold);

        // All positions are in points with a running y cursor; an A4 page is about 595 pt wide, so
        // width ≈ 595 - 84 = 511 pt.
        var marginX = 42d;
        var y = 42d;
        var width = page.Width.Point - marginX * 2;

        // The title is centred in a 28-pt box, and the single-point DrawString calls below place
        // text by its baseline, so y means different things in the two kinds of call.
        gfx.DrawString("CIERRE DE CAJA", titleFont, XBrushes.Black,
            new XRect(marginX, y, width, 28), XStringFormats.TopCenter);
        y += 44;

        gfx.DrawString(empresa?.Nombre ?? "SELNOLIA Enterprise", sectionFont, XBrushes.Black, marginX, y);
        y += 16;
        if (!string.IsNullOrWhiteSpace(empresa?.RNC))
        {
            gfx.DrawString(profile.BusinessTaxIdName + ": " + empresa.RNC, valueFont, XBrushes.Black, marginX, y);
            y += 13;
        }
        if (!string.IsNullOrWhiteSpace(empresa?.Direccion))
        {
            gfx.DrawString(empresa.Direccion, valueFont, XBrushes.Black, marginX, y);
            y += 13;
        }

        // The summary frame is 132 pt high and holds six label/value rows 22 pt apart, starting 22
        // pt below its top; labels sit at +14 and +300, values at +115 and +410 from the margin.
        y += 18;
        gfx.DrawRectangle(XPens.DarkSlateGray, marginX, y, width, 132);
        var col1 = marginX + 14;
        var col2 = marginX + 115;
        var col3 = marginX + 300;
        var col4 = marginX + 410;
        var rowY = y + 22;

        DrawPair(gfx, labelFont, valueFont, col1, col2, rowY, "Caja:", caja.CajaId.ToString());
        DrawPair(gfx, labelFont, valueFont, col3, col4, rowY, "Cajero:", caja.Usuario);
        rowY += 22;
        DrawPair(gfx, labelFont, valueFont, col1, col2, rowY, "Sucursal:", caja.Sucursal);
        DrawPair(gfx, labelFont, valueFont, col3, col4, rowY, "Estado:", caja.EstadoArqueo);
        rowY += 22;
        DrawPair(gfx, labelFont, valueFont, col1, col2, rowY, "Apertura:", caja.FechaApertura.ToString("dd/MM/yyyy hh:mm tt"));
        DrawPair(gfx, labelFont, valueFont, col3, col4, rowY, "Cierre:", caja.FechaCierre?.ToString("dd/MM/yyyy hh:mm tt") ?? "-");
        rowY += 22;
        DrawPair(gfx, labelFont, valueFont, col1, col2, rowY, "Inicial:", FormatoMoneda(caja.MontoInicial));
        DrawPair(gfx, labelFont, valueFont, col3, col4, rowY, "Entradas:", FormatoMoneda(caja.Entradas));
        rowY += 22;
        DrawPair(gfx, labelFont, valueFont, col1, col2, rowY, "Salidas:", FormatoMoneda(caja.Salidas));
        DrawPair(gfx, labelFont, valueFont, col3, col4, rowY, "Sistema:", FormatoMoneda(caja.SistemaEsperado));
        rowY += 22;
        // The counted cash and the difference use the larger bold font so that they stand out from
        // the other four rows.
        DrawPair(gfx, labelFont, emphasisFont, col1, col2, rowY, "Contado:", FormatoMoneda(caja.MontoFinal));
        DrawPair(gfx, labelFont, emphasisFont, col3, col4, rowY, "Diferencia:", FormatoMoneda(caja.Diferencia));

        // Skips the 132-pt frame plus a gap, then draws the grey header strip: first a filled
        // rectangle, then an outline on top of it.
        y += 160;
        gfx.DrawRectangle(XBrushes.LightGray, marginX, y, width, 24);
        gfx.DrawRectangle(XPens.Gray, marginX, y, width, 24);
        gfx.DrawString("Fecha", labelFont, XBrushes.Black, marginX + 8, y + 16);
        gfx.DrawString("Tipo", labelFont, XBrushes.Black, marginX + 125, y + 16);
        gfx.DrawString("Concepto", labelFont, XBrushes.Black, marginX + 220, y + 16);
        gfx.DrawString("Monto", labelFont, XBrushes.Black, marginX + width - 60, y + 16);
        y += 32;

        // Only the first 22 movements are drawn, because everything goes on one page; any further
        // movements are not written to the PDF.
        foreach (var movimiento in movimientos.Take(22))
        {
            gfx.DrawString(movimiento.Fecha.ToString("dd/MM/yyyy hh:mm"), valueFont, XBrushes.Black, marginX + 8, y);
            gfx.DrawString(movimiento.Tipo, valueFont, XBrushes.Black, marginX + 125, y);
            // Concepts longer than 48 characters are cut to 45 plus "..." by Truncar, so they stay
            // clear of the amount column.
            gfx.DrawString(Truncar(movimiento.Concepto, 48), valueFont, XBrushes.Black, marginX + 220, y);
            // Amounts are right-aligned in an 85-pt box whose top is 10 pt above the row's
            // baseline, so they sit on the same line as the baseline-drawn text to their left.
            gfx.DrawString(FormatoMoneda(movimiento.Monto), valueFont, XBrushes.Black,
                new XRect(marginX + width - 90, y - 10, 85, 14), XStringFormats.TopRight);
            y += 18;
        }

        // Signature lines go 28 pt below the last row but never above 142 pt from the page bottom
        // (842 - 142 = 700). Example with the tax id and address shown and 22 rows: the frame
        // starts at 146, the rows start at 338, y reaches 338 + 22 * 18 = 734, and the signatures
        // land at 762; the footer then sits at 824.
        y = Math.Max(y + 28, page.Height.Point - 142);
        gfx.DrawString("Recibido por: ________________________________", valueFont, XBrushes.Black, marginX, y);
        gfx.DrawString("Firma: ________________________________", valueFont, XBrushes.Black, marginX + 315, y);
        y += 62;
        gfx.DrawString("Documento generado desde SELNOLIA Enterprise como evidencia del cierre y arqueo de caja.",
            labelFont, XBrushes.Black, new XRect(marginX, y, width, 18), XStringFormats.TopCenter);

        pdf.Save(rutaArchivo);
    }

    /// <summary>
    /// Shared lookup for all three outputs; a missing session becomes an InvalidOperationException
    /// rather than a null that fails later.
    /// </summary>
    private CajaHistorialModel ObtenerCaja(long cajaId)
    {
        return _historialService.ObtenerCajaPorId(cajaId)
            ?? throw new InvalidOperationException("La caja seleccionada no existe.");
    }

    /// <summary>
    /// Four fixed columns (120 + 220 + 120 + 220 = 680 px) fit inside the 705-px column, giving two
    /// label/value pairs per row, the same pairs the PDF frame uses.
    /// </summary>
    private static Table CrearResumenTabla(CajaHistorialModel caja)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 18, 0, 18) };
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });
        table.Columns.Add(new TableColumn { Width = new GridLength(220) });
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });
        table.Columns.Add(new TableColumn { Width = new GridLength(220) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        AddResumenRow(group, "Caja:", caja.CajaId.ToString(), "Cajero:", caja.Usuario);
        AddResumenRow(group, "Sucursal:", caja.Sucursal, "Estado:", caja.EstadoArqueo);
        // A session that is not closed has no closing date and shows "-".
        AddResumenRow(group, "Apertura:", caja.FechaApertura.ToString("dd/MM/yyyy hh:mm tt"), "Cierre:", caja.FechaCierre?.ToString("dd/MM/yyyy hh:mm tt") ?? "-");
        AddResumenRow(group, "Inicial:", FormatoMoneda(caja.MontoInicial), "Entradas:", FormatoMoneda(caja.Entradas));
        AddResumenRow(group, "Salidas:", FormatoMoneda(caja.Salidas), "Sistema:", FormatoMoneda(caja.SistemaEsperado));
        AddResumenRow(group, "Contado:", FormatoMoneda(caja.MontoFinal), "Diferencia:", FormatoMoneda(caja.Diferencia));
        return table;
    }

    /// <summary>
    /// Column widths total 680 px; the header row is added first, so it stays the first row of the
    /// group. Unlike the PDF, every movement is listed with its full concept.
    /// </summary>
    private static Table CrearMovimientosTabla(List<CajaMovimientoModel> movimientos)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(135) });
        table.Columns.Add(new TableColumn { Width = new GridLength(95) });
        table.Columns.Add(new TableColumn { Width = new GridLength(350) });
        table.Columns.Add(new TableColumn { Width = new GridLength(100) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        var headerRow = new TableRow();
        group.Rows.Add(headerRow);
        AddHeaderCell(headerRow, "Fecha");
        AddHeaderCell(headerRow, "Tipo");
        AddHeaderCell(headerRow, "Concepto");
        AddHeaderCell(headerRow, "Monto");

        foreach (var movimiento in movimientos)
        {
            var row = new TableRow();
            group.Rows.Add(row);
            AddCell(row, movimiento.Fecha.ToString("dd/MM/yyyy hh:mm tt"));
            AddCell(row, movimiento.Tipo);
            AddCell(row, movimiento.Concepto);
            AddCell(row, FormatoMoneda(movimiento.Monto), TextAlignment.Right);
        }

        return table;
    }

    private static void AddResumenRow(TableRowGroup group, string label1, string value1, string label2, string value2)
    {
        var row = new TableRow();
        group.Rows.Add(row);
        AddCell(row, label1, bold: true);
        AddCell(row, value1);
        AddCell(row, label2, bold: true);
        AddCell(row, value2);
    }

    private static void AddHeaderCell(TableRow row, string text)
    {
        AddCell(row, text, bold: true, background: Brushes.LightGray);
    }

    /// <summary>
    /// Bold and background are set on the cell, and the text alignment on its inner paragraph; the
    /// background is assigned only when one is passed, so ordinary cells keep the default.
    /// </summary>
    private static void AddCell(TableRow row, string text, TextAlignment alignment = TextAlignment.Left, bool bold = false, Brush? background = null)
    {
        var cell = new TableCell(new Paragraph(new Run(text))
        {
            TextAlignment = alignment,
            Margin = new Thickness(2)
        })
        {
            Padding = new Thickness(4),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.5)
        };
        if (background is not null)
        {
            cell.Background = background;
        }
        row.Cells.Add(cell);
    }

    private static void DrawPair(XGraphics gfx, XFont labelFont, XFont valueFont, double labelX, double valueX, double y, string label, string value)
    {
        gfx.DrawString(label, labelFont, XBrushes.Black, labelX, y);
        gfx.DrawString(value, valueFont, XBrushes.Black, valueX, y);
    }

    /// <summary>
    /// Blank or short values are returned unchanged. Example with maxLength 48: a 60-character
    /// concept becomes its first 45 characters plus "...", which is 48 characters.
    /// </summary>
    private static string Truncar(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..(maxLength - 3)] + "...";
    }

    private static string FormatoMoneda(decimal valor)
    {
        // A new RegionalProfileService is built on each call because this method is static and
        // cannot use the instance field.
        return new RegionalProfileService().FormatearMoneda(valor);
    }

    /// <summary>
    /// Order matters here: access is checked before any data is read, the session must be closed,
    /// and the company must exist (there is no fallback name as in the A4 paths). Cancelling the
    /// print dialog returns without writing an audit entry.
    /// </summary>
    public void ImprimirComprobante(long cajaId)
    {
        var caja = ObtenerCaja(cajaId);
        // Access is refused when the session belongs to another branch than the logged-in one, or
        // when the user fails the Caja permission check with the listed actions.
        if (caja.SucursalId != SessionService.SucursalId
            || !new PermissionService(null).TienePermiso(SessionService.UsuarioId, "Caja",
                "Consultar", "Ver", "Abrir", "Cerrar"))
        {
            throw new UnauthorizedAccessException("No tiene acceso a este cierre en su sucursal.");
        }
        if (caja.Estado != "Cerrada") throw new InvalidOperationException("El comprobante requiere una caja cerrada.");
        var empresa = _companyService.ObtenerEmpresaPrincipal()
            ?? throw new InvalidOperationException("Configure los datos de la empresa antes de imprimir.");
        var movimientos = _cajaService.ObtenerMovimientos(cajaId);
        // The sales breakdown is passed in, so the printed receipt always includes the
        // sales-by-payment section.
        var sales = new CashSalesBreakdownService(null).Read(cajaId);
        var document = CrearDocumento88Mm(caja, movimientos, empresa, _regionalProfileService.ObtenerPerfilActual(), sales);
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, $"Cierre de caja #{cajaId}");
        // The audit entry is written only after PrintDocument returns, not when the dialog opens.
        new AuditoriaService(null, null).Registrar("Caja", "ImprimirCierre", "Comprobante de cierre enviado a la impresora.", cajaId.ToString());
    }

    /// <summary>
    /// Static and fed with all its data, so it does not use the service fields. It validates first
    /// and lays out second, so a receipt whose detail is inconsistent is never built.
    /// </summary>
    public static FlowDocument CrearDocumento88Mm(CajaHistorialModel caja, IReadOnlyList<CajaMovimientoModel> movements,
        CompanyModel company, RegionalProfileModel profile, IReadOnlyList<CashSalesBreakdown>? sales = null,
        System.Windows.Media.ImageSource? receiptLogo = null)
    {
        if (caja.Estado != "Cerrada" || caja.FechaCierre is null) throw new InvalidOperationException("El cierre no esta confirmado.");
        // Each movement must belong to this session and have a non-negative amount, because
        // entries and exits are separated by type, not by sign.
        if (movements.Any(item => item.CajaId != caja.CajaId || item.Monto < 0)) throw new InvalidOperationException("El detalle no corresponde al cierre.");
        if (movements.Any(item => item.Tipo is not ("Entrada" or "Salida" or "Venta" or "Pago" or "AjusteCierre"
            or "CobroNoEfectivo" or "ReversoNoEfectivo")))
            throw new InvalidOperationException("El cierre tiene tipos de movimiento no reconocidos; revise el registro antes de imprimir.");
        // Entries are recomputed from the movements, leaving out any item that IsClosingAdjustment
        // flags. Example: Venta 500 + Entrada 200 + Pago 100 gives 800, and a single Salida of 150
        // gives exits of 150; CobroNoEfectivo and ReversoNoEfectivo count in neither total.
        var cashEntries = movements.Where(item => !CajaMovementAccounting.IsClosingAdjustment(item)
            && item.Tipo is "Entrada" or "Venta" or "Pago").Sum(item => item.Monto);
        var cashExits = movements.Where(item => !CajaMovementAccounting.IsClosingAdjustment(item)
            && item.Tipo == "Salida").Sum(item => item.Monto);
        // Both recomputed totals must equal the stored summary exactly, or printing stops, so the
        // receipt never shows figures that disagree with its detail.
        if (cashEntries != caja.Entradas || cashExits != caja.Salidas)
            throw new InvalidOperationException("El desglose no coincide con el resumen. Actualice el cierre antes de imprimir.");
        // Amounts and dates on the receipt use the profile's culture, not the thread's culture, as
        // the A4 paths do through FormatoMoneda.
        var culture = CultureInfo.GetCultureInfo(profile.CultureName);

        // 88 mm at 96 px per inch is 88 * 96 / 25.4 ≈ 332.6 px; the column width takes off the
        // 10-px padding on each side, so the text runs in one column.
        var document = new FlowDocument
        {
            PageWidth = 88 * 96d / 25.4,
            ColumnWidth = 88 * 96d / 25.4 - 20,
            PageHeight = 1122,
            PagePadding = new Thickness(10),
            FontFamily = new FontFamily("Arial"),
            FontSize = 10,
            Foreground = Brushes.Black,
            Background = Brushes.White
        };

        // A logo that the caller passes in takes precedence; the file at company.LogoPath is read
        // only when none is given.
        if (receiptLogo is not null)
        {
            document.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
            {
                Source = receiptLogo,
                Width = 130,
                MaxHeight = 72,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            }));
        }
        else if (!string.IsNullOrWhiteSpace(company.LogoPath) && File.Exists(company.LogoPath))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open.
                // DecodePixelWidth caps the decoded size, and Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(company.LogoPath));
                image.DecodePixelWidth = 400;
                image.EndInit();
                image.Freeze();
                document.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
                {
                    Source = image,
                    Width = 130,
                    MaxHeight = 72,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }));
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
            {
                // Only these three exception types are caught, and only the type name is logged;
                // the receipt is then built without a logo.
                Trace.TraceWarning("SELNOLIA closing logo unavailable: {0}", ex.GetType().Name);
            }
        }

        // Local helpers append straight to the document being built, so the receipt's content
        // order is the order of the calls below.
        void Line(string text, bool bold = false, double size = 10, TextAlignment alignment = TextAlignment.Left)
        {
            document.Blocks.Add(new Paragraph(new Run(text))
            {
                Margin = new Thickness(0, 2, 0, 2),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = size,
                TextAlignment = alignment
            });
        }
        void Divider()
        {
            // An empty paragraph with only a bottom border and a 1-pt font draws a thin horizontal
            // rule.
            document.Blocks.Add(new Paragraph
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                Margin = new Thickness(0, 5, 0, 5),
                FontSize = 1,
                LineHeight = 1
            });
        }
        void Money(string label, decimal amount, bool bold = false)
        {
            // Two equal star columns put the label on the left half and the amount, right-aligned,
            // on the right half.
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 2) };
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var group = new TableRowGroup();
            var row = new TableRow { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
            row.Cells.Add(new TableCell(new Paragraph(new Run(label)) { Margin = new Thickness(0) }) { Padding = new Thickness(0) });
            // With an "en-US" culture, 1234.5 prints as the currency symbol followed by
            // "1,234.50"; the symbol comes from the profile.
            row.Cells.Add(new TableCell(new Paragraph(new Run(profile.CurrencySymbol + " " + amount.ToString("N2", culture)))
            {
                Margin = new Thickness(0),
                TextAlignment = TextAlignment.Right
            })
            { Padding = new Thickness(0) });
            group.Rows.Add(row);
            table.RowGroups.Add(group);
            document.Blocks.Add(table);
        }

        Line(company.Nombre, true, 15, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(company.RNC)) Line(profile.BusinessTaxIdName + ": " + company.RNC, false, 10, TextAlignment.Center);
        // Address, phone and email each get their own centred line, and blank values are skipped.
        foreach (var value in new[] { company.Direccion, company.Telefono, company.Correo })
            if (!string.IsNullOrWhiteSpace(value)) Line(value!, false, 10, TextAlignment.Center);
        Divider();
        Line("CIERRE DE CAJA", true, 14, TextAlignment.Center);
        Line($"Caja #{caja.CajaId} | {caja.EstadoArqueo}", true, 10, TextAlignment.Center);
        Line("Cajero: " + caja.Usuario, false);
        Line("Sucursal: " + caja.Sucursal, false);
        // The receipt uses 24-hour time with seconds; the A4 outputs use 12-hour time with an
        // AM/PM marker. The earlier check makes FechaCierre.Value non-null here.
        Line("Apertura: " + caja.FechaApertura.ToString("dd/MM/yyyy HH:mm:ss", culture), false);
        Line("Cierre: " + caja.FechaCierre.Value.ToString("dd/MM/yyyy HH:mm:ss", culture), false);
        if (sales is not null)
        {
            Divider();
            Line("VENTAS POR MODALIDAD Y MEDIO", true);
            foreach (var sale in sales)
            {
                // Credit sales are labelled by sale type, all other sales by payment method; the
                // number in parentheses is sale.Sales.
                var paymentLabel = sale.SaleType.Equals("Credito", StringComparison.OrdinalIgnoreCase)
                    ? $"A credito ({sale.Sales})"
                    : $"{sale.PaymentMethod} ({sale.Sales})";
                Money(paymentLabel, sale.Total);
            }
            // Example: Efectivo 1000, Tarjeta 500 and Credito 300 give 1500 cash, 300 credit and
            // 1800 in total. Any sale type other than "Credito" counts as cash.
            Money("Total a contado", sales.Where(sale => !sale.SaleType.Equals("Credito", StringComparison.OrdinalIgnoreCase)).Sum(sale => sale.Total), true);
            Money("Total a credito", sales.Where(sale => sale.SaleType.Equals("Credito", StringComparison.OrdinalIgnoreCase)).Sum(sale => sale.Total), true);
            Money("Total vendido sin anuladas", sales.Sum(sale => sale.Total), true);
        }
        Divider();
        Money("Fondo inicial", caja.MontoInicial);
        // These are the recomputed sums, which equal the stored Entradas and Salidas after the
        // check at the top.
        Money("Entradas registradas", cashEntries);
        Money("Salidas registradas", cashExits);
        Money("Esperado por el sistema", caja.SistemaEsperado, true);
        Money("Contado por el cajero", caja.MontoFinal, true);
        Money("Diferencia de arqueo", caja.Diferencia, true);
        // The retained float, the cash to hand over and any shortfall are all derived from the
        // initial fund and the counted amount.
        var handover = new SELNOLIA.Desktop.Models.CashHandover(caja.MontoInicial, caja.MontoFinal);
        Divider();
        Line("ENTREGA DE EFECTIVO", true);
        Money("Fondo que permanece", handover.Retained, true);
        Money("Efectivo a entregar", handover.ToDeliver, true);
        // The shortfall line is printed only when its amount is positive.
        if (handover.FloatShortage > 0) Money("Fondo sin completar", handover.FloatShortage, true);
        Divider();
        // Blank signature lines for the cashier and for the person receiving the cash.
        Line("Responsable: ____________________", false);
        Line("Firma: _________________________", false);
        Line("Recibido por: ___________________", false);
        Line("Firma de recibido: ______________", false);
        Line("FIN DEL CIERRE", true, 10, TextAlignment.Center);

        return document;
    }
}
