/*
 * Shows the active alerts in a grid, together with a summary of unread and critical counts and a
 * mascot whose mood follows those counts. Cargar rebuilds everything. It fetches alerts from
 * NotificationService and adds a locally built critical audit alert at the top when the
 * AuditOutbox reports pending or invalid files, a storage failure or unpersisted events. Every
 * button calls the service and then Cargar, so the grid and summary always reflect the latest
 * state. The audit alert uses AlertaId -1, and the mark-as-read and resolve handlers reject it
 * because it exists only in this list.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class NotificacionesPage : Page
    {
        private readonly NotificationService _notificationService = new NotificationService();

        public NotificacionesPage()
        {
            InitializeComponent();
            Cargar();
        }

        private void Cargar()
        {
            // The returned list must support Insert, because the audit alert is added to it below.
            var alertas = _notificationService.ObtenerAlertasActivas();
            var pendingAudits = 0;
            var invalidAudits = 0;
            try
            {
                // Reading the counts inside try means an outbox failure leaves them at zero and
                // the page still shows the service alerts.
                var outbox = new AuditOutbox(null);
                pendingAudits = outbox.PendingCount;
                invalidAudits = outbox.InvalidCount;
            }
            catch (System.Exception ex)
            {
                // Keep recoverable evidence visible even if one count fails.
                AuditOutbox.RecordStorageFailure(ex);
            }
            // Any one of the four signals is enough to raise the audit alert.
            if (pendingAudits > 0 || invalidAudits > 0 || AuditOutbox.StorageFailure || AuditOutbox.UnpersistedEvents > 0)
            {
                // Inserting at index 0 keeps the audit alert first in the grid. The message
                // follows a fixed order: unpersisted events, then invalid files, then storage
                // failure, then pending count. For example, 3 pending items and no other signal
                // produce the "3 eventos protegidos pendientes" text.
                alertas.Insert(0, new AlertaGridModel
                {
                    AlertaId = -1,
                    Nivel = "Crítico",
                    TipoAlerta = "Auditoria",
                    Titulo = "Auditoria requiere revision",
                    Mensaje = AuditOutbox.UnpersistedEvents > 0
                        ? $"No se pudo conservar evidencia de {AuditOutbox.UnpersistedEvents} evento(s) durante esta ejecucion: fallaron SQL y la cola local. Contacte al administrador."
                        : invalidAudits > 0
                            ? $"Hay {invalidAudits} archivo(s) de auditoria no validos conservados para revision y {pendingAudits} pendientes de entregar. No elimine la evidencia."
                        : AuditOutbox.StorageFailure
                            ? "Fallo un almacenamiento de auditoria. Revise SQL y la cola local con el administrador."
                            : $"Hay {pendingAudits} eventos protegidos pendientes de entregar a SQL.",
                    FechaCreacion = System.DateTime.Now
                });
            }
            DgNotificaciones.ItemsSource = alertas;

            // Accepts both the accented and unaccented spellings of the critical level, and only
            // unread alerts are counted.
            var criticas = alertas.Count(x => !x.Leida && (x.Nivel == "Crítico" || x.Nivel == "Critico"));
            var noLeidas = alertas.Count(x => !x.Leida);

            TxtResumenAlertas.Text = $"{noLeidas} no leídas · {criticas} críticas";
            // Critical alerts outrank plain unread ones, so even one unread critical alert sets
            // AlertaCritica regardless of how many other alerts are unread.
            NotificationMascot.Mood = criticas > 0 ? MiniSelnoliaMood.AlertaCritica :
                                      noLeidas > 0 ? MiniSelnoliaMood.AlertaNueva :
                                      MiniSelnoliaMood.Normal;
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            Cargar();
        }

        private void BtnMarcarLeidas_Click(object sender, RoutedEventArgs e)
        {
            // Marks every alert as read through the service and then rebuilds the grid and summary
            // so the counts drop to match.
            _notificationService.MarcarTodasComoLeidas();
            Cargar();
        }

        private void BtnMarcarSeleccionada_Click(object sender, RoutedEventArgs e)
        {
            // A negative id marks the locally built audit alert, which has no record in the
            // service, so it is treated like no selection.
            if (DgNotificaciones.SelectedItem is not AlertaGridModel item || item.AlertaId < 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione alerta",
                    "Debe seleccionar una alerta para marcarla como leída.",
                    SelnoliaMessageType.Warning,
                    System.Windows.Window.GetWindow(this));
                return;
            }

            // The update is applied in the service, and Cargar reloads it rather than changing the
            // row in place.
            _notificationService.MarcarComoLeida(item.AlertaId);
            Cargar();
        }

        private void BtnResolverSeleccionada_Click(object sender, RoutedEventArgs e)
        {
            if (DgNotificaciones.SelectedItem is not AlertaGridModel item || item.AlertaId < 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione alerta",
                    "Debe seleccionar una alerta para resolverla.",
                    SelnoliaMessageType.Warning,
                    System.Windows.Window.GetWindow(this));
                return;
            }

            _notificationService.ResolverAlerta(item.AlertaId);
            Cargar();
        }

        private void BtnRevision_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The returned value is the active alert count. It appears in the message and
                // decides between Warning and Success.
                var alertas = _notificationService.GenerarRevisionCompleta();
                Cargar();

                SelnoliaMessageBox.Show(
                    "Revisión completada",
                    $"Se revisaron inventario, finanzas, nómina, licencia y comprobantes fiscales. Alertas activas: {alertas}.",
                    alertas > 0 ? SelnoliaMessageType.Warning : SelnoliaMessageType.Success,
                    System.Windows.Window.GetWindow(this));
            },
            "Notificaciones",
            "No fue posible ejecutar la revisión completa.",
            "Verifique la conexión SQL Server y ejecute Configuración > Verificar estado del sistema.",
            System.Windows.Window.GetWindow(this));
        }
    }
}
