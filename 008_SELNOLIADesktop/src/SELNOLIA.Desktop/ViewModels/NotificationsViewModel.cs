/*
 * Exposes the active alerts from NotificationService as an observable list for binding; the list
 * is filled once at construction.
 */
using System.Collections.ObjectModel;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.ViewModels
{
    public class NotificationsViewModel : BaseViewModel
    {
        private readonly NotificationService _notificationService;

        public ObservableCollection<AlertaGridModel> Alertas { get; set; }

        public NotificationsViewModel()
        {
            _notificationService = new NotificationService();

            Alertas = new ObservableCollection<AlertaGridModel>();

            CargarAlertas();
        }

        /// <summary>
        /// The list is cleared before reloading, so repeated calls replace its contents instead of
        /// appending duplicates. Items are added one at a time, and each add raises its own change
        /// notification.
        /// </summary>
        public void CargarAlertas()
        {
            Alertas.Clear();

            var alertas = _notificationService.ObtenerAlertasActivas();

            foreach (var alerta in alertas)
            {
                Alertas.Add(alerta);
            }
        }
    }
}
