using System.Windows;
using Microsoft.Win32;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

// Datos fiscales documentales (DgiiFiscalConfigurationService). El envío a DGII sigue deshabilitado: el servicio lo guarda siempre apagado.
public partial class DgiiConfigurationWindow : Window
{
    private readonly DgiiFiscalConfigurationService _service = new();

    public DgiiConfigurationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Cargar();
    }

    private void Cargar()
    {
        SafeActionService.Ejecutar(() =>
        {
            var config = _service.ObtenerConfiguracion();
            CmbModo.SelectedValue = config.Ambiente;
            if (CmbModo.SelectedIndex < 0) CmbModo.SelectedIndex = 0;
            TxtRnc.Text = config.RncEmisor;
            TxtCertificado.Text = config.CertificadoRuta;
            TxtCertificadoActual.Text = config.TieneCertificado
                ? $"Certificado actual: {config.CertificadoSubject} · {config.CertificadoThumbprint} · vence {config.CertificadoVence:dd/MM/yyyy}{(config.CertificadoVigente ? "" : " (VENCIDO)")}"
                : "Sin certificado registrado.";
            TxtEndpointRecepcion.Text = config.EndpointRecepcion;
            TxtEndpointConsulta.Text = config.EndpointConsulta;
            ChkFirma.IsChecked = config.FirmaHabilitada;
            TxtEstado.Text = $"Envío a DGII: {(config.EnvioHabilitado ? "habilitado" : "deshabilitado")} · Homologación: {(config.HomologacionConfirmada ? "confirmada" : "no confirmada")}" +
                             (config.FechaUltimaValidacion.HasValue ? $" · Última validación: {config.FechaUltimaValidacion:g}" : "");
        },
        "Datos fiscales documentales",
        "No fue posible cargar los datos fiscales documentales.",
        "Revise conexión SQL Server y la tabla DgiiFiscalConfiguracion.",
        this);
    }

    private void BtnExaminar_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Seleccione el certificado digital",
            Filter = "Certificado digital (*.pfx;*.p12)|*.pfx;*.p12"
        };
        if (dialog.ShowDialog(this) == true)
            TxtCertificado.Text = dialog.FileName;
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        BtnGuardar.IsEnabled = false;
        try
        {
            _service.GuardarConfiguracion(
                CmbModo.SelectedValue as string ?? "PreparacionFisica",
                TxtRnc.Text,
                TxtCertificado.Text,
                TxtPassword.Password,
                TxtEndpointRecepcion.Text,
                TxtEndpointConsulta.Text,
                ChkFirma.IsChecked == true,
                envioHabilitado: false,
                homologacionConfirmada: false);
            SelnoliaMessageBox.Show("Datos fiscales documentales", "Los datos fiscales documentales fueron guardados correctamente.", SelnoliaMessageType.Success, this);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        { SelnoliaMessageBox.Show("Datos fiscales documentales", ex.Message, SelnoliaMessageType.Warning, this); }
        catch (Exception ex) { SafeActionService.Ejecutar(() => throw new InvalidOperationException("Fallo al guardar los datos fiscales documentales.", ex), "Datos fiscales documentales", "No fue posible guardar los datos fiscales documentales.", "Revise el certificado, su contraseña y la conexión SQL Server.", this); }
        finally { TxtPassword.Clear(); BtnGuardar.IsEnabled = true; }
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
}
