using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

// Inspección física de una mercancía retenida y registro de su destino (ReturnWorkflowService.ResolveQuarantine).
public partial class QuarantineReviewWindow : Window
{
    private readonly QuarantineItem _item;
    private readonly ReturnWorkflowService _service;
    private readonly QuarantineText _words;
    // Se conserva tras un fallo incierto: el reintento se reconoce como "Duplicate" en vez de registrar dos veces.
    private Guid _operationId = Guid.NewGuid();

    public QuarantineReviewWindow(QuarantineItem item, ReturnWorkflowService service, QuarantineText words)
    {
        _item = item;
        _service = service;
        _words = words;
        InitializeComponent();
        DataContext = words;
        Title = words.T("Inspect") + " · " + words.T("Title");
        Header.Text = $"{item.Product} · {words.T("Invoice")} #{item.SaleId} · {words.T("Return")} #{item.ReturnId}";
        Detail.Text = $"{words.T("Received")}: {item.Received:N2} · {words.T("Available")}: {item.Available:N2} · {words.T("Date")}: {item.ReceivedUtc:yyyy-MM-dd HH:mm}\n{item.Reason}";
        Destination.ItemsSource = Options("Hold", "Release", "Supplier", "WriteOff");
        Physical.ItemsSource = Options("Intact", "Damaged", "Doubtful");
        Seal.ItemsSource = Options("Closed", "Open", "NA");
        Complete.ItemsSource = Options("Yes", "No", "NA");
        Quantity.Text = item.Available.ToString("0.##", CultureInfo.CurrentCulture);
        Trace.IsEnabled = Lot.IsEnabled = item.Tracked;
        Loaded += (_, _) => Run(Load);
    }

    private List<KeyValuePair<string, string>> Options(params string[] keys)
        => keys.Select(key => new KeyValuePair<string, string>(key, _words.T(key))).ToList();

    private void Load()
    {
        History.ItemsSource = _service.QuarantineHistory(_item.RequestId, _item.DetailId);
        Lot.ItemsSource = _item.Tracked ? _service.QuarantineLots(_item.RequestId, _item.DetailId) : null;
        Supplier.ItemsSource = _service.QuarantineSuppliers();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!decimal.TryParse(Quantity.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity))
            throw new QuarantineRuleException("QuantityError");
        if (Destination.SelectedValue is not string action || Physical.SelectedValue is not string physical ||
            Seal.SelectedValue is not string seal || Complete.SelectedValue is not string complete)
            throw new QuarantineRuleException("InspectionError");
        if (!SelnoliaConfirmBox.Confirm(_words.T("Title"), _words.F("Confirm", _words.T(action), quantity),
                SelnoliaMessageType.Warning, this, _words.T("Save"), _words.T("No")))
            return;

        _service.ResolveQuarantine(new QuarantineDecision(_operationId, _item.RequestId, _item.DetailId, quantity, action,
            new QuarantineInspection(physical, seal, complete, Trace.IsChecked == true, Resalable.IsChecked == true, Reason.Text),
            (Lot.SelectedItem as QuarantineOption)?.Id, (Supplier.SelectedItem as QuarantineOption)?.Id, Evidence.Text));
        _operationId = Guid.NewGuid();
        SelnoliaMessageBox.Show(_words.T("Title"), _words.T("Saved"), SelnoliaMessageType.Success, this);
        Load();
    });

    private void Run(Action action)
    {
        Save.IsEnabled = false;
        try { action(); }
        catch (QuarantineRuleException exception)
        { SelnoliaMessageBox.Show(_words.T("Title"), _words.T(exception.Key), SelnoliaMessageType.Warning, this); }
        catch (Exception exception) { SafeActionService.Ejecutar(() => throw new InvalidOperationException(_words.T("Unexpected"), exception), _words.T("Title"), _words.T("Unexpected"), _words.T("History"), this); }
        finally { Save.IsEnabled = true; }
    }
}
