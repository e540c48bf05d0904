/*
 * Builds sale tickets, A4 invoices, return receipts and return-correction receipts from database
 * data. Each one is either printed through a WPF PrintDialog as a FlowDocument (88 mm roll or A4)
 * or saved as an A4 PDF drawn with PdfSharp. Every public entry point first loads a snapshot
 * through Load or LoadDevolucion. Those methods open their own SQL connection, read one header row
 * and close that reader, then run follow-up queries on the same connection for seller, policy,
 * exchange, resolution, compensation and detail lines. Private helpers then add paragraphs and
 * tables to a FlowDocument, or draw at a running vertical cursor on PDF pages. An audit entry is
 * written only after printing or saving completes; cancelling the dialog skips both.
 */
using Microsoft.Data.SqlClient;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELNOLIA.Desktop.Models;
using BarcodeFormat = ZXing.BarcodeFormat;
using BarcodeWriterPixelData = ZXing.BarcodeWriterPixelData;
using IOPath = System.IO.Path;
using WpfMessageBox = System.Windows.MessageBox;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Keeps no per-call state besides its four service instances. Each public call reloads everything
/// from the database, so a reprint shows the current stored values rather than the values at the
/// time of the first print.
/// </summary>
public sealed class ReceiptPrintService
{
    /// <summary>
    /// Each instance of this service builds its own collaborators. The database service supplies
    /// the connection string, the company service the header details, the regional profile service
    /// the currency, tax labels and culture, and the audit service records each print or export.
    /// </summary>
    private readonly DatabaseService _databaseService = new DatabaseService();
    private readonly CompanyService _companyService = new CompanyService();
    private readonly AuditoriaService _auditoriaService = new AuditoriaService();
    private readonly RegionalProfileService _regionalProfileService = new RegionalProfileService();

    /// <summary>
    /// A static constructor runs once, before the first instance or static member is used. That
    /// guarantees PdfSharp is set to resolve fonts such as "Arial" from the installed Windows fonts
    /// before any XFont is created in the PDF exports.
    /// </summary>
    static ReceiptPrintService()
    {
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
    }

    /// <summary>
    /// Load runs before the dialog opens, so an unknown sale id throws InvalidOperationException
    /// and no dialog appears. If the user cancels, the method returns without printing or auditing.
    /// The audit entry is written only after PrintDocument returns. The same call serves first
    /// prints and reprints.
    /// </summary>
    public void ImprimirVenta88Mm(long ventaId, Window? owner = null)
    {
        var receipt = Load(ventaId);

        var dialog = new PrintDialog();

        if (dialog.ShowDialog() != true)
            return;

        var document = CrearDocumentoVenta88Mm(receipt);

        dialog.PrintDocument(
            ((IDocumentPaginatorSource)document).DocumentPaginator,
            $"Recibo SELNOLIA #{ventaId}");

        RegistrarAuditoria(ventaId, "Imprimir", "Ticket 88mm impreso/reimpreso");
    }

    /// <summary>
    /// Lays out the sale ticket from top to bottom. PageWidth 332.598… is 88 mm expressed in WPF
    /// units (88 / 25.4 × 96). Ten units of padding on each side leave about 312.6 units for
    /// content. The item table columns (32+136+68+76) and the info-row columns (174+138) are both
    /// sized to that 312.
    /// </summary>
    private static FlowDocument CrearDocumentoVenta88Mm(ReceiptData receipt)
    {
        var document = new FlowDocument
        {
            PageWidth = 332.5984251968504,
            ColumnWidth = 332.5984251968504,
            PagePadding = new Thickness(10),
            FontFamily = new System.Windows.Media.FontFamily("Arial"),
            FontSize = 10
        };

        // The logo is added only when a path is set and the file exists on disk. Otherwise the
        // ticket starts directly with the company name.
        if (!string.IsNullOrWhiteSpace(receipt.LogoPath) && File.Exists(receipt.LogoPath))
        {
            try
            {
                var logo = new BitmapImage();
                logo.BeginInit();
                // OnLoad makes EndInit read the whole image at once, so the file isn't kept open
                // afterwards. DecodePixelWidth 400, with no height set, decodes to 400 pixels wide
                // and keeps the aspect ratio, which bounds memory for large logos. Freeze makes
                // the bitmap immutable before it is placed in the document.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.UriSource = new Uri(Path.GetFullPath(receipt.LogoPath));
                logo.DecodePixelWidth = 400;
                logo.EndInit();
                logo.Freeze();

                document.Blocks.Add(new BlockUIContainer(new Image
                {
                    Source = logo,
                    Width = 130,
                    MaxHeight = 72,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                })
                {
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
            {
            }
        }

        // The company name is upper-cased. The tax-id and e-mail lines are skipped when blank, but
        // address and phone are always added even when empty, because AddCentered turns null into
        // an empty line.
        AddCentered(document, receipt.Company.ToUpperInvariant(), 16, FontWeights.Bold);
        if (!string.IsNullOrWhiteSpace(receipt.Rnc))
            AddCentered(document, receipt.BusinessTaxIdName + ": " + receipt.Rnc, 9, FontWeights.Normal);
        AddCentered(document, receipt.Address, 9, FontWeights.Normal);
        AddCentered(document, receipt.Phone, 9, FontWeights.Normal);
        if (!string.IsNullOrWhiteSpace(receipt.Email))
            AddCentered(document, receipt.Email, 9, FontWeights.Normal);

        AddTicketSeparator(document);
        // The 000000 format pads the id to six digits, so sale 42 prints "FACTURA: 000042"; ids
        // longer than six digits print in full. The "hh:mm tt" pattern on the next row gives a
        // 12-hour time whose AM/PM designator comes from the current culture.
        AddTicketInfoRow(document, $"FACTURA: {receipt.SaleId:000000}", $"FECHA: {receipt.Date:dd/MM/yyyy}", strong: true);
        AddTicketInfoRow(document, "CAJERO: " + receipt.Cashier, $"HORA: {receipt.Date:hh:mm tt}");
        AddLine(document, "CLIENTE: " + receipt.Customer);
        if (!string.IsNullOrWhiteSpace(receipt.Seller))
            AddLine(document, "ATENDIDO POR: " + receipt.Seller);
        if (!string.IsNullOrWhiteSpace(receipt.Ncf))
            AddLine(document, receipt.FiscalReceiptName + ": " + receipt.Ncf);
        // Status is compared ignoring case. Load maps a NULL status to "Registrada", so only an
        // explicitly annulled sale gets this line.
        if (receipt.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase))
            AddLine(document, "ESTADO: ANULADA");
        AddTicketSeparator(document);

        // Four fixed-width columns: quantity, description, unit price and line total. CellSpacing
        // 0 keeps their sum at the 312-unit content width.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var width in new[] { 32d, 136d, 68d, 76d })
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });

        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        var header = new TableRow();
        header.Cells.Add(Cell("CANT", false, true));
        header.Cells.Add(Cell("DESCRIPCION", false, true));
        header.Cells.Add(Cell("P.UNIT", true, true));
        header.Cells.Add(Cell("TOTAL", true, true));
        group.Rows.Add(header);

        foreach (var item in receipt.Items)
        {
            var row = new TableRow();
            // "0.##" drops trailing zeros, so 2.50 prints "2.5" and 3.00 prints "3". Price and
            // total use N2 with the current culture, while the totals block below formats through
            // FormatMoney with the profile's culture.
            row.Cells.Add(Cell(item.Quantity.ToString("0.##"), false, false));
            row.Cells.Add(Cell(item.Name, false, false));
            row.Cells.Add(Cell(item.Price.ToString("N2"), true, false));
            row.Cells.Add(Cell(item.Total.ToString("N2"), true, false));
            group.Rows.Add(row);
        }

        document.Blocks.Add(table);
        AddTicketSeparator(document);

        // Subtotal, discount, tax and total come directly from the Ventas header columns, not from
        // summing the item rows, so they show the stored figures. The tax line's label is the
        // profile's tax name.
        AddTicketInfoRow(document, "SUBTOTAL", FormatMoney(receipt.Subtotal, receipt.CurrencySymbol, receipt.CultureName));
        AddTicketInfoRow(document, "DESCUENTO", FormatMoney(receipt.Discount, receipt.CurrencySymbol, receipt.CultureName));
        AddTicketInfoRow(document, receipt.TaxName, FormatMoney(receipt.Tax, receipt.CurrencySymbol, receipt.CultureName));

        var total = new Paragraph
        {
            Margin = new Thickness(0, 5, 0, 5),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right
        };
        total.Inlines.Add(new Run("TOTAL  " + FormatMoney(receipt.Total, receipt.CurrencySymbol, receipt.CultureName)));
        document.Blocks.Add(total);
        AddTicketSeparator(document);

        // Payment method goes on the left and the sale type on the right. The exchange summary is
        // present only when this sale was created as the new sale of a merchandise exchange.
        AddTicketInfoRow(document, "PAGO: " + receipt.PaymentMethod, receipt.SaleType);
        if (!string.IsNullOrWhiteSpace(receipt.ExchangeSummary))
            AddLine(document, receipt.ExchangeSummary);
        // Both the unaccented and the accented spelling are accepted, each ignoring case, so
        // either stored form prints the credit notice.
        if (receipt.SaleType.Equals("Credito", StringComparison.OrdinalIgnoreCase)
            || receipt.SaleType.Equals("Crédito", StringComparison.OrdinalIgnoreCase))
        {
            AddCentered(document, "VENTA A CREDITO", 10, FontWeights.Bold);
        }
        // The return policy text built by Load can span several newline-separated parts. It gets
        // its own separator so it stands apart from the payment block.
        if (!string.IsNullOrWhiteSpace(receipt.ReturnPolicy))
        {
            AddTicketSeparator(document);
            AddCentered(document, receipt.ReturnPolicy, 9, FontWeights.Normal);
        }
        if (!string.IsNullOrWhiteSpace(receipt.ReturnCode))
        {
            AddCentered(document, "CODIGO DE DEVOLUCION", 10, FontWeights.Bold);
            // Encodes the return code as CODE_128 into a 624×100 pixel image with a 12-pixel quiet
            // margin. PureBarcode leaves out the human-readable text; the code is printed as a
            // separate line right after the image.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions { Width = 624, Height = 100, Margin = 12, PureBarcode = true }
            };
            var data = writer.Write(receipt.ReturnCode);
            // The writer returns 32-bit BGRA pixels, so the stride is width × 4 bytes. The bitmap
            // is declared at 203 DPI, and the Image size converts pixels back to 96-DPI units.
            // Traced: 624 × 96 / 203 ≈ 295 units wide and 100 px ≈ 47.3 units high, which fits
            // within the ≈312.6-unit column.
            var bitmap = BitmapSource.Create(
                data.Width,
                data.Height,
                203,
                203,
                PixelFormats.Bgra32,
                null,
                data.Pixels,
                data.Width * 4);
            bitmap.Freeze();
            var image = new Image
            {
                Source = bitmap,
                Width = data.Width * 96.0 / 203.0,
                Height = data.Height * 96.0 / 203.0,
                Stretch = Stretch.Fill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            // Nearest-neighbour scaling keeps the bar edges hard when WPF resamples the bitmap for
            // the printer. Smoothing would blur the edges between bars.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            document.Blocks.Add(new BlockUIContainer(image) { Margin = new Thickness(0, 4, 0, 4) });
            AddCentered(document, receipt.ReturnCode, 9, FontWeights.Normal);
        }
        AddCentered(document, "Gracias por tu compra", 11, FontWeights.Bold);

        return document;
    }

    /// <summary>
    /// Draws the sale invoice on A4 pages of about 595 × 842 points. With 42-point side margins the
    /// usable width is about 511 points. The variable top is a running vertical cursor that every
    /// drawing step advances. The PDF is built fully in memory and written only at the end,
    /// followed by the audit entry.
    /// </summary>
    public void ExportarFacturaPdf(long ventaId, string rutaArchivo)
    {
        var receipt = Load(ventaId);

        var pdf = new PdfDocument();
        pdf.Info.Title = $"Factura A4 SELNOLIA #{ventaId}";

        var page = pdf.AddPage();
        page.Size = PageSize.A4;

        var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Arial", 17, XFontStyleEx.Bold);
        var companyFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var normalFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        var smallBoldFont = new XFont("Arial", 9, XFontStyleEx.Bold);
        var smallFont = new XFont("Arial", 9, XFontStyleEx.Regular);
        var totalFont = new XFont("Arial", 12, XFontStyleEx.Bold);

        double left = 42;
        double top = 38;
        double width = page.Width.Point - (left * 2);

        // The logo goes into a 70×45 box at the top-left, and any failure while loading or drawing
        // it is ignored. The header text always starts at left+80, whether or not a logo was
        // drawn.
        if (!string.IsNullOrWhiteSpace(receipt.LogoPath) && File.Exists(receipt.LogoPath))
        {
            try
            {
                // The using declaration releases the XImage once it has been drawn onto the page.
                using var logo = XImage.FromFile(receipt.LogoPath);
                gfx.DrawImage(logo, left, top, 70, 45);
            }
            catch
            {
            }
        }

        // Company, tax id, address and phone are stacked at 24, 16 and 16 points apart. Unlike the
        // ticket, the tax-id line is drawn even when Rnc is blank.
        gfx.DrawString(receipt.Company, titleFont, XBrushes.Black,
            new XRect(left + 80, top, width - 80, 24),
            XStringFormats.TopLeft);

        top += 24;

        gfx.DrawString(receipt.BusinessTaxIdName + ": " + receipt.Rnc, normalFont, XBrushes.Black,
            new XRect(left + 80, top, width - 80, 18),
            XStringFormats.TopLeft);

        top += 16;

        gfx.DrawString(receipt.Address, normalFont, XBrushes.Black,
            new XRect(left + 80, top, width - 80, 18),
            XStringFormats.TopLeft);

        top += 16;

        gfx.DrawString(receipt.Phone, normalFont, XBrushes.Black,
            new XRect(left + 80, top, width - 80, 18),
            XStringFormats.TopLeft);

        // The cursor is reset to a fixed 105 points, so the info box always spans 105–183 whatever
        // the header drew. Left-column values start at left+12 and right-column values at
        // left+285, in rows 18 points apart starting 12 points into the box.
        top = 105;

        gfx.DrawRectangle(XPens.DarkSlateGray, left, top, width, 78);

        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 12, "Factura:", receipt.SaleId.ToString());
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 30, "Fecha:", receipt.Date.ToString("dd/MM/yyyy hh:mm tt"));
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 48, "Cajero:", receipt.Cashier);
        if (!string.IsNullOrWhiteSpace(receipt.Seller))
            DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 66, "Atendido por:", receipt.Seller);

        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 12, "Cliente:", receipt.Customer);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 30, "Tipo:", receipt.SaleType);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 48, "Método pago:", receipt.PaymentMethod);
        if (!string.IsNullOrWhiteSpace(receipt.Ncf))
            DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 66, receipt.FiscalReceiptName + ":", receipt.Ncf);

        // 105 + 104 puts the table header at 209. DrawTableHeader paints its band from y−14, so
        // 195 to 217, and the first item row starts 24 points lower, at 233.
        top += 104;

        DrawTableHeader(gfx, smallBoldFont, left, top, width);

        top += 24;

        // Before each item, a cursor past page height − 150 (about 692 on A4) starts a new page.
        // The current XGraphics is disposed, a fresh A4 page is added, and the header is redrawn
        // at 42. Totals and footer follow the last item on whatever page it landed, and the
        // 150-point reserve leaves room for them there.
        foreach (var item in receipt.Items)
        {
            if (top > page.Height.Point - 150)
            {
                gfx.Dispose();
                page = pdf.AddPage();
                page.Size = PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                top = 42;
                DrawTableHeader(gfx, smallBoldFont, left, top, width);
                top += 24;
            }

            // Item columns use the same fixed offsets as DrawTableHeader (8, 270, 340, 430).
            // Product names are not shortened here, unlike the return PDF, which goes through
            // FitText.
            gfx.DrawString(item.Name, smallFont, XBrushes.Black,
                new XRect(left + 8, top, 250, 18),
                XStringFormats.TopLeft);

            gfx.DrawString(item.Quantity.ToString("0.##"), smallFont, XBrushes.Black,
                new XRect(left + 270, top, 60, 18),
                XStringFormats.TopRight);

            gfx.DrawString(item.Price.ToString("N2"), smallFont, XBrushes.Black,
                new XRect(left + 340, top, 70, 18),
                XStringFormats.TopRight);

            gfx.DrawString(item.Total.ToString("N2"), smallFont, XBrushes.Black,
                new XRect(left + 430, top, 95, 18),
                XStringFormats.TopRight);

            // Each item row advances the cursor by 22 points, matching the header's row spacing.
            top += 22;
        }

        // A light rule separates the items from the totals. The totals follow 18 points apart,
        // with a 22-point gap before the bold TOTAL line.
        top += 12;
        gfx.DrawLine(XPens.LightGray, left, top, left + width, top);
        top += 20;

        DrawTotalLine(gfx, smallFont, left + 330, top, "Subtotal", receipt.Subtotal, receipt.CurrencySymbol, receipt.CultureName);
        top += 18;
        DrawTotalLine(gfx, smallFont, left + 330, top, "Descuento", receipt.Discount, receipt.CurrencySymbol, receipt.CultureName);
        top += 18;
        DrawTotalLine(gfx, smallFont, left + 330, top, receipt.TaxName, receipt.Tax, receipt.CurrencySymbol, receipt.CultureName);
        top += 22;

        DrawTotalLine(gfx, totalFont, left + 330, top, "TOTAL", receipt.Total, receipt.CurrencySymbol, receipt.CultureName);
        top += 38;

        // An annulled sale replaces the thank-you footer with "FACTURA ANULADA", compared ignoring
        // case.
        var footer = receipt.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase)
            ? "FACTURA ANULADA"
            : "Gracias por su compra.";

        gfx.DrawString(footer, smallBoldFont, XBrushes.Black,
            new XRect(left, top, width, 18),
            XStringFormats.TopCenter);

        // The last page's XGraphics is disposed before Save, so its drawing is complete when the
        // document is written to rutaArchivo.
        gfx.Dispose();
        pdf.Save(rutaArchivo);

        // The audit description includes the full output path, so the log records where the file
        // was written.
        RegistrarAuditoria(ventaId, "Exportar PDF", "Factura PDF generada: " + rutaArchivo);
    }

    /// <summary>
    /// Builds and prints an A4 invoice as a FlowDocument. The data loads before the dialog, so an
    /// unknown sale throws before the user is asked anything. 793.92 × 1122.24 units is 8.27 ×
    /// 11.69 inches at 96 units per inch. A 40-unit padding leaves 713.92, which is why ColumnWidth
    /// matches it and the content flows in one column.
    /// </summary>
    public void ImprimirFacturaA4(long ventaId, Window? owner = null)
    {
        var receipt = Load(ventaId);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        var document = new System.Windows.Documents.FlowDocument
        {
            PageWidth = 793.92,
            PageHeight = 1122.24,
            ColumnWidth = 713.92,
            PagePadding = new Thickness(40),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 10
        };

        var title = new Paragraph(new Run("FACTURA / REPORTE DE VENTA"))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 0, 10)
        };
        document.Blocks.Add(title);

        // The header is a borderless two-column table with equal star widths: company details on
        // the left and sale details on the right, each in a bordered cell.
        var header = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 16) };
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        var row = new TableRow();
        // Trim removes only leading and trailing whitespace. A blank phone therefore leaves no
        // trailing empty line, but a blank field in the middle still leaves an empty line.
        var companyText = $"{receipt.Company}\n{receipt.BusinessTaxIdName}: {receipt.Rnc}\n{receipt.Address}\n{receipt.Phone}";
        row.Cells.Add(new TableCell(new Paragraph(new Run(companyText.Trim())))
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8)
        });
        var ncfText = string.IsNullOrWhiteSpace(receipt.Ncf) ? "" : "\n" + receipt.FiscalReceiptName + ": " + receipt.Ncf;
        // The seller segment carries its own trailing newline and is empty when there is no
        // seller, so no blank line appears. The NCF segment likewise starts with its own newline
        // only when a fiscal number exists.
        var saleText = $"Factura: #{receipt.SaleId}\nFecha: {receipt.Date:dd/MM/yyyy hh:mm tt}\nCliente: {receipt.Customer}\nCajero: {receipt.Cashier}\n{(string.IsNullOrWhiteSpace(receipt.Seller) ? "" : "Atendido por: " + receipt.Seller + "\n")}Tipo: {receipt.SaleType}\nMétodo pago: {receipt.PaymentMethod}{ncfText}";
        row.Cells.Add(new TableCell(new Paragraph(new Run(saleText.Trim())))
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8)
        });
        group.Rows.Add(row);
        header.RowGroups.Add(group);
        document.Blocks.Add(header);

        // Star widths 4 : 1 : 1.2 : 1.3 total 7.5 shares. Product gets about 53 % of the table
        // width, and quantity, price and amount get roughly 13 %, 16 % and 17 %.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        table.Columns.Add(new TableColumn { Width = new GridLength(4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });

        var tableGroup = new TableRowGroup();
        var tableHead = new TableRow();
        AddTableHeaderCell(tableHead, "Producto");
        AddTableHeaderCell(tableHead, "Cant.");
        AddTableHeaderCell(tableHead, "Precio");
        AddTableHeaderCell(tableHead, "Importe");
        tableGroup.Rows.Add(tableHead);
        foreach (var item in receipt.Items)
        {
            var r = new TableRow();
            AddTableCell(r, item.Name, TextAlignment.Left);
            AddTableCell(r, item.Quantity.ToString("0.##"), TextAlignment.Right);
            AddTableCell(r, item.Price.ToString("N2"), TextAlignment.Right);
            AddTableCell(r, item.Total.ToString("N2"), TextAlignment.Right);
            tableGroup.Rows.Add(r);
        }
        table.RowGroups.Add(tableGroup);
        document.Blocks.Add(table);

        // Subtotal, discount and tax are runs ending in "\n" within one right-aligned paragraph.
        // Only the last run, TOTAL, is bold and larger.
        var totals = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 8, 0, 20) };
        totals.Inlines.Add(new Run("Subtotal: " + FormatMoney(receipt.Subtotal, receipt.CurrencySymbol, receipt.CultureName) + "\n"));
        totals.Inlines.Add(new Run("Descuento: " + FormatMoney(receipt.Discount, receipt.CurrencySymbol, receipt.CultureName) + "\n"));
        totals.Inlines.Add(new Run(receipt.TaxName + ": " + FormatMoney(receipt.Tax, receipt.CurrencySymbol, receipt.CultureName) + "\n"));
        totals.Inlines.Add(new Run("TOTAL: " + FormatMoney(receipt.Total, receipt.CurrencySymbol, receipt.CultureName)) { FontWeight = FontWeights.Bold, FontSize = 14 });
        document.Blocks.Add(totals);

        // The footer shows "FACTURA ANULADA" for an annulled sale and a generic origin note
        // otherwise.
        var footer = receipt.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase)
            ? "FACTURA ANULADA"
            : "Documento impreso en formato A4 desde SELNOLIA Enterprise.";

        document.Blocks.Add(new Paragraph(new Run(footer))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 18, 0, 0)
        });

        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Factura A4 SELNOLIA #{ventaId}");
        RegistrarAuditoria(ventaId, "Imprimir A4", "Factura/reporte de venta A4 impreso");
    }

    /// <summary>
    /// Delegates to ExportarFacturaPdf, so this produces the same PDF with the same title and the
    /// same "Exportar PDF" audit action.
    /// </summary>
    public void ExportarFacturaA4Pdf(long ventaId, string rutaArchivo)
    {
        ExportarFacturaPdf(ventaId, rutaArchivo);
    }

    /// <summary>
    /// Prints a return receipt on an 88 mm roll. It uses Consolas, a monospaced font, so the
    /// 42-dash rules and the padded quantity/price/total columns line up character for character.
    /// The data loads before the dialog, so an unknown return throws before any dialog is shown.
    /// </summary>
    public void ImprimirDevolucion88Mm(long devolucionId, Window? owner = null)
    {
        var devolucion = LoadDevolucion(devolucionId);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        var document = new FlowDocument
        {
            PageWidth = 332.5984251968504,
            ColumnWidth = 332.5984251968504,
            PagePadding = new Thickness(10),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 10
        };

        // The company name is printed as stored here, not upper-cased as on the sale ticket. The
        // tax-id line is skipped when blank.
        AddCentered(document, devolucion.Company, 15, FontWeights.Bold);
        if (!string.IsNullOrWhiteSpace(devolucion.Rnc)) AddCentered(document, devolucion.BusinessTaxIdName + ": " + devolucion.Rnc, 9, FontWeights.Normal);
        AddCentered(document, devolucion.Address, 9, FontWeights.Normal);
        AddCentered(document, devolucion.Phone, 9, FontWeights.Normal);
        AddCentered(document, new string('-', 42), 9, FontWeights.Normal);
        AddCentered(document, "COMPROBANTE DE DEVOLUCION", 11, FontWeights.Bold);
        AddLine(document, $"DEVOLUCION: #{devolucion.DevolucionId}");
        // The label and id come from the derived properties of DevolutionReceiptData. A purchase
        // return shows "COMPRA: #CompraId"; every other return type shows "VENTA: #VentaId".
        AddLine(document, $"{devolucion.DocumentoOrigenEtiqueta.ToUpperInvariant()}: #{devolucion.DocumentoOrigenId}");
        AddLine(document, $"FECHA: {devolucion.Fecha:dd/MM/yyyy hh:mm tt}");
        AddLine(document, "USUARIO: " + devolucion.Usuario);
        AddLine(document, devolucion.ContraparteEtiqueta.ToUpperInvariant() + ": " + devolucion.Contraparte);
        AddLine(document, "MOTIVO: " + devolucion.Motivo);
        AddLine(document, new string('-', 42));

        foreach (var item in devolucion.Items)
        {
            AddLine(document, item.Producto);
            // Alignment specifiers pad each value to a fixed width: quantity 7, price 10, total
            // 12. Traced: 2, 150 and 300 print as six spaces then "2", " x ", four spaces then
            // "150.00", one space, and six spaces then "300.00", with N2 grouping from the current
            // culture.
            AddLine(document, $"{item.Cantidad,7:0.##} x {item.Precio,10:N2} {item.Total,12:N2}");
        }

        AddLine(document, new string('-', 42));
        // The returned total is right-aligned, bold and 12 points. The resolution summary lines
        // that follow come from LoadDevolucion's resolution, compensation and exchange queries.
        AddRight(document, "TOTAL DEVUELTO " + FormatMoney(devolucion.Total, devolucion.CurrencySymbol, devolucion.CultureName), FontWeights.Bold, 12);
        if (!string.IsNullOrWhiteSpace(devolucion.ResolutionSummary))
            AddLine(document, devolucion.ResolutionSummary);
        // LoadDevolucion always fills RemainingSummary for non-purchase returns, at least with
        // "Sin articulos restantes." plus a total. This section therefore appears on every sale
        // return and never on a purchase return. The barcode is printed only inside it.
        if (!string.IsNullOrWhiteSpace(devolucion.RemainingSummary))
        {
            AddLine(document, new string('-', 42));
            AddCentered(document, "ARTICULOS RESTANTES", 11, FontWeights.Bold);
            AddLine(document, "Saldo actual a la fecha de reimpresion. No es una venta nueva.");
            AddLine(document, devolucion.RemainingSummary);
            AddLine(document, "Se conserva la fecha y politica originales.");
            if (!string.IsNullOrWhiteSpace(devolucion.ReturnCode))
            {
                AddCentered(document, "CODIGO DE DEVOLUCION", 10, FontWeights.Bold);
                // Same CODE_128 settings and 203-DPI scaling as the sale ticket, so the same code
                // prints at the same size on both receipts.
                var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 624, Height = 100, Margin = 12, PureBarcode = true } };
                var data = writer.Write(devolucion.ReturnCode);
                var bitmap = BitmapSource.Create(data.Width, data.Height, 203, 203, PixelFormats.Bgra32, null, data.Pixels, data.Width * 4);
                bitmap.Freeze();
                document.Blocks.Add(new BlockUIContainer(new Image { Source = bitmap, Width = data.Width * 96.0 / 203.0, Height = data.Height * 96.0 / 203.0, Stretch = Stretch.Fill, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }));
                AddCentered(document, devolucion.ReturnCode, 9, FontWeights.Normal);
            }
        }
        // An empty line before the receiver and signature blanks, which end the receipt.
        AddLine(document, "");
        AddLine(document, "RECIBIDO POR: __________________");
        AddLine(document, "FIRMA:        __________________");
        AddCentered(document, "Conserve este comprobante", 8, FontWeights.Normal);

        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Devolucion SELNOLIA #{devolucionId}");
        RegistrarAuditoriaDevolucion(devolucionId, "Imprimir 88mm", "Comprobante de devolución 88mm impreso");
    }

    /// <summary>
    /// Prints the A4 return receipt. The document is built by CrearDocumentoDevolucionA4 only after
    /// the user confirms the dialog, and the audit entry is written only after printing.
    /// </summary>
    public void ImprimirDevolucionA4(long devolucionId, Window? owner = null)
    {
        var devolucion = LoadDevolucion(devolucionId);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        var document = CrearDocumentoDevolucionA4(devolucion);
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Devolucion A4 SELNOLIA #{devolucionId}");
        RegistrarAuditoriaDevolucion(devolucionId, "Imprimir A4", "Comprobante de devolución A4 impreso");
    }

    /// <summary>
    /// Draws the return receipt as an A4 PDF. The layout mirrors the invoice export: a running
    /// cursor, an info box, a paged item table and a total, but its columns come from
    /// GetDevolutionTableColumns.
    /// </summary>
    public void ExportarDevolucionA4Pdf(long devolucionId, string rutaArchivo)
    {
        var devolucion = LoadDevolucion(devolucionId);
        var pdf = new PdfDocument();
        pdf.Info.Title = $"Comprobante de devolución SELNOLIA #{devolucionId}";
        var page = pdf.AddPage();
        page.Size = PageSize.A4;
        var gfx = XGraphics.FromPdfPage(page);
        var titleFont = new XFont("Arial", 17, XFontStyleEx.Bold);
        var companyFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var normalFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        var smallBoldFont = new XFont("Arial", 9, XFontStyleEx.Bold);
        var smallFont = new XFont("Arial", 9, XFontStyleEx.Regular);
        var totalFont = new XFont("Arial", 12, XFontStyleEx.Bold);

        double left = 42;
        double top = 38;
        double width = page.Width.Point - left * 2;

        // The company name is confined to 42 % of the usable width on the left. The title is drawn
        // right-aligned on the same top row at a fixed y of 38, so the two share that row.
        gfx.DrawString(devolucion.Company, companyFont, XBrushes.Black, new XRect(left, top, width * .42, 24), XStringFormats.TopLeft);
        top += 29;
        // These lines are drawn at a point rather than in a box, and the tax-id line is drawn even
        // when Rnc is blank.
        gfx.DrawString(devolucion.BusinessTaxIdName + ": " + devolucion.Rnc, normalFont, XBrushes.Black, left, top);
        top += 15;
        gfx.DrawString(devolucion.Address, normalFont, XBrushes.Black, left, top);
        top += 15;
        gfx.DrawString(devolucion.Phone, normalFont, XBrushes.Black, left, top);

        gfx.DrawString("COMPROBANTE DE DEVOLUCION", titleFont, XBrushes.Black, new XRect(left + 170, 38, width - 170, 24), XStringFormats.TopRight);
        // The info box spans 112 to 220. The left column holds five rows at 18-point steps, from
        // 14 to 86; the right column holds counterparty and reason.
        top = 112;
        gfx.DrawRectangle(XPens.DarkSlateGray, left, top, width, 108);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 14, "Devolución:", devolucion.DevolucionId.ToString());
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 32, devolucion.DocumentoOrigenEtiqueta + ":", devolucion.DocumentoOrigenId.ToString());
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 50, "Fecha:", devolucion.Fecha.ToString("dd/MM/yyyy hh:mm tt"));
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 68, "Usuario:", devolucion.Usuario);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 12, top + 86, "Estado:", devolucion.Estado);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 14, devolucion.ContraparteEtiqueta + ":", devolucion.Contraparte);
        DrawLabelValue(gfx, smallBoldFont, smallFont, left + 285, top + 32, "Motivo:", devolucion.Motivo);

        // 112 + 135 places the table header at 247, below the 108-point box.
        top += 135;
        DrawDevolutionTableHeader(gfx, smallBoldFont, left, top, width);
        top += 24;
        foreach (var item in devolucion.Items)
        {
            // The page-break threshold is height − 165, about 677 on A4. That is 15 points earlier
            // than the invoice export, leaving room for the total and signature lines drawn after
            // the last row.
            if (top > page.Height.Point - 165)
            {
                gfx.Dispose();
                page = pdf.AddPage();
                page.Size = PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                top = 42;
                DrawDevolutionTableHeader(gfx, smallBoldFont, left, top, width);
                top += 24;
            }

            DrawDevolutionTableRow(gfx, smallFont, left, top, width, item);
            top += 22;
        }

        top += 12;
        gfx.DrawLine(XPens.LightGray, left, top, left + width, top);
        top += 24;
        // TOTAL DEVUELTO is drawn at left+300, with its label and value in 95-point right-aligned
        // boxes.
        DrawTotalLine(gfx, totalFont, left + 300, top, "TOTAL DEVUELTO", devolucion.Total, devolucion.CurrencySymbol, devolucion.CultureName);
        top += 60;
        // Receiver and signature blanks sit on one line: receiver at the left margin, signature at
        // left+285.
        gfx.DrawString("Recibido por: ________________________________", smallFont, XBrushes.Black, left, top);
        gfx.DrawString("Firma: ________________________________", smallFont, XBrushes.Black, left + 285, top);
        top += 30;
        gfx.DrawString("Documento generado desde SELNOLIA Enterprise como evidencia de devolución.", smallBoldFont, XBrushes.Black, new XRect(left, top, width, 18), XStringFormats.TopCenter);

        gfx.Dispose();
        pdf.Save(rutaArchivo);
        RegistrarAuditoriaDevolucion(devolucionId, "Exportar PDF", "Comprobante de devolución PDF generado: " + rutaArchivo);
    }

    /// <summary>
    /// Builds the A4 return FlowDocument with the same page geometry as the A4 invoice. The reason
    /// becomes its own semibold paragraph under the header table. This layout includes none of the
    /// resolution or remaining-items summaries that the 88 mm receipt prints.
    /// </summary>
    private FlowDocument CrearDocumentoDevolucionA4(DevolutionReceiptData devolucion)
    {
        var document = new FlowDocument
        {
            PageWidth = 793.92,
            PageHeight = 1122.24,
            ColumnWidth = 713.92,
            PagePadding = new Thickness(40),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 10
        };

        document.Blocks.Add(new Paragraph(new Run("COMPROBANTE DE DEVOLUCION"))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var header = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 16) };
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run($"{devolucion.Company}\n{devolucion.BusinessTaxIdName}: {devolucion.Rnc}\n{devolucion.Address}\n{devolucion.Phone}".Trim()))) { BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8) });
        // The right header cell labels the origin id as the original sale or purchase, using
        // DocumentoOrigenEtiqueta, and also shows the counterparty and state. The string is
        // trimmed before use.
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run($"Devolución: #{devolucion.DevolucionId}\n{devolucion.DocumentoOrigenEtiqueta} original: #{devolucion.DocumentoOrigenId}\nFecha: {devolucion.Fecha:dd/MM/yyyy hh:mm tt}\nUsuario: {devolucion.Usuario}\n{devolucion.ContraparteEtiqueta}: {devolucion.Contraparte}\nEstado: {devolucion.Estado}".Trim()))) { BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8) });
        headerGroup.Rows.Add(headerRow);
        header.RowGroups.Add(headerGroup);
        document.Blocks.Add(header);

        document.Blocks.Add(new Paragraph(new Run("Motivo: " + devolucion.Motivo)) { Margin = new Thickness(0, 0, 0, 12), FontWeight = FontWeights.SemiBold });

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        table.Columns.Add(new TableColumn { Width = new GridLength(4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        var group = new TableRowGroup();
        var headRow = new TableRow(); AddTableHeaderCell(headRow, "Producto"); AddTableHeaderCell(headRow, "Cant.");
        AddTableHeaderCell(headRow, "Precio"); AddTableHeaderCell(headRow, "Importe"); group.Rows.Add(headRow);
        foreach (var item in devolucion.Items)
        {
            var row = new TableRow();
            AddTableCell(row, item.Producto, TextAlignment.Left); AddTableCell(row, item.Cantidad.ToString("0.##"), TextAlignment.Right);
            AddTableCell(row, item.Precio.ToString("N2"), TextAlignment.Right); AddTableCell(row, item.Total.ToString("N2"), TextAlignment.Right);
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        document.Blocks.Add(table);

        document.Blocks.Add(new Paragraph(new Run("TOTAL DEVUELTO: " + FormatMoney(devolucion.Total, devolucion.CurrencySymbol, devolucion.CultureName)))
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Margin = new Thickness(0, 8, 0, 28)
        });
        document.Blocks.Add(new Paragraph(new Run("Recibido por: ________________________________        Firma: ________________________________")) { Margin = new Thickness(0, 20, 0, 0) });
        document.Blocks.Add(new Paragraph(new Run("Documento generado desde SELNOLIA Enterprise como evidencia de devolución.")) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 24, 0, 0) });
        return document;
    }

    /// <summary>
    /// Loads the return header, resolution, compensation, exchange, detail lines and, for sale
    /// returns, the remaining balance of the original sale. Company and profile are read before the
    /// connection opens. A missing return throws InvalidOperationException. Reader order matters
    /// because all queries share one connection.
    /// </summary>
    private DevolutionReceiptData LoadDevolucion(long devolucionId)
    {
        var company = _companyService.ObtenerEmpresaPrincipal();
        var profile = _regionalProfileService.ObtenerPerfilActual();
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // ISNULL maps a missing sale or purchase id to 0 and a missing type to 'Venta'. The
        // counterparty is the supplier when CompraId is set, otherwise the customer, with defaults
        // when the joined name is absent.
        using var cmd = new SqlCommand(@"SELECT
    d.DevolucionId,
    ISNULL(d.VentaId, 0),
    ISNULL(d.CompraId, 0),
    ISNULL(d.TipoDevolucion, 'Venta'),
    d.Fecha,
    ISNULL(d.Motivo, ''),
    d.Total,
    ISNULL(d.Estado, 'Registrada'),
    ISNULL(u.Nombre, CONCAT('Usuario #', d.UsuarioId)) AS Usuario,
    CASE
        WHEN d.CompraId IS NOT NULL THEN ISNULL(p.Nombre, 'Proveedor')
        ELSE ISNULL(c.Nombre, 'Consumidor final')
    END AS Contraparte
FROM Devoluciones d
LEFT JOIN Usuarios u ON u.UsuarioId = d.UsuarioId
LEFT JOIN Ventas v ON v.VentaId = d.VentaId
LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
LEFT JOIN Compras co ON co.CompraId = d.CompraId
LEFT JOIN Proveedores p ON p.ProveedorId = co.ProveedorId
WHERE d.DevolucionId = @DevolucionId;", connection);
        cmd.Parameters.AddWithValue("@DevolucionId", devolucionId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("No se encontró la devolución para imprimir.");

        var header = new DevolutionReceiptData
        {
            DevolucionId = reader.GetInt64(0), VentaId = reader.GetInt64(1), CompraId = reader.GetInt64(2),
            TipoDevolucion = reader.GetString(3), Fecha = reader.GetDateTime(4), Motivo = reader.GetString(5),
            Total = reader.GetDecimal(6), Estado = reader.GetString(7), Usuario = reader.GetString(8),
            Contraparte = reader.GetString(9), Company = company?.Nombre ?? "", Rnc = company?.RNC ?? "",
            Address = company?.Direccion ?? "", Phone = company?.Telefono ?? "", CurrencySymbol = profile.CurrencySymbol,
            BusinessTaxIdName = profile.BusinessTaxIdName, CultureName = profile.CultureName
        };
        // The header reader is closed before the next command. SqlClient allows only one open
        // reader per connection unless multiple active result sets are enabled.
        reader.Close();
        // Only the first resolution row is used. It yields a four-line summary: debt adjustment
        // and refund, formatted with the profile currency, then the cash register id and the
        // evidence text.
        using (var resolution = new SqlCommand("SELECT DebtReduction,Refund,PaymentEvidence,CashId FROM ReturnResolutions WHERE ReturnId=@Id",connection))
        {
            resolution.Parameters.AddWithValue("@Id",devolucionId);
            using var r=resolution.ExecuteReader();
            if(r.Read())
            {
                header.ResolutionSummary=$"AJUSTE DE DEUDA: {FormatMoney(r.GetDecimal(0),header.CurrencySymbol,header.CultureName)}\nREEMBOLSO: {FormatMoney(r.GetDecimal(1),header.CurrencySymbol,header.CultureName)}\nCAJA: #{r.GetInt64(3)}\nCONSTANCIA: {r.GetString(2)}";
            }
        }
        // ExecuteScalar returns the first column of the first row. Only an actual Guid counts, so
        // no row or a NULL leaves Estado unchanged. A compensation sets Estado to "Compensada" and
        // puts its notice before the resolution lines.
        using (var comp=new SqlCommand("SELECT cp.CompensationId FROM ReturnCompensations cp JOIN ReturnResolutions z ON z.RequestId=cp.RequestId WHERE z.ReturnId=@Id",connection))
        {
            comp.Parameters.AddWithValue("@Id",devolucionId);
            if(comp.ExecuteScalar() is Guid compensationId)
            {
                header.Estado="Compensada";
                header.ResolutionSummary="DEVOLUCION COMPENSADA: "+compensationId+"\nImportes originales historicos; consulte el comprobante de correccion.\n"+header.ResolutionSummary;
            }
        }
        // An exchange is checked after compensation, so when both exist Estado ends as "Cambio".
        // The exchange lines go in front of the existing summary, and every "REEMBOLSO:" in that
        // text is relabelled "SALDO ORIGINAL RECONOCIDO:". These amounts use N2 in the current
        // culture, without a currency symbol.
        using (var exchange=new SqlCommand("SELECT x.NewSaleId,x.AppliedCredit,x.Collected,x.Refunded FROM ReturnExchanges x JOIN ReturnResolutions r ON r.RequestId=x.RequestId WHERE r.ReturnId=@Id",connection))
        {
            exchange.Parameters.AddWithValue("@Id",devolucionId);
            using var r=exchange.ExecuteReader();
            if(r.Read())
            {
                header.Estado="Cambio";
                header.ResolutionSummary=$"CAMBIO VINCULADO A FACTURA #{r.GetInt64(0)}\nSaldo aplicado: {r.GetDecimal(1):N2}\nDiferencia cobrada: {r.GetDecimal(2):N2}\nReembolso real: {r.GetDecimal(3):N2}\nEl saldo reconocido original no implica entrega integra de efectivo.\n"+header.ResolutionSummary.Replace("REEMBOLSO:","SALDO ORIGINAL RECONOCIDO:");
            }
        }

        // Detail lines keep their insertion order through DevolucionDetalleId. A NULL product name
        // falls back to "Producto #id".
        using var detCmd = new SqlCommand(@"SELECT
    ISNULL(ProductoNombre, CONCAT('Producto #', ProductoId)),
    Cantidad,
    PrecioUnitario,
    Total
FROM DevolucionDetalles
WHERE DevolucionId = @DevolucionId
ORDER BY DevolucionDetalleId;", connection);
        detCmd.Parameters.AddWithValue("@DevolucionId", devolucionId);
        using var detReader = detCmd.ExecuteReader();
        while (detReader.Read())
            header.Items.Add(new DevolutionReceiptItem(detReader.GetString(0), detReader.GetDecimal(1), detReader.GetDecimal(2), detReader.GetDecimal(3)));
        detReader.Close();
        // The remaining-items summary is computed only for returns that are not purchase returns,
        // keyed by the original VentaId.
        if(!header.EsCompra)
        {
            // For each line of the original sale, this sums the quantity already returned across
            // all returns of that sale, not only this one. Annulled returns and returns with a
            // compensation are excluded. The return snapshot code of the sale comes through a left
            // join, as '' when there is none.
            using var remain=new SqlCommand(@"SELECT p.Nombre,d.Cantidad,d.TotalLinea,ISNULL(x.Returned,0),ISNULL(s.Code,'')
FROM VentaDetalles d JOIN Productos p ON p.ProductoId=d.ProductoId
LEFT JOIN ReturnSaleSnapshots s ON s.SaleId=d.VentaId
OUTER APPLY(SELECT SUM(dd.Cantidad) Returned FROM DevolucionDetalles dd
    JOIN Devoluciones dv ON dv.DevolucionId=dd.DevolucionId
    WHERE dv.VentaId=d.VentaId AND dd.VentaDetalleId=d.VentaDetalleId
    AND ISNULL(dv.Estado,'Registrada')<>'Anulada'
    AND NOT EXISTS(SELECT 1 FROM ReturnResolutions rz JOIN ReturnCompensations cp ON cp.RequestId=rz.RequestId WHERE rz.ReturnId=dv.DevolucionId)) x
WHERE d.VentaId=@Sale ORDER BY d.VentaDetalleId",connection);
            remain.Parameters.AddWithValue("@Sale",header.VentaId);
            using var r=remain.ExecuteReader(); var lines=new List<string>(); decimal totalRemain=0;
            while(r.Read()){ var quantity=r.GetDecimal(1); var returned=r.GetDecimal(3); var restante=Math.Max(0,quantity-returned); header.ReturnCode=r.GetString(4);
                // Each remaining line's value comes from ReturnWorkflowService.Allocate, given the
                // line total, returned, remaining and sold quantities. The values are summed into
                // totalRemain.
                if(restante<=0)continue; var value=ReturnWorkflowService.Allocate(r.GetDecimal(2),returned,restante,quantity); totalRemain+=value;
                lines.Add($"{restante:0.##} x {r.GetString(0)}: {FormatMoney(value,header.CurrencySymbol,header.CultureName)}");}
            // When every line is fully returned, the summary reads "Sin articulos restantes."
            // followed by a total of zero, so RemainingSummary is never empty on this path.
            header.RemainingSummary=(lines.Count==0?"Sin articulos restantes.":string.Join("\n",lines))+"\nTOTAL RESTANTE: "+FormatMoney(totalRemain,header.CurrencySymbol,header.CultureName);
        }
        return header;
    }

    /// <summary>
    /// Header cells have a grey background, a 1-unit grey border, 6 units of padding and bold text.
    /// They are shared by the A4 invoice and the A4 return tables.
    /// </summary>
    private static void AddTableHeaderCell(TableRow row, string text)
    {
        row.Cells.Add(new TableCell(new Paragraph(new Run(text)))
        {
            Background = System.Windows.Media.Brushes.LightGray,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            FontWeight = FontWeights.Bold
        });
    }

    /// <summary>
    /// Null text becomes empty, and the paragraph margin is zeroed so only the cell padding spaces
    /// the content.
    /// </summary>
    private static void AddTableCell(TableRow row, string text, TextAlignment alignment)
    {
        row.Cells.Add(new TableCell(new Paragraph(new Run(text ?? string.Empty)) { TextAlignment = alignment, Margin = new Thickness(0) })
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(.5),
            Padding = new Thickness(6)
        });
    }

    /// <summary>
    /// Builds the sale snapshot: header row, seller, return code and policy, exchange origin, then
    /// item lines. All queries run sequentially on one connection, and each reader is closed or
    /// disposed before the next runs. A missing sale throws InvalidOperationException.
    /// </summary>
    private ReceiptData Load(long ventaId)
    {
        var company = _companyService.ObtenerEmpresaPrincipal();
        var profile = _regionalProfileService.ObtenerPerfilActual();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // ISNULL supplies defaults for cashier, customer, sale type, payment method, voucher
        // number and status, so the GetString calls below never read NULL for those columns.
        using var cmd = new SqlCommand(@"
SELECT
    v.VentaId,
    v.Fecha,
    v.Subtotal,
    v.Descuento,
    v.Impuesto,
    v.Total,
    ISNULL(u.Nombre, 'Cajero') AS Cajero,
    ISNULL(c.Nombre, 'Cliente general') AS Cliente,
    ISNULL(v.TipoVenta, 'Contado') AS TipoVenta,
    ISNULL(v.MetodoPago, 'Efectivo') AS MetodoPago,
    ISNULL(v.NumeroComprobante, '') AS NumeroComprobante,
    ISNULL(v.Estado, 'Registrada') AS Estado
FROM Ventas v
LEFT JOIN Usuarios u ON u.UsuarioId = v.UsuarioId
LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
WHERE v.VentaId = @Id;
", connection);
        cmd.Parameters.AddWithValue("@Id", ventaId);

        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
            throw new InvalidOperationException("No se encontró la venta para imprimir.");

        // Regional labels and culture always come from the current profile. Company fields fall
        // back to "" when there is no main company. Seller is filled later, once this reader is
        // closed.
        var result = new ReceiptData
        {
            SaleId = reader.GetInt64(0),
            Date = reader.GetDateTime(1),
            Subtotal = reader.GetDecimal(2),
            Discount = reader.GetDecimal(3),
            Tax = reader.GetDecimal(4),
            Total = reader.GetDecimal(5),
            Cashier = reader.GetString(6),
            Customer = reader.GetString(7),
            SaleType = reader.GetString(8),
            PaymentMethod = reader.GetString(9),
            Ncf = reader.GetString(10),
            Status = reader.GetString(11),
            Seller = "",
            Company = company?.Nombre ?? "",
            Rnc = company?.RNC ?? "",
            Address = company?.Direccion ?? "",
            Phone = company?.Telefono ?? "",
            LogoPath = company?.LogoPath ?? "",
            Email = company?.Correo ?? "",
            CurrencySymbol = profile.CurrencySymbol,
            TaxName = profile.TaxName,
            BusinessTaxIdName = profile.BusinessTaxIdName,
            FiscalReceiptName = profile.FiscalReceiptName,
            CultureName = profile.CultureName
        };

        // The header reader must be closed here because ObtenerVendedorSiAplica and the following
        // commands reuse the same connection.
        reader.Close();
        result.Seller = ObtenerVendedorSiAplica(connection, ventaId);
        // COALESCE prefers terms from a legacy review row over the snapshot's own terms. Only the
        // first matching row is read.
        using (var returnCmd=new SqlCommand("SELECT s.Code,COALESCE(a.TermsJson,s.TermsJson) FROM ReturnSaleSnapshots s LEFT JOIN ReturnLegacyReviews a ON a.SaleId=s.SaleId WHERE s.SaleId=@Id",connection))
        {
            returnCmd.Parameters.AddWithValue("@Id", ventaId);
            using var r=returnCmd.ExecuteReader();
            if(r.Read())
            {
                result.ReturnCode=r.GetString(0);
                // The policy is built only when the deserialized terms report Configured true. It
                // consists of an optional review line, the policy text, either the period line or
                // a no-general-return line, and each printed exception on its own line. Traced:
                // Days 30 with Accept true gives "Plazo desde la compra: 30 dias calendario."
                var t=JsonSerializer.Deserialize<SaleReturnTerms>(r.GetString(1));
                if(t?.Configured==true)
                    result.ReturnPolicy=(t.AdministrativeReview ? "Revision administrativa posterior a la venta.\n" : "")+t.Text+"\n"+
                        (t.Accept?$"Plazo desde la compra: {t.Days} dias calendario.":"Sin devolucion comercial general.")
                        +"\n"+string.Join("\n",t.PrintedExceptions.Values);
            }
        }
        // Finds an exchange in which this sale is the new sale. That row supplies the original
        // sale and return ids plus the credit applied, amount collected and real refund. Only the
        // first row is used.
        using (var exchangeCmd=new SqlCommand(@"SELECT rc.SaleId,z.ReturnId,x.AppliedCredit,x.Collected,x.Refunded
FROM ReturnExchanges x JOIN ReturnCases rc ON rc.RequestId=x.RequestId
JOIN ReturnResolutions z ON z.RequestId=x.RequestId WHERE x.NewSaleId=@Id",connection))
        {
            exchangeCmd.Parameters.AddWithValue("@Id", ventaId);
            using var r=exchangeCmd.ExecuteReader();
            if(r.Read())
                result.ExchangeSummary=$"CAMBIO DE MERCANCIA\nFactura original #{r.GetInt64(0)} · Devolucion #{r.GetInt64(1)}\nSaldo aplicado: {r.GetDecimal(2):N2}\nDiferencia cobrada: {r.GetDecimal(3):N2}\nReembolso real: {r.GetDecimal(4):N2}";
        }

        // The inner join with Productos means a detail line whose product row is missing is not
        // listed. Lines keep VentaDetalleId order.
        using var detCmd = new SqlCommand(@"SELECT p.Nombre, vd.Cantidad, vd.Precio, vd.TotalLinea
FROM VentaDetalles vd
INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
WHERE vd.VentaId = @Id
ORDER BY vd.VentaDetalleId;", connection);
        detCmd.Parameters.AddWithValue("@Id", ventaId);

        using var detReader = detCmd.ExecuteReader();

        while (detReader.Read())
        {
            result.Items.Add(new ReceiptItem(
                detReader.GetString(0),
                detReader.GetDecimal(1),
                detReader.GetDecimal(2),
                detReader.GetDecimal(3)));
        }

        return result;
    }

    /// <summary>
    /// Returns the seller's name only when both tables and the feature column exist and the first
    /// configuration row enables the flag; otherwise it returns "". The schema checks let this run
    /// against databases without the pre-sale feature.
    /// </summary>
    private static string ObtenerVendedorSiAplica(SqlConnection connection, long ventaId)
    {
        if (!TablaExiste(connection, "Preventas") || !TablaExiste(connection, "ConfiguracionSistema")
            || !ColumnaExiste(connection, "ConfiguracionSistema", "MostrarVendedorEnFactura"))
        {
            return "";
        }

        using var featureCmd = new SqlCommand(@"SELECT TOP 1 ISNULL(MostrarVendedorEnFactura, 0)
FROM ConfiguracionSistema
ORDER BY ConfiguracionId;", connection);
        // ExecuteScalar gives null when ConfiguracionSistema has no rows, and ?? false turns that
        // into false. ISNULL turns a NULL flag into 0.
        var show = Convert.ToBoolean(featureCmd.ExecuteScalar() ?? false);
        if (!show)
            return "";

        // Uses the newest invoiced pre-sale for this sale. NULLIF treats blank names as missing,
        // so a user name wins over an employee name, and "" results when neither exists.
        using var cmd = new SqlCommand(@"SELECT TOP 1
    COALESCE(NULLIF(u.Nombre, ''), NULLIF(e.Nombre, ''), '')
FROM Preventas p
LEFT JOIN Usuarios u ON u.UsuarioId = p.VendedorUsuarioId
LEFT JOIN Empleados e ON e.EmpleadoId = p.VendedorEmpleadoId
WHERE p.VentaId = @VentaId
  AND p.Estado = 'Facturada'
ORDER BY p.PreventaId DESC;", connection);
        cmd.Parameters.AddWithValue("@VentaId", ventaId);
        // Convert.ToString returns an empty string for null, so a sale without a matching pre-sale
        // yields "".
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Checks only the dbo schema; a table with this name under another schema counts as absent.
    /// </summary>
    private static bool TablaExiste(SqlConnection connection, string tableName)
    {
        using var cmd = new SqlCommand(@"SELECT COUNT(1) FROM sys.tables WHERE name = @TableName AND schema_id = SCHEMA_ID('dbo');", connection);
        cmd.Parameters.AddWithValue("@TableName", tableName);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// OBJECT_ID with the "dbo." prefix returns NULL for a missing table, so the count is 0 and the
    /// column counts as absent.
    /// </summary>
    private static bool ColumnaExiste(SqlConnection connection, string tableName, string columnName)
    {
        using var cmd = new SqlCommand(@"SELECT COUNT(1)
FROM sys.columns
WHERE object_id = OBJECT_ID(@ObjectName)
  AND name = @ColumnName;", connection);
        cmd.Parameters.AddWithValue("@ObjectName", "dbo." + tableName);
        cmd.Parameters.AddWithValue("@ColumnName", columnName);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Adds a left-aligned line with 1-unit top and bottom margins. Unlike AddCentered, it passes
    /// text through unchanged.
    /// </summary>
    private static void AddLine(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 1, 0, 1)
        });
    }

    /// <summary>
    /// Null text becomes an empty run, so blank company fields still occupy a line.
    /// </summary>
    private static void AddCentered(FlowDocument document, string text, double size, FontWeight weight)
    {
        document.Blocks.Add(new Paragraph(new Run(text ?? ""))
        {
            TextAlignment = TextAlignment.Center,
            FontSize = size,
            FontWeight = weight,
            Margin = new Thickness(0, 1, 0, 1)
        });
    }

    /// <summary>
    /// Weight defaults to normal and size to 10. Used for right-aligned totals on the 88 mm
    /// receipts.
    /// </summary>
    private static void AddRight(FlowDocument document, string text, FontWeight? weight = null, double size = 10)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = weight ?? FontWeights.Normal,
            FontSize = size,
            Margin = new Thickness(0, 1, 0, 1)
        });
    }

    /// <summary>
    /// Draws a horizontal rule as an empty paragraph with a 0.6-unit bottom border. FontSize and
    /// LineHeight of 1 keep the empty paragraph from adding a full text line of height.
    /// </summary>
    private static void AddTicketSeparator(FlowDocument document)
    {
        document.Blocks.Add(new Paragraph
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, .6),
            Margin = new Thickness(0, 7, 0, 7),
            FontSize = 1,
            LineHeight = 1
        });
    }

    /// <summary>
    /// Puts two texts on one ticket row, left- and right-aligned, in a two-column table of 174 +
    /// 138 = 312 units. strong makes both cells bold.
    /// </summary>
    private static void AddTicketInfoRow(FlowDocument document, string left, string right, bool strong = false)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(174) });
        table.Columns.Add(new TableColumn { Width = new GridLength(138) });
        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var (text, alignment) in new[] { (left, TextAlignment.Left), (right, TextAlignment.Right) })
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = alignment })
            {
                Padding = new Thickness(0),
                FontWeight = strong ? FontWeights.Bold : FontWeights.Normal
            });
        }
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Builds one ticket item cell. right sets right alignment for numeric columns and bold is used
    /// for the header row; the padding is 1 unit.
    /// </summary>
    private static TableCell Cell(string text, bool right = false, bool bold = false)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 2, 0, 2),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
        };
        return new TableCell(paragraph)
        {
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Padding = new Thickness(1)
        };
    }

    /// <summary>
    /// The value starts 78 points right of the label's x, so the labels in a column should stay
    /// shorter than that. A null value becomes empty.
    /// </summary>
    private static void DrawLabelValue(
        XGraphics gfx,
        XFont labelFont,
        XFont valueFont,
        double x,
        double y,
        string label,
        string value)
    {
        gfx.DrawString(label, labelFont, XBrushes.Black, x, y);
        gfx.DrawString(value ?? "", valueFont, XBrushes.Black, x + 78, y);
    }

    /// <summary>
    /// Fills a 22-point light-grey band from y−14 and outlines it in grey. The titles are placed at
    /// the fixed column offsets that ExportarFacturaPdf uses for its item rows.
    /// </summary>
    private static void DrawTableHeader(
        XGraphics gfx,
        XFont font,
        double x,
        double y,
        double width)
    {
        gfx.DrawRectangle(XBrushes.LightGray, x, y - 14, width, 22);
        gfx.DrawRectangle(XPens.Gray, x, y - 14, width, 22);

        gfx.DrawString("Producto", font, XBrushes.Black, new XRect(x + 8, y - 10, 250, 18), XStringFormats.TopLeft);
        gfx.DrawString("Cant.", font, XBrushes.Black, new XRect(x + 270, y - 10, 60, 18), XStringFormats.TopRight);
        gfx.DrawString("Precio", font, XBrushes.Black, new XRect(x + 340, y - 10, 70, 18), XStringFormats.TopRight);
        gfx.DrawString("Importe", font, XBrushes.Black, new XRect(x + 430, y - 10, 95, 18), XStringFormats.TopRight);
    }

    /// <summary>
    /// Header for the return PDF table. Its columns come from GetDevolutionTableColumns, so header
    /// and rows share one computed layout.
    /// </summary>
    private static void DrawDevolutionTableHeader(
        XGraphics gfx,
        XFont font,
        double x,
        double y,
        double width)
    {
        gfx.DrawRectangle(XBrushes.LightGray, x, y - 14, width, 22);
        gfx.DrawRectangle(XPens.Gray, x, y - 14, width, 22);
        var (productX, productWidth, quantityX, quantityWidth, priceX, priceWidth, totalX, totalWidth) = GetDevolutionTableColumns(x, width);
        gfx.DrawString("Producto", font, XBrushes.Black, new XRect(productX, y - 10, productWidth, 18), XStringFormats.TopLeft);
        gfx.DrawString("Cant.", font, XBrushes.Black, new XRect(quantityX, y - 10, quantityWidth, 18), XStringFormats.TopRight);
        gfx.DrawString("Precio", font, XBrushes.Black, new XRect(priceX, y - 10, priceWidth, 18), XStringFormats.TopRight);
        gfx.DrawString("Devuelto", font, XBrushes.Black, new XRect(totalX, y - 10, totalWidth, 18), XStringFormats.TopRight);
    }

    /// <summary>
    /// Draws one return item row. The product name is shortened with FitText to its computed column
    /// width, so long names can't run into the quantity column.
    /// </summary>
    private static void DrawDevolutionTableRow(
        XGraphics gfx,
        XFont font,
        double x,
        double y,
        double width,
        DevolutionReceiptItem item)
    {
        var (productX, productWidth, quantityX, quantityWidth, priceX, priceWidth, totalX, totalWidth) = GetDevolutionTableColumns(x, width);
        gfx.DrawString(FitText(gfx, item.Producto, font, productWidth), font, XBrushes.Black, new XRect(productX, y, productWidth, 18), XStringFormats.TopLeft);
        gfx.DrawString(item.Cantidad.ToString("0.##"), font, XBrushes.Black, new XRect(quantityX, y, quantityWidth, 18), XStringFormats.TopRight);
        gfx.DrawString(item.Precio.ToString("N2"), font, XBrushes.Black, new XRect(priceX, y, priceWidth, 18), XStringFormats.TopRight);
        gfx.DrawString(item.Total.ToString("N2"), font, XBrushes.Black, new XRect(totalX, y, totalWidth, 18), XStringFormats.TopRight);
    }

    /// <summary>
    /// Places the columns from the right edge inward with 12-point gaps, and gives the product
    /// column whatever width is left. Traced with width 511: totalX = x+421, priceX = x+331,
    /// quantityX = x+257, productX = x+8, productWidth = 237.
    /// </summary>
    private static (double ProductX, double ProductWidth, double QuantityX, double QuantityWidth, double PriceX, double PriceWidth, double TotalX, double TotalWidth) GetDevolutionTableColumns(double x, double width)
    {
        const double totalWidth = 82;
        const double priceWidth = 78;
        const double quantityWidth = 62;
        const double gap = 12;
        var productX = x + 8;
        var totalX = x + width - totalWidth - 8;
        var priceX = totalX - gap - priceWidth;
        var quantityX = priceX - gap - quantityWidth;
        var productWidth = quantityX - gap - productX;
        return (productX, productWidth, quantityX, quantityWidth, priceX, priceWidth, totalX, totalWidth);
    }

    /// <summary>
    /// Returns the text unchanged when it fits. Otherwise it removes one character at a time until
    /// text + "..." fits, measuring on each step, and returns "..." alone when no prefix fits. Null
    /// is treated as empty.
    /// </summary>
    private static string FitText(XGraphics gfx, string? text, XFont font, double maxWidth)
    {
        text ??= string.Empty;
        if (gfx.MeasureString(text, font).Width <= maxWidth) return text;
        var fitted = text;
        while (fitted.Length > 0 && gfx.MeasureString(fitted + "...", font).Width > maxWidth)
            fitted = fitted[..^1];
        return fitted.Length == 0 ? "..." : fitted + "...";
    }

    /// <summary>
    /// Label and value each sit in a 95-point right-aligned box. The value box starts 105 points
    /// after x, so both columns end flush on the right.
    /// </summary>
    private static void DrawTotalLine(
        XGraphics gfx,
        XFont font,
        double x,
        double y,
        string label,
        decimal value,
        string currencySymbol,
        string cultureName)
    {
        gfx.DrawString(label + ":", font, XBrushes.Black, new XRect(x, y, 95, 18), XStringFormats.TopRight);
        gfx.DrawString(FormatMoney(value, currencySymbol, cultureName), font, XBrushes.Black, new XRect(x + 105, y, 95, 18), XStringFormats.TopRight);
    }

    /// <summary>
    /// Uses "RD$" when the symbol is blank, otherwise the trimmed symbol, then a space and the
    /// value in N2 for the profile's culture. Traced: 1234.5 with "RD$" under a culture using comma
    /// grouping gives "RD$ 1,234.50".
    /// </summary>
    private static string FormatMoney(decimal value, string currencySymbol, string cultureName)
    {
        var culture = RegionalProfileService.TryGetCulture(cultureName);
        return (string.IsNullOrWhiteSpace(currencySymbol) ? "RD$" : currencySymbol.Trim()) + " " + value.ToString("N2", culture);
    }

    /// <summary>
    /// Records sale actions under the "Ventas" module, with the sale id as the record key.
    /// </summary>
    private void RegistrarAuditoria(long ventaId, string accion, string descripcion)
    {
        _auditoriaService.Registrar(
            "Ventas",
            accion,
            $"{descripcion} para venta #{ventaId}",
            ventaId.ToString());
    }

    /// <summary>
    /// Records return actions under the "Devoluciones" module, with the return id as the record
    /// key.
    /// </summary>
    private void RegistrarAuditoriaDevolucion(long devolucionId, string accion, string descripcion)
    {
        _auditoriaService.Registrar("Devoluciones", accion, $"{descripcion} #{devolucionId}", devolucionId.ToString());
    }

    /// <summary>
    /// Looks up the compensation for the request and throws when there is none. It then loads the
    /// sale and the original return and builds the document, all before the dialog opens, so
    /// missing data fails before the user is asked to print. The audit entry stores the
    /// compensation id.
    /// </summary>
    public void ImprimirCompensacion88Mm(Guid requestId, Window? owner = null)
    {
        var compensation = new ReturnWorkflowService().Compensation(requestId)
            ?? throw new InvalidOperationException("La devolucion no tiene una compensacion registrada.");
        var receipt = Load(compensation.SaleId);
        var original = LoadDevolucion(compensation.ReturnId);
        var document = CrearDocumentoCompensacion88Mm(receipt, original, compensation);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
            $"Correccion devolucion #{compensation.ReturnId}");
        RegistrarAuditoriaDevolucion(compensation.ReturnId, "Imprimir compensacion", compensation.CompensationId.ToString());
    }

    /// <summary>
    /// Builds the internal correction receipt on the 88 mm layout with Arial, reusing the sale's
    /// logo and company header. The item lines come from the original return, with amounts in the
    /// sale's currency and culture.
    /// </summary>
    private static FlowDocument CrearDocumentoCompensacion88Mm(
        ReceiptData receipt,
        DevolutionReceiptData original,
        ReturnCompensation compensation)
    {
        var document = new FlowDocument
        {
            PageWidth = 332.5984251968504,
            ColumnWidth = 332.5984251968504,
            PagePadding = new Thickness(10),
            FontFamily = new System.Windows.Media.FontFamily("Arial"),
            FontSize = 10
        };
        if (!string.IsNullOrWhiteSpace(receipt.LogoPath) && File.Exists(receipt.LogoPath))
        {
            try
            {
                var logo = new BitmapImage();
                logo.BeginInit();
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.UriSource = new Uri(Path.GetFullPath(receipt.LogoPath));
                logo.DecodePixelWidth = 400;
                logo.EndInit();
                logo.Freeze();
                document.Blocks.Add(new BlockUIContainer(new Image
                {
                    Source = logo,
                    Width = 130,
                    MaxHeight = 72,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                })
                { Margin = new Thickness(0, 0, 0, 8) });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
            {
            }
        }
        AddCentered(document, receipt.Company.ToUpperInvariant(), 16, FontWeights.Bold);
        if (!string.IsNullOrWhiteSpace(receipt.Rnc))
            AddCentered(document, receipt.BusinessTaxIdName + ": " + receipt.Rnc, 9, FontWeights.Normal);
        AddCentered(document, receipt.Address, 9, FontWeights.Normal);
        AddCentered(document, receipt.Phone, 9, FontWeights.Normal);
        AddCentered(document, "CORRECCION DE DEVOLUCION", 12, FontWeights.Bold);
        AddCentered(document, "COMPROBANTE INTERNO NO FISCAL", 9, FontWeights.Bold);
        AddLine(document, $"Factura: #{compensation.SaleId} | Devolucion: #{compensation.ReturnId}");
        // The time is shown in UTC with a 24-hour clock, unlike the other receipts, which use
        // local stored times with AM/PM.
        AddLine(document, $"Fecha: {compensation.CreatedUtc:dd/MM/yyyy HH:mm} UTC");
        AddLine(document, $"Administrador: {compensation.Actor} | Caja: #{compensation.CashId}");
        AddLine(document, "Motivo: " + compensation.Reason);
        // Same rule as AddTicketSeparator, but with 6-unit margins instead of 7.
        document.Blocks.Add(new Paragraph
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, .6),
            Margin = new Thickness(0, 6, 0, 6),
            FontSize = 1,
            LineHeight = 1
        });
        foreach (var item in original.Items)
        {
            AddLine(document, $"{item.Cantidad:0.##} x {item.Producto}");
            AddRight(document, FormatMoney(item.Total, receipt.CurrencySymbol, receipt.CultureName));
        }
        // Restored debt and recovered refund are printed in bold, followed by the evidence text.
        // The compensation id is printed small at the end so the two receipts can be matched.
        AddRight(document, "Deuda restablecida: " + FormatMoney(compensation.DebtRestored, receipt.CurrencySymbol, receipt.CultureName), FontWeights.Bold);
        AddRight(document, "Reembolso recuperado: " + FormatMoney(compensation.CashRecovered, receipt.CurrencySymbol, receipt.CultureName), FontWeights.Bold);
        AddLine(document, "Constancia: " + compensation.PaymentEvidence);
        AddLine(document, "La devolucion original permanece en el historial como compensada.");
        AddCentered(document, compensation.CompensationId.ToString(), 8, FontWeights.Normal);
        AddCentered(document, "Conserve ambos comprobantes", 10, FontWeights.Bold);
        return document;
    }
    /// <summary>
    /// Mutable snapshot of one sale for printing. The string properties default to "" and the
    /// regional labels to Dominican defaults, but Load overwrites the regional fields from the
    /// current profile.
    /// </summary>
    private sealed class ReceiptData
    {
        public long SaleId {get;set;}
        public DateTime Date{get;set;}
        public decimal Subtotal{get;set;}
        public decimal Discount{get;set;}
        public decimal Tax{get;set;}
        public decimal Total{get;set;}
        public string ExchangeSummary{get;set;}="";
        public string ReturnCode{get;set;}="";
        public string ReturnPolicy{get;set;}="";
        public string Email {get;set;}="";
        public string Cashier{get;set;}="";
        public string Seller{get;set;}="";
        public string Customer{get;set;}="";
        public string SaleType{get;set;}="";
        public string PaymentMethod{get;set;}="";
        public string Ncf{get;set;}="";
        public string Status{get;set;}="";
        public string Company{get;set;}="";
        public string Rnc{get;set;}="";
        public string Address{get;set;}="";
        public string Phone{get;set;}="";
        public string LogoPath{get;set;}="";
        public string CurrencySymbol{get;set;}="RD$";
        public string TaxName{get;set;}="ITBIS";
        public string BusinessTaxIdName{get;set;}="RNC";
        public string FiscalReceiptName{get;set;}="NCF";
        public string CultureName{get;set;}="es-DO";
        public List<ReceiptItem>Items{get;}=new();
    }
    /// <summary>
    /// One sale line as printed: product name, quantity, unit price and stored line total.
    /// </summary>
    private sealed record ReceiptItem(string Name,decimal Quantity,decimal Price,decimal Total);
    /// <summary>
    /// Mutable snapshot of one return. The type, ids and labels drive which origin document and
    /// counterparty the layouts print.
    /// </summary>
    private sealed class DevolutionReceiptData
    {
        public long DevolucionId{get;set;}
        public long VentaId{get;set;}
        public long CompraId{get;set;}
        public DateTime Fecha{get;set;}
        public decimal Total{get;set;}
        public string RemainingSummary{get;set;}="";
    /// <summary>
    /// ReturnCode and RemainingSummary are filled only for sale returns; ResolutionSummary is
    /// filled only when a resolution, compensation or exchange row exists.
    /// </summary>
    public string ReturnCode{get;set;}="";
    public string ResolutionSummary{get;set;}="";
        public string TipoDevolucion{get;set;}="Venta";
        public string Motivo{get;set;}="";
        public string Estado{get;set;}="";
        public string Usuario{get;set;}="";
        public string Contraparte{get;set;}="";
        public string Company{get;set;}="";
        public string Rnc{get;set;}="";
        public string Address{get;set;}="";
        public string Phone{get;set;}="";
        public string CurrencySymbol{get;set;}="RD$";
        public string BusinessTaxIdName{get;set;}="RNC";
        public string CultureName{get;set;}="es-DO";
        public List<DevolutionReceiptItem> Items{get;}=new();
        /// <summary>
        /// A return counts as a purchase return only when TipoDevolucion equals "Compra" ignoring
        /// case. Every other value, including the 'Venta' default, is treated as a sale return,
        /// which picks VentaId, "Venta" and "Cliente" below.
        /// </summary>
        public bool EsCompra=>TipoDevolucion.Equals("Compra",StringComparison.OrdinalIgnoreCase);
        public long DocumentoOrigenId=>EsCompra?CompraId:VentaId;
        public string DocumentoOrigenEtiqueta=>EsCompra?"Compra":"Venta";
        public string ContraparteEtiqueta=>EsCompra?"Proveedor":"Cliente";
    }
    /// <summary>
    /// One returned line: product name, quantity, unit price and returned total, in query column
    /// order.
    /// </summary>
    private sealed record DevolutionReceiptItem(string Producto,decimal Cantidad,decimal Precio,decimal Total);
}
