/*
 * Runs a first-start evaluation through InitialSetupWizardService when the evaluate button is
 * pressed and keeps the returned summary in a field. It then copies the summary's counts,
 * percentage and steps into the window's text blocks and grid. Export is allowed only after an
 * evaluation has filled that field. Both actions run inside SafeActionService.Ejecutar with a
 * title, message and hint for failures.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class InitialSetupWizardWindow : Window
{
    private readonly InitialSetupWizardService _service = new();
    /// <summary>
    /// Null until the first successful evaluation; BtnExportar_Click checks it to refuse export
    /// before then.
    /// </summary>
    private InitialSetupSummaryModel? _resumen;

    public InitialSetupWizardWindow()
    {
        InitializeComponent();
    }

    private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            _resumen = _service.Evaluar();
            PintarResumen(_resumen);
        },
        "Primer arranque",
        "No fue posible ejecutar el asistente de primer arranque.",
        "Revise conexión SQL Server, permisos de ProgramData y archivos de distribución.",
        this);
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        if (_resumen == null)
        {
            SelnoliaMessageBox.Show("Primer arranque", "Primero ejecute la evaluación.", SelnoliaMessageType.Warning, this);
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            var ruta = _service.ExportarReporte(_resumen);
            SelnoliaMessageBox.Show("Reporte exportado", $"El reporte de primer arranque fue exportado correctamente:\n\n{ruta}", SelnoliaMessageType.Success, this);
        },
        "Primer arranque",
        "No fue posible exportar el reporte.",
        "Revise permisos de la carpeta Reports en ProgramData.",
        this);
    }

    private void PintarResumen(InitialSetupSummaryModel resumen)
    {
        TxtEstadoGeneral.Text = resumen.EstadoGeneral;
        // The 0.## format drops trailing zeros, so 75.5 shows as "75.5% completo" and 80 as "80%
        // completo".
        TxtPorcentaje.Text = $"{resumen.Porcentaje:0.##}% completo";
        TxtTotal.Text = resumen.Total.ToString();
        TxtCompletos.Text = resumen.Completos.ToString();
        TxtPendientes.Text = resumen.Pendientes.ToString();
        TxtCriticos.Text = resumen.Criticos.ToString();
        TxtSiguienteAccion.Text = resumen.SiguienteAccion;
        // Assigning the list replaces the grid's source each time, so a new evaluation fully swaps
        // the shown steps.
        GridPasos.ItemsSource = resumen.Pasos;
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
