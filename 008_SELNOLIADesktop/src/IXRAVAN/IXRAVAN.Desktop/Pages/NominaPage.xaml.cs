/*
 * Lists payroll records in a grid and moves the selected one through create, approve, pay and
 * annul actions, or opens its detail page. The button handlers first check their input: both dates
 * are required for creation, and a selected grid row is required for the other actions. Each then
 * calls the single NominaService instance, reloads the grid through CargarNominas and shows a
 * confirmation. Most actions run inside SafeActionService.Ejecutar along with a title, failure
 * text, hint and owner window, and the confirmation is only reached if the service call returns
 * normally.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class NominaPage : Page
    {
        /// <summary>
        /// One service instance is created with the page and shared by every handler for the page's
        /// lifetime.
        /// </summary>
        private readonly NominaService _nominaService = new NominaService();

        public NominaPage()
        {
            InitializeComponent();
            // Defaults the creation range to the 15 days before today through today, so creating
            // without touching the pickers covers that window.
            DpFechaInicio.SelectedDate = System.DateTime.Today.AddDays(-15);
            DpFechaFin.SelectedDate = System.DateTime.Today;
            // Runs after InitializeComponent because DgNominas must exist before its ItemsSource
            // is set.
            CargarNominas();
        }

        private void CargarNominas()
        {
            // Replaces the whole ItemsSource with a fresh result instead of editing the bound
            // collection, so every action sees the service's current state.
            DgNominas.ItemsSource = _nominaService.ObtenerNominas();
        }

        private NominaModel ObtenerSeleccionada()
        {
            // The as-cast yields null both when nothing is selected and when the row is not a
            // NominaModel, and every caller checks for that null.
            return DgNominas.SelectedItem as NominaModel;
        }

        private string ObtenerMetodoPago()
        {
            // Falls back to "Efectivo" when nothing is selected, the selection is not a
            // ComboBoxItem, or its Content is null; the ?? also covers a ToString that returns
            // null.
            if (CmbMetodoPago.SelectedItem is ComboBoxItem item && item.Content != null)
            {
                return item.Content.ToString() ?? "Efectivo";
            }

            return "Efectivo";
        }

        private void BtnCrearNomina_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Either picker can be cleared by the user, and the .Value reads below would throw
                // on an empty date, so both are checked first.
                if (!DpFechaInicio.SelectedDate.HasValue || !DpFechaFin.SelectedDate.HasValue)
                {
                    SelnoliaMessageBox.Show("Fechas requeridas", "Debe seleccionar fecha inicio y fecha fin.", System.Windows.Window.GetWindow(this));
                    return;
                }

                _nominaService.CrearNominaBasica(DpFechaInicio.SelectedDate.Value, DpFechaFin.SelectedDate.Value);
                // Reloads only after the service call succeeds, so the grid shows the newly
                // created record before the confirmation appears.
                CargarNominas();
                SelnoliaMessageBox.Show("Nómina creada", "La nómina fue generada correctamente con los empleados activos.", System.Windows.Window.GetWindow(this));
            },
            "Nómina",
            "No fue posible crear la nómina.",
            "Verifique fechas, empleados activos y base de datos.",
            System.Windows.Window.GetWindow(this));
        }

        private void BtnAprobarNomina_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var nomina = ObtenerSeleccionada();
                if (nomina == null)
                {
                    SelnoliaMessageBox.Show("Seleccione nómina", "Debe seleccionar una nómina para aprobar.", System.Windows.Window.GetWindow(this));
                    return;
                }

                // Only the id is passed; the hint text above suggests the service checks the
                // record's state.
                _nominaService.AprobarNomina(nomina.NominaId);
                CargarNominas();
                SelnoliaMessageBox.Show("Nómina aprobada", "La nómina quedó lista para pago.", System.Windows.Window.GetWindow(this));
            },
            "Nómina",
            "No fue posible aprobar la nómina.",
            "Verifique que esté en Borrador/Pendiente y tenga empleados con monto neto.",
            System.Windows.Window.GetWindow(this));
        }

        private void BtnPagarNomina_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var nomina = ObtenerSeleccionada();
                if (nomina == null)
                {
                    SelnoliaMessageBox.Show("Seleccione nómina", "Debe seleccionar una nómina para pagar.", System.Windows.Window.GetWindow(this));
                    return;
                }

                // A blank or whitespace-only field produces a generated reference, for example
                // NominaId 42 gives "PAGO-NOMINA-42"; otherwise the typed text is used with
                // surrounding spaces trimmed.
                var referencia = string.IsNullOrWhiteSpace(TxtReferenciaPago.Text)
                    ? $"PAGO-NOMINA-{nomina.NominaId}"
                    : TxtReferenciaPago.Text.Trim();

                // The payment method comes from the combo box and defaults to "Efectivo" through
                // ObtenerMetodoPago.
                _nominaService.PagarNomina(nomina.NominaId, ObtenerMetodoPago(), referencia);
                CargarNominas();
                SelnoliaMessageBox.Show("Nómina pagada", "La nómina fue marcada como pagada y registrada en historial.", System.Windows.Window.GetWindow(this));
            },
            "Nómina",
            "No fue posible pagar la nómina.",
            "Verifique que esté aprobada y tenga saldo pendiente.",
            System.Windows.Window.GetWindow(this));
        }

        private void BtnAnularNomina_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var nomina = ObtenerSeleccionada();
                if (nomina == null)
                {
                    SelnoliaMessageBox.Show("Seleccione nómina", "Debe seleccionar una nómina para anular.", System.Windows.Window.GetWindow(this));
                    return;
                }

                _nominaService.AnularNomina(nomina.NominaId);
                CargarNominas();
                SelnoliaMessageBox.Show("Nómina anulada", "La nómina fue anulada correctamente.", System.Windows.Window.GetWindow(this));
            },
            "Nómina",
            "No fue posible anular la nómina.",
            "No se pueden anular nóminas pagadas desde esta pantalla.",
            System.Windows.Window.GetWindow(this));
        }

        private void BtnVerDetalle_Click(object sender, RoutedEventArgs e)
        {
            // The button and a grid double-click both open the detail page through the same
            // method, so they share its selection check and error handling.
            AbrirDetalleSeleccionado();
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Even a plain reload goes through Ejecutar, so a failed service read gets the
                // same reporting as the other actions.
                CargarNominas();
            },
            "Nómina",
            "No fue posible refrescar la lista de nóminas.",
            "Intente nuevamente.",
            System.Windows.Window.GetWindow(this));
        }

        private void DgNominas_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AbrirDetalleSeleccionado();
        }

        private void AbrirDetalleSeleccionado()
        {
            SafeActionService.Ejecutar(() =>
            {
                var nomina = ObtenerSeleccionada();
                if (nomina == null)
                {
                    SelnoliaMessageBox.Show("Seleccione nómina", "Debe seleccionar una nómina para ver el detalle.", System.Windows.Window.GetWindow(this));
                    return;
                }

                // NavigationService is null when the page is not hosted in a navigation container,
                // and the ?. then skips navigation without showing any message.
                NavigationService?.Navigate(new NominaDetallesPage(nomina.NominaId));
            },
            "Nómina",
            "No fue posible abrir el detalle de la nómina.",
"Seleccione una nómina válida e intente nuevamente.",
System.Windows.Window.GetWindow(this));
        }

        private void BtnProcesarNomina_Click(object sender, RoutedEventArgs e)
        {
            // Processing reuses the approve handler exactly, with the same selection check,
            // service call and messages.
            BtnAprobarNomina_Click(sender, e);
        }
    }
}
