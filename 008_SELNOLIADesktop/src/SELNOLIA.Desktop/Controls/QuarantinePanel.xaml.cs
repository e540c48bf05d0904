/*
 * A data grid of quarantine items with refresh and inspect actions. Its texts come from
 * QuarantineText, which is also the DataContext. The first load fills the grid from
 * ReturnWorkflowService. Every action goes through Run: a QuarantineRuleException becomes a
 * warning box with a translated message, and any other exception is handed to SafeActionService.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Controls;

public partial class QuarantinePanel : UserControl
{
    private readonly ReturnWorkflowService _service;
    private readonly QuarantineText _words;
    private bool _loaded;

    public QuarantinePanel() : this(new ReturnWorkflowService(), new QuarantineText()) { }
    public QuarantinePanel(ReturnWorkflowService service, QuarantineText words)
    {
        _service = service;
        _words = words;
        InitializeComponent();
        DataContext = words;
        // Assumes the grid has at least seven columns and that each is a DataGridTextColumn;
        // otherwise the indexer or the cast throws.
        string[] names = ["Product", "Invoice", "Return", "Received", "Available", "Reason", "Date"];
        for (var index = 0; index < names.Length; index++)
        {
            Items.Columns[index].Header = words.T(names[index]);
            ((DataGridTextColumn)Items.Columns[index]).ElementStyle = (Style)FindResource("CompanyGridText");
        }
        // Loaded can fire again when the control re-enters the visual tree. The flag makes only
        // the first load query the service.
        Loaded += (_, _) => { if (!_loaded) { _loaded = true; Run(Refresh); } };
    }
    public void ShowPreview(IEnumerable<QuarantineItem> items)
    {
        // Setting the flag stops a later Loaded event from replacing the preview items with
        // service data.
        _loaded = true;
        Items.ItemsSource = items;
    }
    /// <summary>
    /// An unchecked or indeterminate (null) checkbox both count as false.
    /// </summary>
    private void Refresh() => Items.ItemsSource = _service.QuarantineList(IncludeResolved.IsChecked == true);
    private void Refresh_Click(object sender, RoutedEventArgs e) => Run(Refresh);
    private void Inspect_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // The "Choose" key is shown by Run as a translated warning, so an empty selection never
        // opens the review window.
        if (Items.SelectedItem is not QuarantineItem item) throw new QuarantineRuleException("Choose");
        new QuarantineReviewWindow(item, _service, _words){ Owner = Window.GetWindow(this) }.ShowDialog();
        Refresh();
    });
    private void Run(Action action)
    {
        try { action(); }
        catch (QuarantineRuleException exception)
        { new SelnoliaConfirmBox(_words.T("Title"), _words.T(exception.Key), SelnoliaMessageType.Warning, _words.T("Close"), _words.T("No")){ Owner = Window.GetWindow(this) }.ShowDialog(); }
        catch (Exception exception) { SafeActionService.Ejecutar(() => throw new InvalidOperationException(_words.T("Unexpected"), exception), _words.T("Title"), _words.T("Unexpected"), _words.T("Refresh"), Window.GetWindow(this)); }
    }
}
