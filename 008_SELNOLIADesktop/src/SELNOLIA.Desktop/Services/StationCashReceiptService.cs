/*
 * Turns a CashRegisterSnapshot into a printable cash-closing document. Create requires the
 * snapshot's authorized report and validates it against the snapshot. It maps the snapshot and
 * report into the desktop history, company, regional and movement models and decodes the optional
 * logo. It then passes everything to CajaCierreReportService.CrearDocumento88Mm. Print builds the
 * same document and sends it to the printer only when the user confirms the print dialog.
 */
using SELNOLIA.Desktop.Models;
using SELNOLIA.Core.Accounting;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SELNOLIA.Desktop.Services;

public static class StationCashReceiptService
{
    public static void Print(CashRegisterSnapshot snapshot)
    {
        FlowDocument document = Create(snapshot);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
        {
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"Cierre de caja #{snapshot.CashId}");
        }
    }

    public static FlowDocument Create(CashRegisterSnapshot snapshot)
    {
        // A snapshot without a report throws InvalidDataException before any mapping takes place.
        CashClosingSummary report = snapshot.Report
            ?? throw new InvalidDataException("Falta el comprobante autorizado.");
        report.Validate(snapshot);
        var record = new CajaHistorialModel
        {
            CajaId = snapshot.CashId,
            UsuarioId = snapshot.UserId,
            SucursalId = snapshot.BranchId,
            Usuario = report.Cashier,
            Sucursal = report.Branch,
            Estado = snapshot.State,
            FechaApertura = snapshot.OpenedAt,
            FechaCierre = snapshot.ClosedAt,
            MontoInicial = snapshot.OpeningFloat,
            MontoFinal = snapshot.CountedCash!.Value,
            Entradas = report.Entries,
            Salidas = report.Exits
        };
        var company = new CompanyModel
        {
            EmpresaId = report.CompanyId,
            Nombre = report.CompanyName,
            RNC = report.TaxId,
            Direccion = report.Address,
            Telefono = report.Phone,
            Correo = report.Email,
            LogoPath = ""
        };
        var regional = new RegionalProfileModel
        {
            CurrencySymbol = report.CurrencySymbol,
            BusinessTaxIdName = report.TaxIdName,
            CultureName = report.Culture
        };
        // Only two synthetic movements are built, carrying the report's entry and exit totals
        // rather than individual movements.
        var movements = new[]
        {
            new CajaMovimientoModel { CajaId = snapshot.CashId, Tipo = "Entrada", Monto = report.Entries },
            new CajaMovimientoModel { CajaId = snapshot.CashId, Tipo = "Salida", Monto = report.Exits }
        };
        BitmapImage? logo=null;
        if(report.Logo!=null)
        {
            // With OnLoad caching the image is fully read during EndInit, so the stream can be
            // disposed when this block ends. Freeze makes the bitmap read-only and usable from
            // other threads, and decoding is scaled to 400 pixels wide.
            using var stream=new MemoryStream(report.Logo,false);
            logo=new();
            logo.BeginInit();
            logo.CacheOption=BitmapCacheOption.OnLoad;
            logo.DecodePixelWidth=400;
            logo.StreamSource=stream;
            logo.EndInit();
            logo.Freeze();
        }
        return CajaCierreReportService.CrearDocumento88Mm(
            record,movements,company,regional,report.Sales.Select(row=>new CashSalesBreakdown(row.SaleType,row.PaymentMethod,row.Sales,row.Total)).ToArray(),logo);
    }
}
