/*
 * Dialog that records an authorization for returns against an older sale. It reads a day count, a
 * partial flag, conditions and a reason, and passes them with the sale id to
 * ReturnWorkflowService.AuthorizeLegacySale. On success it exposes the result as ReviewedSale and
 * closes with DialogResult true.
 */
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class LegacyReturnReviewWindow : Window
{
    private readonly long _saleId;
    private readonly ReturnWorkflowService _service;

    /// <summary>
    /// Stays null unless authorization succeeded, so callers should read it only when the dialog
    /// returned true.
    /// </summary>
    public ReturnSaleView? ReviewedSale { get; private set; }

    public LegacyReturnReviewWindow(ReturnSaleView sale, ReturnWorkflowService? service = null)
    {
        InitializeComponent();
        _saleId = sale.SaleId;
        _service = service ?? new ReturnWorkflowService();
        Invoice.Text = $"Factura #{sale.SaleId} · Compra: {sale.Date:dd/MM/yyyy}";
        DialogViewportService.FitToWorkArea(this);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Authorize_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the call so repeated clicks cannot submit twice; the finally block
        // re-enables it on every path.
        Authorize.IsEnabled = false;
        try
        {
            // Surrounding spaces are trimmed before parsing; non-numeric text raises
            // ArgumentException, which the first catch shows as a warning.
            if (!int.TryParse(Days.Text.Trim(), out var days))
                throw new ArgumentException("Indique el plazo en dias desde la compra.");
            ReviewedSale = _service.AuthorizeLegacySale(_saleId, days, Partial.IsChecked == true, Conditions.Text, Reason.Text);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        { SelnoliaMessageBox.Show("Revision de factura anterior", ex.Message, SelnoliaMessageType.Warning, this); }
        catch (Exception ex) { SafeActionService.Ejecutar(() => throw new InvalidOperationException("Fallo al autorizar la factura anterior.", ex), "Devoluciones", "No fue posible registrar la revision.", "Consulte el historial antes de reintentar.", this); }
        finally { Authorize.IsEnabled = true; }
    }
}
