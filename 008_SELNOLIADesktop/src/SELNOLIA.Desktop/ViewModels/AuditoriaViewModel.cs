/*
 * Provides the audit grid with a bindable collection that starts with one sample login event. That
 * event records the current machine name, the loopback address and the creation time.
 */
using System.Collections.ObjectModel;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.ViewModels;

public class AuditoriaViewModel : BaseViewModel
{
    public ObservableCollection<AuditoriaGridModel> Eventos { get; set; }

    public AuditoriaViewModel()
    {
        Eventos = new ObservableCollection<AuditoriaGridModel>
        {
            new AuditoriaGridModel
            {
                AuditoriaId = 1,
                Usuario = "admin",
                Modulo = "Sistema",
                Accion = "Inicio",
                Descripcion = "Inicio de sesión en SELNOLIA Enterprise",
                Equipo = Environment.MachineName,
                IP = "127.0.0.1",
                Fecha = DateTime.Now
            }
        };
    }
}
