/*
 * Renders a list of report summary rows into an A4 PDF and saves it to a file path. The main
 * company and the current regional profile are loaded once and reused on every page. Each page
 * gets the company header, a centered title and a column header bar, then one text line per row.
 * When the next row would land too close to the bottom, the current page's graphics are disposed,
 * a new page is added and the same header sequence is drawn again.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class PdfExportService
    {
        public PdfExportService() { }
        private readonly CompanyService _companyService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        static PdfExportService()
        {
            // Set once in the static constructor, before any instance draws text, so PDFsharp can
            // resolve the Arial fonts from the installed Windows fonts.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        public void ExportarResumenReportes(
            List<ReporteResumenModel> datos,
            string rutaArchivo)
        {
            var empresa = _companyService.ObtenerEmpresaPrincipal();
            var perfil = _regionalProfileService.ObtenerPerfilActual();
            PdfDocument document = new();

            document.Info.Title = "Reporte SELNOLIA Enterprise";

            PdfPage page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;

            XGraphics gfx = XGraphics.FromPdfPage(page);

            XFont titleFont =
                new XFont("Arial", 15, XFontStyleEx.Bold);

            XFont subtitleFont =
                new XFont("Arial", 9, XFontStyleEx.Regular);

            XFont reportTitleFont =
                new XFont("Arial", 17, XFontStyleEx.Bold);

            XFont headerFont =
                new XFont("Arial", 10, XFontStyleEx.Bold);

            XFont textFont =
                new XFont("Arial", 9, XFontStyleEx.Regular);

            double margin = 40;
            // The returned y is where the title goes. With the header's fixed vertical steps this
            // is always 125 points from the top.
            double yPosition = DrawCompanyHeader(
                gfx,
                page,
                empresa,
                perfil,
                titleFont,
                subtitleFont,
                margin);

            gfx.DrawString(
                "Reporte General",
                reportTitleFont,
                XBrushes.Black,
                new XRect(
                    margin,
                    yPosition,
                    page.Width.Point - (margin * 2),
                    30),
                XStringFormats.TopCenter);

            // The title box is 30 points tall, and the extra 15 leave a gap above the header bar.
            // The bar's text baseline lands at 170, and the first data row follows 24 points
            // lower, at 194.
            yPosition += 45;

            DrawHeaders(gfx, headerFont, yPosition, margin);

            yPosition += 24;

            foreach (ReporteResumenModel item in datos)
            {
                // A4 is 842 points high, so a row whose baseline would pass 782 starts a new page.
                // The old XGraphics is disposed before the new page gets its own.
                if (yPosition > page.Height.Point - 60)
                {
                    gfx.Dispose();
                    page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    yPosition = DrawCompanyHeader(
                        gfx,
                        page,
                        empresa,
                        perfil,
                        titleFont,
                        subtitleFont,
                        margin);

                    gfx.DrawString(
                        "Reporte General",
                        reportTitleFont,
                        XBrushes.Black,
                        new XRect(
                            margin,
                            yPosition,
                            page.Width.Point - (margin * 2),
                            30),
                        XStringFormats.TopCenter);
                    yPosition += 45;
                    DrawHeaders(gfx, headerFont, yPosition, margin);
                    yPosition += 24;
                }

                gfx.DrawString(
                    item.Modulo,
                    textFont,
                    XBrushes.Black,
                    margin,
                    yPosition);

                gfx.DrawString(
                    item.Cantidad.ToString(),
                    textFont,
                    XBrushes.Black,
                    margin + 150,
                    yPosition);

                // These column offsets from the margin (0, 150, 240, 360, 460) must match the ones
                // in DrawHeaders, or the values drift away from their labels. The total is
                // formatted as money according to the regional profile.
                gfx.DrawString(
                    RegionalProfileService.FormatearMoneda(item.Total, perfil),
                    textFont,
                    XBrushes.Black,
                    margin + 240,
                    yPosition);

                gfx.DrawString(
                    item.FechaDesde.ToString("dd/MM/yyyy"),
                    textFont,
                    XBrushes.Black,
                    margin + 360,
                    yPosition);

                gfx.DrawString(
                    item.FechaHasta.ToString("dd/MM/yyyy"),
                    textFont,
                    XBrushes.Black,
                    margin + 460,
                    yPosition);

                yPosition += 22;
            }

            // Disposing the last page's graphics completes its drawing before Save writes the
            // file.
            gfx.Dispose();

            document.Save(rutaArchivo);
        }

        /// <summary>
        /// Draws the company block from a fixed top of 35 points and returns where content can
        /// start. The steps are 35 + 19 + 13 + 13 + 13 + 18 = 111 for the divider line, plus 14,
        /// which gives 125. The y steps run even when a line is skipped, so the result never
        /// depends on which company fields are present.
        /// </summary>
        private static double DrawCompanyHeader(
            XGraphics gfx,
            PdfPage page,
            Models.CompanyModel? empresa,
            Models.RegionalProfileModel perfil,
            XFont companyFont,
            XFont subtitleFont,
            double margin)
        {
            double y = 35;
            double textX = margin;

            // A logo that exists on disk is drawn 62 by 46 points at the margin and pushes all
            // header text 74 points to the right. Without a logo, or if loading it fails, text
            // starts at the margin.
            if (!string.IsNullOrWhiteSpace(empresa?.LogoPath) && System.IO.File.Exists(empresa.LogoPath))
            {
                try
                {
                    using var image = XImage.FromFile(empresa.LogoPath);
                    gfx.DrawImage(image, margin, y, 62, 46);
                    textX = margin + 74;
                }
                catch
                {
                    // El logo no debe bloquear la exportación.
                }
            }

            // The company name falls back to "SELNOLIA Enterprise" when no company was found.
            gfx.DrawString(
                empresa?.Nombre ?? "SELNOLIA Enterprise",
                companyFont,
                XBrushes.Black,
                new XRect(textX, y, page.Width.Point - textX - margin, 20),
                XStringFormats.TopLeft);
            y += 19;

            if (!string.IsNullOrWhiteSpace(empresa?.RNC))
            {
                // The tax id label comes from the regional profile, so its wording follows the
                // region.
                gfx.DrawString(
                    $"{perfil.BusinessTaxIdName}: {empresa.RNC}",
                    subtitleFont,
                    XBrushes.Black,
                    textX,
                    y);
            }

            y += 13;
            if (!string.IsNullOrWhiteSpace(empresa?.Direccion))
            {
                gfx.DrawString(
                    empresa.Direccion,
                    subtitleFont,
                    XBrushes.Black,
                    textX,
                    y);
            }

            y += 13;
            // Trim affects only the ends, so with no company the labels still print as "Tel:
            // Correo:".
            string contactInfo = $"Tel: {empresa?.Telefono ?? string.Empty}   Correo: {empresa?.Correo ?? string.Empty}"
                .Trim();
            gfx.DrawString(contactInfo, subtitleFont, XBrushes.Black, textX, y);

            y += 13;
            // The timestamp uses the local clock in 12-hour form with an AM/PM marker.
            gfx.DrawString($"Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}", subtitleFont, XBrushes.Black, textX, y);

            y += 18;
            gfx.DrawLine(XPens.LightGray, margin, y, page.Width.Point - margin, y);
            return y + 14;
        }

        private static void DrawHeaders(
            XGraphics gfx,
            XFont font,
            double y,
            double margin)
        {
            // The same box, 520 wide and reaching from 14 above the baseline to 8 below it, is
            // filled first and then outlined. Drawing the fill after the outline would cover the
            // border.
            gfx.DrawRectangle(
                XBrushes.LightGray,
                margin,
                y - 14,
                520,
                22);

            gfx.DrawRectangle(
                XPens.Gray,
                margin,
                y - 14,
                520,
                22);

            gfx.DrawString("Módulo", font, XBrushes.Black, margin, y);

            gfx.DrawString("Cantidad", font, XBrushes.Black, margin + 150, y);

            gfx.DrawString("Total", font, XBrushes.Black, margin + 240, y);

            gfx.DrawString("Desde", font, XBrushes.Black, margin + 360, y);

            gfx.DrawString("Hasta", font, XBrushes.Black, margin + 460, y);
        }
    }
}
