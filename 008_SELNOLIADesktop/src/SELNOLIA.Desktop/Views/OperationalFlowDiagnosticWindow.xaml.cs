using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class OperationalFlowDiagnosticWindow : Window
{
    private readonly OperationalFlowDiagnosticService _service = new();

    public OperationalFlowDiagnosticWindow()
    {
        InitializeComponent();
        DpDesde.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        DpHasta.SelectedDate = DateTime.Today;
    }

    private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var resultados = _service.EjecutarDiagnostico(DpDesde.SelectedDate ?? DateTime.Today, DpHasta.SelectedDate ?? DateTime.Today);
            var resumen = _service.ObtenerResumen(resultados);
            TxtResultado.Text = resumen.resultado;
            TxtPorcentaje.Text = $"{resumen.porcentajeListo:0.##}% de pruebas correctas";
            TxtTotal.Text = resumen.total.ToString();
            TxtOk.Text = resumen.ok.ToString();
            TxtAdvertencias.Text = resumen.advertencias.ToString();
            TxtCriticos.Text = resumen.criticos.ToString();
            GridResultados.ItemsSource = resultados;
        },
        "Cierre operativo",
        "No fue posible ejecutar el diagnóstico de cierre operativo.",
        "Revise conexión SQL Server, estructura de módulos y permisos de ProgramData.",
        this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
