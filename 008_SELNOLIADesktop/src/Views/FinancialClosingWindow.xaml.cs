/*
 * Shows a financial closing summary and a list of issues for a chosen date range, and exports
 * those issues to CSV. The range defaults to the last 30 days. Analizar runs once when the window
 * loads and again on each click of the analyse button. It fills the summary tiles and the grid
 * from FinancialClosingService. The export handler reads only _incidencias, so it writes whatever
 * the last successful analysis stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;


namespace SELNOLIA.Desktop.Views
{
public partial class FinancialClosingWindow : Window
{
    private readonly FinancialClosingService _service = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    private List<FinancialClosingIssueModel> _incidencias = new();

    public FinancialClosingWindow()
    {
        InitializeComponent();
        // The default range runs from 30 days before today through today, and both ends are
        // inclusive days.
        DpDesde.SelectedDate = DateTime.Today.AddDays(-30);
        DpHasta.SelectedDate = DateTime.Today;
        // Running on Loaded rather than in the constructor means any error or warning box opens
        // with this window already shown as its owner.
        Loaded += (_, _) => Analizar();
    }

    private void BtnAnalizar_Click(object sender, RoutedEventArgs e) => Analizar();

    private void Analizar()
    {
        try
        {
            // An empty picker falls back to today, and .Date strips any time part, so the check
            // below compares whole days only.
            var desde = (DpDesde.SelectedDate ?? DateTime.Today).Date;
            var hasta = (DpHasta.SelectedDate ?? DateTime.Today).Date;
            // Equal dates pass, which allows a single-day closing.
            if (hasta < desde)
            {
                SelnoliaMessageBox.Show("Rango inválido", "La fecha Hasta no puede ser menor que Desde.", SelnoliaMessageType.Warning, this);
                return;
            }

            var resumen = _service.ObtenerResumen(desde, hasta);
            // If either service call throws, control goes to the catch block and _incidencias
            // keeps the list from the previous successful run.
            _incidencias = _service.ObtenerIncidencias(desde, hasta);

            TxtCxC.Text = FormatoMoneda(resumen.TotalCxC);
            TxtCxP.Text = FormatoMoneda(resumen.TotalCxP);
            // The inventory tile shows one combined amount: the period's shrinkage plus supplier
            // returns that are still pending.
            TxtInventario.Text = FormatoMoneda(resumen.MermasPeriodo + resumen.DevolucionesProveedorPendientes);
            TxtIncidencias.Text = _incidencias.Count.ToString(CultureInfo.CurrentCulture);
            TxtEstado.Text = $"Periodo analizado: {desde:dd/MM/yyyy} - {hasta:dd/MM/yyyy}. Cobrado: {FormatoMoneda(resumen.CobradoHoy)} | Pagado: {FormatoMoneda(resumen.PagadoHoy)}";

            // Setting the source to null first makes the grid rebind even if the same list
            // instance is assigned again.
            DgIncidencias.ItemsSource = null;
            DgIncidencias.ItemsSource = _incidencias;
        }
        catch (Exception ex)
        {
            SelnoliaMessageBox.Show("Cierre financiero", "No fue posible cargar el cierre financiero. Verifique que las actualizaciones SQL estén aplicadas.\n\n" + ex.Message, SelnoliaMessageType.Error, this);
        }
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        if (_incidencias.Count == 0)
        {
            SelnoliaMessageBox.Show("Sin datos", "No hay incidencias para exportar.", SelnoliaMessageType.Info, this);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exportar cierre financiero",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = $"SELNOLIA_Cierre_Financiero_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };

        if (dialog.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        sb.AppendLine("Area,Tipo,Documento,Entidad,Monto,Estado,Detalle");
        foreach (var item in _incidencias)
        {
            // Text fields are quoted, but the amount is written bare with the invariant culture.
            // Its decimal separator is therefore always a period and never clashes with the comma
            // delimiter, so 1234.5 becomes 1234.50.
            sb.AppendLine(string.Join(',',
                Csv(item.Area),
                Csv(item.Tipo),
                Csv(item.Documento),
                Csv(item.Entidad),
                item.Monto.ToString("0.00", CultureInfo.InvariantCulture),
                Csv(item.Estado),
                Csv(item.Detalle)));
        }

        // Encoding.UTF8 writes a byte order mark, which helps spreadsheet tools detect the
        // encoding of the accented text.
        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        SelnoliaMessageBox.Show("Exportación completada", "El cierre financiero fue exportado correctamente.", SelnoliaMessageType.Success, this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

    private string FormatoMoneda(decimal value) => _regionalProfileService.FormatearMoneda(value);
    /// <summary>
    /// Every field is wrapped in quotes, embedded quotes are doubled, and null becomes an empty
    /// quoted field; for example, He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
}
