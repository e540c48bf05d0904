using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class DgiiFinalizationWindow : Window
{
    private readonly DgiiFinalizationService _service = new();
    private DgiiFinalSummaryModel? _resumen;

    public DgiiFinalizationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Evaluar();
    }

    private void BtnEvaluar_Click(object sender, RoutedEventArgs e) => Evaluar();

    private void Evaluar()
    {
        SafeActionService.Ejecutar(() =>
        {
            _resumen = _service.Evaluar();
            TxtEstadoGeneral.Text = _resumen.EstadoGeneral;
            TxtPorcentaje.Text = $"{_resumen.PorcentajeDGII:0.##}% de la documentación fiscal lista";
            TxtTotal.Text = _resumen.Total.ToString();
            TxtCorrectas.Text = _resumen.Correctas.ToString();
            TxtAdvertencias.Text = _resumen.Advertencias.ToString();
            TxtCriticas.Text = _resumen.Criticas.ToString();
            TxtSiguienteAccion.Text = _resumen.SiguienteAccion;
            GridValidaciones.ItemsSource = _resumen.Validaciones;
        },
        "Evaluación fiscal documental",
        "No fue posible evaluar la documentación fiscal.",
        "Revise conexión SQL Server y datos fiscales documentales.",
        this);
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        if (_resumen == null)
        {
            SelnoliaMessageBox.Show("Evaluación fiscal documental", "Primero ejecute la evaluación.", SelnoliaMessageType.Warning, this);
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            var ruta = _service.ExportarReporte(_resumen);
            SelnoliaMessageBox.Show("Reporte exportado", $"El reporte fiscal documental fue exportado correctamente:\n\n{ruta}", SelnoliaMessageType.Success, this);
        },
        "Evaluación fiscal documental",
        "No fue posible exportar el reporte.",
        "Revise permisos de la carpeta Reports en ProgramData.",
        this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
