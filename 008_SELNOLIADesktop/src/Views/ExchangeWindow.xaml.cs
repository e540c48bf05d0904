/*
 * Builds the cart of products a customer takes in an exchange for one request and cash register.
 * It gets a priced quote from VentaService.PreviewExchange and hands that quote to the injected
 * _confirm callback to record it. Any change to the cart, sale type or row edits clears the quote
 * and disables Confirm, so a confirmation always follows a fresh review. Run shows argument,
 * operation and access errors as warnings and sends other errors through SafeActionService.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class ExchangeWindow : Window
{
    private readonly Guid _requestId;
    private readonly long _cashId;
    private readonly VentaService _service;
    /// <summary>
    /// Does the actual recording. It receives the reviewed quote and the evidence text, so this
    /// window saves nothing itself.
    /// </summary>
    private readonly Func<ExchangeQuote, string, ExchangeResult> _confirm;
    private readonly ObservableCollection<VentaItemModel> _items = new();
    /// <summary>
    /// Quote from the last successful review. Invalidate sets it back to null.
    /// </summary>
    private ExchangeQuote? _quote;
    /// <summary>
    /// The selected sale type comes from the Tag of the chosen ComboBoxItem and is sent to
    /// PreviewExchange.
    /// </summary>
    private string Type => ((ComboBoxItem)SaleType.SelectedItem).Tag.ToString()!;

    public ExchangeWindow(Guid requestId, long cashId, Func<ExchangeQuote, string, ExchangeResult> confirm, VentaService? service = null)
    {
        InitializeComponent();
        _requestId = requestId;
        _cashId = cashId;
        _confirm = confirm;
        _service = service ?? new VentaService();
        DialogViewportService.FitToWorkArea(this);
        Cart.ItemsSource = _items;
        // Shows only the first 8 characters of the request id's default string form.
        Origin.Text = $"Caja #{cashId} · Solicitud {requestId.ToString()[..8]}";
        // Adding or removing items clears the quote. Raising the quantity of an existing item does
        // not fire this event, so AddSelected calls Invalidate itself.
        _items.CollectionChanged += (_, _) => Invalidate();
        ProductScanInput.Attach(Scan, SearchProducts, true);
        Loaded += (_, _) => Scan.Focus();
    }
    private void Invalidate()
    {
        _quote = null;
        // Confirm may still be null if this runs before the window's named elements are assigned.
        // The quote is cleared either way.
        if (Confirm == null) return;
        Confirm.IsEnabled = false;
        Summary.Text = "Importes pendientes de revisión. No se ha registrado el cambio.";
    }
    /// <summary>
    /// Argument, operation and access errors are user mistakes and show their own message as a
    /// warning. Any other error is wrapped and reported through SafeActionService.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        { SelnoliaMessageBox.Show("Revisión de cambio", ex.Message, SelnoliaMessageType.Warning, this); }
        catch (Exception ex) { SafeActionService.Ejecutar(() => throw new InvalidOperationException("Fallo al procesar el cambio.", ex), "Caja", "No fue posible completar el cambio.", "Consulta el historial antes de reintentar.", this); }
    }
    private void SearchProducts()
    {
        Run(() =>
        {
            var results = _service.BuscarProductosCambio(Scan.Text);
            Matches.ItemsSource = results;
            // The first match is preselected. A single exact match is added at once, so a scanned
            // code needs no extra click. Errors from AddSelected reach Run because they are thrown
            // inside its action.
            Matches.SelectedIndex = results.Count > 0 ? 0 : -1;
            if (results.Count == 1 && results[0].Exact) AddSelected();
            else if (results.Count == 0)
                SelnoliaMessageBox.Show(
                    "Buscar artículo",
                    "No se encontraron productos activos.",
                    SelnoliaMessageType.Info,
                    this);

            // Selects the text so the next scan replaces it.
            Scan.SelectAll();
            Scan.Focus();
        });
    }
    private void AddSelected()
    {
        if (Matches.SelectedItem is not ExchangeProduct product)
            throw new InvalidOperationException("Busca y selecciona el producto que se lleva el cliente.");

        // Parsed with the current culture. For example, 1.5 passes, while 0, negatives and 1.234
        // fail, since Round(1.234, 2) gives 1.23.
        if (!decimal.TryParse(Quantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var qty) ||
            qty <= 0 ||
            decimal.Round(qty, 2) != qty)
        {
            throw new ArgumentException("Cantidad positiva, con hasta dos decimales.");
        }

        // Only one cart line is kept per product, which the Single lookup in Review_Click relies
        // on.
        var existing = _items.FirstOrDefault(i => i.ProductoId == product.ProductId);
        if (existing != null)
        {
            existing.Cantidad += qty;
            Cart.Items.Refresh();
            Invalidate();
            return;
        }

        _items.Add(new VentaItemModel
        {
            ProductoId = product.ProductId,
            Producto = product.Product,
            Cantidad = qty
        });
    }
    private void Search_Click(object s, RoutedEventArgs e) => SearchProducts();
    private void Add_Click(object s, RoutedEventArgs e) => Run(AddSelected);
    /// <summary>
    /// Removing an item fires CollectionChanged, which clears the quote.
    /// </summary>
    private void Remove_Click(object s, RoutedEventArgs e) { if (Cart.SelectedItem is VentaItemModel i) _items.Remove(i); }
    private void SaleType_Changed(object s, SelectionChangedEventArgs e) => Invalidate();
    private void Cart_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e) => Invalidate();
    private void CommitEdits()
    {
        // The cell is committed first, then the row. The row commit is tried only if the cell
        // commit succeeds, and either failure stops the action.
        if (!Cart.CommitEdit(DataGridEditingUnit.Cell, true) || !Cart.CommitEdit(DataGridEditingUnit.Row, true))
            throw new InvalidOperationException("Corrige las cantidades antes de continuar.");
    }
    private void Review_Click(object s, RoutedEventArgs e) => Run(() =>
    {
        // Pending edits are committed so their quantities go into the preview. The quote is
        // cleared first so that a failed preview leaves Confirm disabled.
        CommitEdits();
        Invalidate();
        var quote = _service.PreviewExchange(_requestId, _cashId,
            _items.Select(i => new ExchangeSelection(i.ProductoId, i.Cantidad)).ToArray(), Type);
        foreach (var line in quote.Lines)
        {
            // Single throws InvalidOperationException if a line matches no cart item or several.
            // Run then shows it as a warning, and no quote is stored.
            var item = _items.Single(i => i.ProductoId == line.ProductId);
            item.Producto = line.Product; item.Precio = line.Price; item.Impuesto = line.Tax;
        }
        // The quote is stored only after every line has updated the cart.
        Cart.Items.Refresh(); _quote = quote;
        Origin.Text = $"Factura original #{quote.OriginalSaleId} · Caja #{_cashId} · Solicitud {_requestId.ToString()[..8]}";
        Summary.Text = $"Devolución: {quote.ReturnTotal:N2} · Deuda original a reducir: {quote.DebtReduction:N2}\n" +
                       $"Saldo ya pagado disponible: {quote.AvailableCredit:N2} · Nueva venta: {quote.NewTotal:N2} ({quote.NewSaleType})\n" +
                       $"Saldo aplicado: {quote.AppliedCredit:N2} · COBRAR EN EFECTIVO: {quote.Collect:N2} · " +
                       $"REEMBOLSAR EN EFECTIVO: {quote.Refund:N2}" +
                       (quote.NewSaleType == "Credito" ? $"\nNueva deuda: {quote.NewTotal:N2}" : "");
        Confirm.IsEnabled = true;
    });
    private void Confirm_Click(object s, RoutedEventArgs e) => Run(() =>
    {
        CommitEdits();
        var quote = _quote ?? throw new InvalidOperationException("Revisa los importes antes de confirmar.");
        // Checks the cart against the quote line by line on product and quantity. This catches
        // changes that did not trigger Invalidate.
        if (_items.Count != quote.Lines.Count || _items.Any(i => !quote.Lines.Any(l => l.ProductId == i.ProductoId && l.Quantity == i.Cantidad)))
            throw new InvalidOperationException("Las cantidades cambiaron. Revisa nuevamente los importes.");
        if (string.IsNullOrWhiteSpace(Evidence.Text))
            throw new InvalidOperationException("Indica la constancia del cambio y su diferencia.");
        // Answering No returns with the quote kept and Confirm still enabled.
        if (!SelnoliaConfirmBox.Confirm("Confirmar cambio",
            $"Factura #{quote.OriginalSaleId}. Nueva venta {quote.NewTotal:N2}. Cobrar {quote.Collect:N2}; reembolsar {quote.Refund:N2}. " +
            "Confirma solo después de revisar mercancía y dinero. Ambos documentos se guardarán juntos.", SelnoliaMessageType.Warning, this, "Si", "No", true)) return;
        // Disabled while the callback runs, so a second click cannot record the exchange twice.
        Confirm.IsEnabled = false;
        try
        {
            var result = _confirm(quote, Evidence.Text);
            SelnoliaMessageBox.Show("Cambio registrado",
                $"Devolución #{result.ReturnId}\nNueva factura #{result.NewSaleId}\n" +
                $"Cobrado: {result.Collect:N2} · Reembolsado: {result.Refund:N2}",
                SelnoliaMessageType.Success, this);
            // Printing runs through its own SafeActionService call, so a print failure is reported
            // apart from the exchange, which is already recorded.
            if (SelnoliaConfirmBox.Confirm("Comprobantes", "¿Imprimir la nueva factura de 88 mm con el detalle del cambio?",
                SelnoliaMessageType.Info, this, "Si", "No", true))
                SafeActionService.Ejecutar(() =>
                    new ReceiptPrintService().ImprimirVenta88Mm(result.NewSaleId, this),
                    "Imprimir cambio", "El cambio ya fue registrado, pero no se pudo imprimir.",
                    "Reimprime la factura desde Ventas. No vuelvas a cobrar.", this);
            DialogResult = true;
        }
        finally { Invalidate(); }
    });
    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
