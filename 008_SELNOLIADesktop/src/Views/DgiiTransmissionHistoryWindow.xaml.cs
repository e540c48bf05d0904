/*
 * Lists fiscal history entries from DgiiTransmissionService. When an electronic invoice id is
 * given, that id goes to the query; either way the query asks for at most 300 entries. The list
 * loads on opening and reloads on refresh.
 */
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class DgiiTransmissionHistoryWindow : Window
    {
        private readonly DgiiTransmissionService _service = new();
        /// <summary>
        /// Null picks the general subtitle and is passed to ObtenerHistorial unchanged.
        /// </summary>
        private readonly long? _facturaElectronicaId;

        public DgiiTransmissionHistoryWindow(long? facturaElectronicaId = null)
        {
            InitializeComponent();
            _facturaElectronicaId = facturaElectronicaId;
            TxtSubtitulo.Text = facturaElectronicaId.HasValue
                ? $"Historial fiscal del documento #{facturaElectronicaId.Value}."
                : "Impresiones, firma/sello físico, entregas y eventos fiscales internos.";
            // Runs after the field is set, so the first load uses the id passed in.
            Cargar();
        }

        private void Cargar()
        {
            // 300 is the entry limit passed to the service on every load and refresh.
            DgHistorial.ItemsSource = _service.ObtenerHistorial(_facturaElectronicaId, 300);
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            Cargar();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
