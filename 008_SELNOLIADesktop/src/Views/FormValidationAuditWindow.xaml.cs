/*
 * Evaluates a set of form validation rules on demand, shows each rule in a grid with summary
 * counts, and exports the results as CSV evidence. Nothing is evaluated when the window opens. The
 * evaluate button hands Ejecutar to SafeActionService together with a title, a failure message and
 * a hint. Ejecutar stores the rules in _items, which the export handler reads, so evaluation must
 * run before an export has any data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;


namespace SELNOLIA.Desktop.Views
{
public partial class FormValidationAuditWindow : Window
{
    private readonly FormValidationAuditService _service = new();
    private List<FormValidationItemModel> _items = new();

    public FormValidationAuditWindow()
    {
        InitializeComponent();
    }

    private void Ejecutar()
    {
        // _items is replaced only if Evaluar returns; if it throws, the previous results stay in
        // place.
        _items = _service.Evaluar();
        DgReglas.ItemsSource = null;
        DgReglas.ItemsSource = _items;
        // The scroll is queued through the dispatcher so it runs after the grid has rebuilt its
        // rows. If no ScrollViewer is found yet, the null-conditional call does nothing.
        Dispatcher.InvokeAsync(() => FindVisualChild<ScrollViewer>(DgReglas)?.ScrollToHome());

        // The summary is computed from the same list the grid shows, so the counts always match
        // the rows.
        var resumen = _service.ObtenerResumen(_items);
        TxtTotal.Text = resumen.TotalReglas.ToString("N0");
        TxtCorrectas.Text = resumen.Correctas.ToString("N0");
        TxtAdvertencias.Text = resumen.Advertencias.ToString("N0");
        TxtCriticas.Text = resumen.Criticas.ToString("N0");
        // N2 uses the current culture; in en-US, 87.5 is shown as "87.50% reglas limpias".
        TxtPorcentaje.Text = resumen.Porcentaje.ToString("N2") + "% reglas limpias";
        TxtEstadoGeneral.Text = resumen.EstadoGeneral;
        TxtResumen.Text = resumen.EstadoGeneral + ". " + resumen.SiguienteAccion;
    }

    private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
        => SafeActionService.Ejecutar(Ejecutar,
            "Validación de formularios",
            "No fue posible evaluar las validaciones anti-guardado vacío.",
            "Revise conexión SQL Server, estructura de base de datos y permisos locales.",
            this);

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        // This check also blocks export when an evaluation returned zero rules.
        if (_items.Count == 0)
        {
            SelnoliaMessageBox.Show("Sin resultados", "Ejecute la evaluación antes de exportar la evidencia.", SelnoliaMessageType.Warning, this);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exportar validación de formularios SELNOLIA",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"SELNOLIA_Validacion_Formularios_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
        };

        // ShowDialog returns a nullable bool, so both a cancel and a closed dialog (false or null)
        // stop the export.
        if (dialog.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        sb.AppendLine("Modulo,Formulario,Regla,Estado,Hallazgos,Prioridad,Detalle,AccionRecomendada");
        foreach (var item in _items)
        {
            sb.AppendLine(string.Join(",",
                Csv(item.Modulo),
                Csv(item.Formulario),
                Csv(item.Regla),
                Csv(item.Estado),
                item.Hallazgos.ToString(),
                Csv(item.Prioridad),
                Csv(item.Detalle),
                Csv(item.AccionRecomendada)));
        }

        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        SelnoliaMessageBox.Show("Evidencia exportada", "La validación de formularios fue exportada correctamente.", SelnoliaMessageType.Success, this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

    private static string Csv(string? value)
    {
        var text = (value ?? string.Empty).Replace("\"", "\"\"");
        return "\"" + text + "\"";
    }

    /// <summary>
    /// Searches the visual tree depth-first in pre-order, testing each child before descending into
    /// it, and returns the first match of type T, or null when none exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }

        return null;
    }
}
}
