/*
 * Turns the text status from LicenseService into user alerts. A status containing "expirada"
 * raises one Crítico alert and stops there. A status containing "días restantes" is passed through
 * unchanged as an Información alert. Any other status, such as a failed check or "Trial no
 * activado", raises nothing.
 */
namespace SELNOLIA.Desktop.Services;

public class LicenseAlertService
{
    private readonly NotificationService _notificationService;
    private readonly LicenseService _licenseService;

    public LicenseAlertService()
    {
        _notificationService = new NotificationService();
        _licenseService = new LicenseService();
    }

    public void RevisarLicencia()
    {
        var estado = _licenseService.ObtenerEstadoLicencia();

        if (estado.Contains("expirada", StringComparison.OrdinalIgnoreCase))
        {
            _notificationService.CrearAlerta(
                "Licencia",
                "Licencia expirada",
                "La licencia de SELNOLIA Enterprise está expirada.",
                "Crítico");

            return;
        }

        if (estado.Contains("días restantes", StringComparison.OrdinalIgnoreCase))
        {
            _notificationService.CrearAlerta(
                "Licencia",
                "Estado de licencia",
                estado,
                "Información");
        }
    }
}
