/*
 * Evaluates operational modules through ModuleClosureService and shows them in a grid with summary
 * counts and a percentage. It can also save the items as a CSV file chosen through a save dialog.
 * Evaluation runs inside SafeActionService.Ejecutar. Export needs a prior evaluation, since _items
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class ModuleClosureWindow : Window
{
    private readonly ModuleClosureService _service = new();
    private List<ModuleClosureItemModel> _items = [];

    public ModuleClosureWindow()
    {
        InitializeComponent();
    }

    private void Ejecutar()
    {
        _items = _service.EvaluarModulos();
        // Clearing ItemsSource first forces the grid to rebind even if the service returned the
        // same list instance.
        DgModulos.ItemsSource = null;
        DgModulos.ItemsSource = _items;
        // Scrolling is queued on the dispatcher so it runs after the grid has generated its new
        // rows; the ScrollViewer is found by searching the grid's visual tree.
        DgModulos.Dispatcher.InvokeAsync(() =>
        {
            FindVisualChild<ScrollViewer>(DgModulos)?.ScrollToHome();
        });

        var resumen = _service.ObtenerResumen(_items);
        // N0 adds group separators by current culture, e.g. 1234 becomes 1,234 in en-US.
        TxtTotal.Text = resumen.TotalModulos.ToString("N0");
        TxtListos.Text = resumen.ModulosListos.ToString("N0");
        TxtAdvertencias.Text = resumen.ConAdvertencias.ToString("N0");
        TxtBloqueados.Text = resumen.Bloqueados.ToString("N0");
        TxtPorcentaje.Text = resumen.PorcentajeGeneral.ToString("N2") + "% módulos";
        TxtEstadoGeneral.Text = resumen.EstadoGeneral;
        TxtResumen.Text = resumen.EstadoGeneral + ". " + resumen.SiguienteAccion + " Fiscal documental está integrado y puede bloquear el cierre si tiene errores críticos.";
    }

    private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(Ejecutar,
            "Cierre funcional por módulos",
            "No fue posible evaluar los módulos operativos.",
            "Revise conexión SQL Server, estructura de base de datos y permisos locales.",
            this);
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0)
        {
            SelnoliaMessageBox.Show("Sin resultados", "Ejecute la evaluación antes de exportar la evidencia.", SelnoliaMessageType.Warning, this);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exportar cierre funcional SELNOLIA",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"SELNOLIA_Cierre_Funcional_Modulos_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        // The header order must match the field order written in the loop below.
        sb.AppendLine("Modulo,Area,Estado,Porcentaje,Correctas,Advertencias,Bloqueantes,Prioridad,Diagnostico,AccionRecomendada");
        foreach (var item in _items)
        {
            // Text fields are quoted through Csv; numeric fields are written bare, with Porcentaje
            // fixed to two decimals (12.5 becomes 12.50).
            sb.AppendLine(string.Join(",", [
                Csv(item.Modulo), Csv(item.Area), Csv(item.Estado), item.Porcentaje.ToString("0.00"),
                item.Correctas.ToString(), item.Advertencias.ToString(), item.Bloqueantes.ToString(),
                Csv(item.Prioridad), Csv(item.Diagnostico), Csv(item.AccionRecomendada)
            ]));
        }
        // Encoding.UTF8 writes a byte order mark, which helps spreadsheet programs read accented
        // text; an existing file at the chosen path is overwritten.
        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        SelnoliaMessageBox.Show("Evidencia exportada", "El cierre funcional por módulos fue exportado correctamente.", SelnoliaMessageType.Success, this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Wraps every value in quotes and doubles inner quotes so commas stay within one field: a"b
    /// becomes "a""b", and null gives "".
    /// </summary>
    private static string Csv(string? value)
    {
        var text = (value ?? string.Empty).Replace("\"", "\"\"");
        return "\"" + text + "\"";
    }

    /// <summary>
    /// Depth-first search returning the first descendant of type T. Each child is checked before
    /// its own subtree is searched, and null is returned when no match exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested != null) return nested;
        }
        return null;
    }
}
