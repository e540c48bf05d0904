/*
 * Runs the installation diagnostic from InstallationDiagnosticService as soon as the window is
 * built, and again when the run button is pressed. It shows the items in a grid and counts them
 * into total, OK, warning and critical figures. Export writes the current items to CSV through the
 * same service, running the diagnostic first when the list is empty. The button actions go through
 * SafeActionService.Ejecutar so failures show a titled message with a hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class InstallationDiagnosticWindow : Window
{
    private readonly InstallationDiagnosticService _service = new();
    private List<InstallationDiagnosticItemModel> _items = [];

    public InstallationDiagnosticWindow()
    {
        InitializeComponent();
        Ejecutar();
    }

    private void Ejecutar()
    {
        _items = _service.Ejecutar();
        DgDiagnostico.ItemsSource = _items;

        var total = _items.Count;
        var criticos = _items.Count(x => x.Critico);
        // Estado is compared case-insensitively, so "ok" or "Ok" also count as OK.
        var ok = _items.Count(x => string.Equals(x.Estado, "OK", StringComparison.OrdinalIgnoreCase));
        // An item counts as a warning only when it is neither OK nor critical. A critical item
        // whose Estado is OK is counted under both ok and criticos, so ok + warn + criticos can
        // exceed total.
        var warn = _items.Count(x => !string.Equals(x.Estado, "OK", StringComparison.OrdinalIgnoreCase) && !x.Critico);

        TxtTotal.Text = total.ToString();
        TxtOk.Text = ok.ToString();
        TxtWarn.Text = warn.ToString();
        TxtCriticos.Text = criticos.ToString();
        TxtEstadoGeneral.Text = criticos > 0
            ? "Revisión requerida antes de entregar"
            : "Instalación apta para prueba comercial";
    }

    private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            Ejecutar,
            "Diagnóstico de instalación",
            "No fue posible ejecutar el diagnóstico comercial.",
            "Revise permisos de ProgramData, SQL Server y archivos de instalación.",
            this);
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_items.Count == 0)
            {
                Ejecutar();
            }

            var ruta = _service.ExportarCsv(_items);
            SelnoliaMessageBox.Show(
                "Diagnóstico exportado",
                $"El diagnóstico fue exportado correctamente:\n{ruta}",
                SelnoliaMessageType.Success,
                this);
        },
        "Diagnóstico de instalación",
        "No fue posible exportar el diagnóstico.",
        "Verifique permisos de escritura en la carpeta de reportes.",
        this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
