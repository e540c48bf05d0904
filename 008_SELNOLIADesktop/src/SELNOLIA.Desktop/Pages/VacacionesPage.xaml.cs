/*
 * Manages vacation requests. The constructor fills the employee combo, sets both date pickers to
 * today and loads the grid through VacacionService. Picking a grid row copies its values into the
 * form and stores its id in _vacacionIdSeleccionada, which editing and state changes need before
 * they act. Saving reads the form into a VacacionModel, calls create or update, then clears the
 * form and reloads the grid. Search and save run inside SafeActionService.Ejecutar with a title,
 * message and hint, while CambiarEstado calls the service directly.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class VacacionesPage : Page
    {
        private readonly VacacionService _vacacionService =
            new VacacionService();

        private readonly EmpleadoService _empleadoService =
            new EmpleadoService();

        /// <summary>
        /// Id of the row picked in the grid; 0 means nothing is selected, and Limpiar sets it back
        /// to 0. Editing and CambiarEstado refuse to act while it is 0 or less, and a create sends
        /// it as VacacionId.
        /// </summary>
        private long _vacacionIdSeleccionada;

        public VacacionesPage()
        {
            InitializeComponent();

            // Only employees whose Activo is true are listed in the combo.
            CmbEmpleado.ItemsSource =
                _empleadoService.ObtenerEmpleados()
                    .Where(x => x.Activo)
                    .ToList();

            DpInicio.SelectedDate =
                DateTime.Today;

            DpFin.SelectedDate =
                DateTime.Today;

            // Index 0 is the default state, the same index the selection handler falls back to for
            // unknown states.
            CmbEstado.SelectedIndex = 0;

            CargarVacaciones();
        }

        /// <summary>
        /// Replaces the grid's ItemsSource with what ObtenerVacaciones returns for filtro; refresh
        /// and save pass the empty default.
        /// </summary>
        private void CargarVacaciones(string filtro = "")
        {
            DgVacaciones.ItemsSource =
                _vacacionService.ObtenerVacaciones(filtro);
        }

        private void BtnRegresar_Click(
            object sender,
            RoutedEventArgs e)
        {
            NavigationService?.Navigate(
                new RRHHPage());
        }

        /// <summary>
        /// Builds the model from the controls with fallbacks: the selected ComboBoxItem's Content
        /// as the state, or "Solicitada" when none is selected; EmpleadoId 0 when no employee is
        /// chosen; today for an empty date picker. VacacionId is the selected id, so it is 0 after
        /// Limpiar.
        /// </summary>
        private VacacionModel LeerFormulario()
        {
            var estadoSeleccionado =
                CmbEstado.SelectedItem as ComboBoxItem;

            string estado =
                estadoSeleccionado?.Content?.ToString()
                ?? "Solicitada";

            return new VacacionModel
            {
                VacacionId =
                    _vacacionIdSeleccionada,

                EmpleadoId =
                    Convert.ToInt32(
                        CmbEmpleado.SelectedValue ?? 0),

                FechaInicio =
                    DpInicio.SelectedDate ?? DateTime.Today,

                FechaFin =
                    DpFin.SelectedDate ?? DateTime.Today,

                Estado = estado
            };
        }

        private void BtnBuscar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                CargarVacaciones(
                    TxtBuscar.Text.Trim());
            },
            "Vacaciones",
            "No fue posible buscar vacaciones.",
            "Verifique el criterio de búsqueda.",
            Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The box is cleared before the reload so the visible criterion matches the unfiltered
            // grid.
            TxtBuscar.Clear();

            CargarVacaciones();
        }

        private void BtnGuardar_Click(
            object sender,
            RoutedEventArgs e)
        {
            EjecutarGuardado(false);
        }

        private void BtnEditar_Click(
            object sender,
            RoutedEventArgs e)
        {
            EjecutarGuardado(true);
        }

        /// <summary>
        /// editar false creates and true updates, both from LeerFormulario. For example, with row 7
        /// selected, editar true sends VacacionId 7 to Actualizar; after Limpiar, editar false
        /// sends VacacionId 0 to Crear.
        /// </summary>
        private void EjecutarGuardado(bool editar)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Only the edit path needs a selection; creating works from an empty selection.
                if (editar &&
                    _vacacionIdSeleccionada <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione vacaciones",
                        "Seleccione una solicitud antes de editar.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    return;
                }

                bool resultado;

                if (editar)
                {
                    resultado =
                        _vacacionService.Actualizar(
                            LeerFormulario());
                }
                else
                {
                    resultado =
                        _vacacionService.Crear(
                            LeerFormulario());
                }

                // A false result is turned into an exception so it goes through the same error
                // message and hint in Ejecutar as any other failure, and the form is not cleared.
                if (!resultado)
                {
                    throw new InvalidOperationException(
                        "No se modificó ningún registro.");
                }

                // Limpiar resets the id to 0 first, so the next Guardar creates a new request;
                // setting the grid selection to null raises SelectionChanged, which returns early.
                Limpiar();
                CargarVacaciones();

                SelnoliaMessageBox.Show(
                    editar
                        ? "Vacaciones actualizadas"
                        : "Vacaciones registradas",
                    "La solicitud fue guardada correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Vacaciones",
            "No fue posible guardar la solicitud.",
            "Revise el empleado y el rango de fechas.",
            Window.GetWindow(this));
        }

        private void BtnAprobar_Click(
            object sender,
            RoutedEventArgs e)
        {
            CambiarEstado("Aprobada");
        }

        private void BtnRechazar_Click(
            object sender,
            RoutedEventArgs e)
        {
            CambiarEstado("Rechazada");
        }

        /// <summary>
        /// The confirmation lowercases the state, so "Aprobada" shows "La solicitud quedó
        /// aprobada."
        /// </summary>
        private void CambiarEstado(
            string estado)
        {
            if (_vacacionIdSeleccionada <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione vacaciones",
                    "Seleccione una solicitud para cambiar su estado.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                return;
            }

            // Only the id and new state go to the service; the form fields are not read, and
            // _vacacionIdSeleccionada keeps its value after the reload.
            _vacacionService.CambiarEstado(
                _vacacionIdSeleccionada,
                estado);

            CargarVacaciones();

            SelnoliaMessageBox.Show(
                "Estado actualizado",
                $"La solicitud quedó {estado.ToLowerInvariant()}.",
                SelnoliaMessageType.Success,
                Window.GetWindow(this));
        }

        private void DgVacaciones_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Returns when the selection is cleared or is not a VacacionModel, leaving the form
            // unchanged.
            if (DgVacaciones.SelectedItem is
                    VacacionModel v == false)
            {
                return;
            }

            _vacacionIdSeleccionada =
                v.VacacionId;

            CmbEmpleado.SelectedValue =
                v.EmpleadoId;

            DpInicio.SelectedDate =
                v.FechaInicio;

            DpFin.SelectedDate =
                v.FechaFin;

            // Maps the state text to a combo index; any other text, including null, selects index
            // 0. The numbers assume the combo items sit in this order.
            CmbEstado.SelectedIndex =
                v.Estado switch
                {
                    "Aprobada"  => 1,
                    "Rechazada" => 2,
                    "Disfrutada" => 3,
                    _ => 0
                };
        }

        private void BtnLimpiar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Limpiar();
        }

        /// <summary>
        /// Restores the constructor's defaults and also clears the employee (index -1), so
        /// LeerFormulario would then send EmpleadoId 0.
        /// </summary>
        private void Limpiar()
        {
            _vacacionIdSeleccionada = 0;

            CmbEmpleado.SelectedIndex = -1;

            DpInicio.SelectedDate =
                DateTime.Today;

            DpFin.SelectedDate =
                DateTime.Today;

            CmbEstado.SelectedIndex = 0;

            DgVacaciones.SelectedItem = null;
        }
    }
}
