/*
 * Lists attendance records in a grid filtered by the search box, with buttons to search, reset the
 * filter and navigate back to RRHHPage. Search and refresh run their reload through
 * SafeActionService.Ejecutar, passing the module name, error title, user message and hosting
 * window, while the constructor's first load calls CargarAsistencias directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class AsistenciasPage : Page
    {
        /// <summary>
        /// One service instance per page, reused by every reload.
        /// </summary>
        private readonly AsistenciaService _asistenciaService =
            new();

        public AsistenciasPage()
        {
            InitializeComponent();

            CargarAsistencias();
        }

        /// <summary>
        /// Replaces the grid's ItemsSource with whatever the service returns for filtro; the empty
        /// default is what the constructor and refresh use.
        /// </summary>
        private void CargarAsistencias(
            string filtro = "")
        {
            DgAsistencias.ItemsSource =
                _asistenciaService
                    .ObtenerAsistencias(
                        filtro);
        }

        private void BtnBuscar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Trimmed so spaces typed around the criterion are not sent as part of the filter.
                CargarAsistencias(
                    TxtBuscar.Text.Trim());
            },
                modulo: "Asistencias",
                tituloError:
                    "No fue posible buscar asistencias.",
                mensajeUsuario:
                    "Verifique el criterio de búsqueda e intente nuevamente.",
                owner: System.Windows.Window.GetWindow(this));
            }

        private void BtnRefrescar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Clearing the box first keeps the visible text in step with the unfiltered reload
                // that follows.
                TxtBuscar.Text = "";

                CargarAsistencias();
            },
                modulo: "Asistencias",
                tituloError:
                    "No fue posible refrescar asistencias.",
                mensajeUsuario:
                    "Intente nuevamente en unos segundos.",
                owner: System.Windows.Window.GetWindow(this));
            }

        private void BtnRegresar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, and
            // then the click does nothing.
            NavigationService?
                .Navigate(
                    new RRHHPage());
        }
    }
}
