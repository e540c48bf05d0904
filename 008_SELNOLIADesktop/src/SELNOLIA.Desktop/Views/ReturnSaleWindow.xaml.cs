/*
 * Shows one sale for return, lets the user mark lines and quantities, and files a return request.
 * The constructor fills the header, policy text and line grid from a ReturnSaleView. The _sale
 * field is the state that scanning, the running total and submission all read, and a successful
 * legacy review replaces it. Submission is possible only when the sale's terms are configured and
 * its status is not "Anulada". Submit commits grid edits, validates quantities, sends the selected
 * lines to ReturnWorkflowService.Request and closes with DialogResult true on success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

/// <summary>Devoluciones comerciales con política del comprobante y respaldo de caja.</summary>
public partial class ReturnSaleWindow : Window
{
    /// <summary>
    /// Replaced by the reviewed sale in LegacyReview_Click; every other handler reads lines, terms
    /// and status through this field.
    /// </summary>
    private ReturnSaleView _sale;

    public ReturnSaleWindow(ReturnSaleView sale)
    {
        InitializeComponent();
        _sale = sale;
        DialogViewportService.FitToWorkArea(this);
        Header.Text = $"Factura #{sale.SaleId} · {sale.Date:dd/MM/yyyy HH:mm}\n{sale.Customer} · Cajero: {sale.Cashier}";
        if (!string.IsNullOrWhiteSpace(sale.Code)) Header.Text += $"\n{sale.Code}";
        TotalValue.Text = sale.Total.ToString("N2");
        Adjustments.Text = $"Descuento: {sale.Discount:N2}\nImpuestos: {sale.Tax:N2}";
        Policy.Text = PolicyDescription(sale);
        Mascot.Mood = sale.Terms.Configured ? MiniSelnoliaMood.Gestion : MiniSelnoliaMood.NetworkConnectionError;
        // Without configured terms the deadline column is hidden and submit stays disabled, so the
        // only way forward is the legacy review button below.
        if (!sale.Terms.Configured) DeadlineColumn.Visibility = Visibility.Collapsed;
        LegacyReview.Visibility = !sale.Terms.Configured && !sale.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
        Lines.ItemsSource = sale.Lines;
        // Computes the summary once after the grid is bound; SelectionChanged keeps it current
        // afterwards.
        UpdateSelectionTotal();
        Submit.IsEnabled = sale.Terms.Configured && !sale.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase);
        ProductScanInput.Attach(Scan, SelectProduct, true);
        Loaded += (_, _) => Scan.Focus();
    }

    private void LegacyReview_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LegacyReturnReviewWindow(_sale) { Owner = this };
        // Nothing changes unless the dialog returns true and also supplies a reviewed sale.
        if (dialog.ShowDialog() != true || dialog.ReviewedSale is not { } sale) return;
        _sale = sale;
        Header.Text = $"Factura #{sale.SaleId} · {sale.Date:dd/MM/yyyy HH:mm}\n{sale.Customer} · Cajero: {sale.Cashier}\n{sale.Code}";
        Policy.Text = PolicyDescription(sale);
        Lines.ItemsSource = sale.Lines;
        // Submit is enabled directly here; the finally block in Submit_Click later recomputes it
        // from the reviewed sale's terms and status.
        DeadlineColumn.Visibility = Visibility.Visible;
        LegacyReview.Visibility = Visibility.Collapsed;
        Submit.IsEnabled = true;
        Scan.Focus();
    }

    private static string PolicyDescription(ReturnSaleView sale)
    {
        // A missing policy takes precedence over a review; a review wraps the terms text with the
        // actor, UTC time and reason.
        if (!sale.Terms.Configured) return "Sin política histórica: requiere revisión administrativa.";
        if (sale.LegacyReview is not { } review) return sale.Terms.Text;
        return $"Revisión administrativa de factura anterior · Usuario #{review.ActorId} · {review.CreatedUtc:dd/MM/yyyy HH:mm} UTC\n{sale.Terms.Text}\nMotivo: {review.Reason}";
    }

    private void SelectProduct()
    {
        string query = Scan.Text.Trim();
        // Matches an exact barcode or any product name containing the query, case-insensitively;
        // an empty query matches every line, so with two or more lines it shows the
        // multiple-matches message.
        var matches = _sale.Lines.Where(x => x.Barcode.Equals(query, StringComparison.OrdinalIgnoreCase)
            || x.Product.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1) { Lines.SelectedItem = matches[0]; Lines.ScrollIntoView(matches[0]); }
        else SelnoliaMessageBox.Show("Seleccionar articulo", matches.Count == 0 ? "El articulo no pertenece a esta factura." : "Hay varias coincidencias. Seleccione la linea en la tabla.", SelnoliaMessageType.Info, this);
        // Selects the text so the next scan overwrites the previous query.
        Scan.SelectAll(); Scan.Focus();
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Pending cell and row edits are committed first so Quantity holds what is typed; a failed
        // commit stops here.
        if (!Lines.CommitEdit(DataGridEditingUnit.Cell, true) || !Lines.CommitEdit(DataGridEditingUnit.Row, true))
        {
            SelnoliaMessageBox.Show("Cantidad invalida", "Corrija la cantidad antes de enviar la solicitud.", SelnoliaMessageType.Warning, this);
            return;
        }
        // A negative quantity on any line blocks the request, even on unchecked lines.
        if (_sale.Lines.Any(l => l.Quantity < 0))
        {
            SelnoliaMessageBox.Show("Cantidad invalida", "No se admiten cantidades negativas.", SelnoliaMessageType.Warning, this);
            return;
        }
        if (!_sale.Lines.Any(l => l.SelectedForReturn && l.Quantity > 0))
        {
            SelnoliaMessageBox.Show("Seleccione articulos", "Marque los articulos que desea devolver en la columna Devolver.", SelnoliaMessageType.Warning, this);
            return;
        }
        // Disabled during the request to prevent a second submit; the finally block restores it.
        Submit.IsEnabled = false;
        try
        {
            // Sends only checked lines with a positive quantity, each as detail id, quantity and
            // destination.
            Guid id = new ReturnWorkflowService().Request(_sale.SaleId, Reason.Text,
                _sale.Lines.Where(x => x.SelectedForReturn && x.Quantity > 0)
                    .Select(x => new ReturnSelection(x.DetailId, x.Quantity, x.Destination)).ToArray());
            // Shows the first eight characters of the request id.
            SelnoliaMessageBox.Show("Solicitud registrada", $"Solicitud {id.ToString()[..8]}. Pendiente de confirmar en Caja; todavia no se ha reembolsado ni cambiado inventario.", SelnoliaMessageType.Success, this);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            SelnoliaMessageBox.Show("Revision de devolucion", ex.Message, SelnoliaMessageType.Warning, this);
        }
        catch (Exception ex)
        {
            // Any other error is wrapped with the original as inner exception and thrown inside
            // the delegate passed to SafeActionService.Ejecutar, together with the title, messages
            // and owner window.
            SafeActionService.Ejecutar(() => throw new InvalidOperationException("Fallo al preparar la devolucion.", ex),
                "Devoluciones", "No fue posible completar la solicitud.", "Consulte el historial antes de reintentar.", this);
        }
        finally { Submit.IsEnabled = _sale.Terms.Configured && !_sale.Status.Equals("Anulada", StringComparison.OrdinalIgnoreCase); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void SelectionChanged(object sender, RoutedEventArgs e) => UpdateSelectionTotal();

    private void UpdateSelectionTotal()
    {
        // Returns early while _sale or the SelectedTotal element is still null.
        if (_sale == null || SelectedTotal == null) return;
        var selected = _sale.Lines.Where(l => l.SelectedForReturn && l.Quantity > 0).ToList();
        // Each line passes its original total, quantity already consumed (returned plus reserved),
        // the entered quantity capped at Remaining, and quantity bought; entering 5 with Remaining
        // 3 allocates for 3.
        decimal total = selected.Sum(l => SELNOLIA.Desktop.Services.ReturnWorkflowService.Allocate(
            l.OriginalTotal, l.Returned + l.Reserved, Math.Min(l.Quantity, l.Remaining), l.Bought));
        // The quantity sum uses the entered, uncapped quantities.
        SelectedTotal.Text = $"Articulos: {selected.Count} · Cantidad: {selected.Sum(l => l.Quantity):0.##} · Total a devolver: {total:N2}";
    }

}
