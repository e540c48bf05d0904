/*
 * Hub page for the human-resources sections: each button handler moves the hosting navigation
 * container to a new instance of one target page. Every handler runs inside
 * SafeActionService.Ejecutar and passes the lambda, the module label "RRHH", a failure message, a
 * hint and the owner window. Each click builds a fresh page, so nothing from an earlier visit to
 * that section is reused.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class RRHHPage : Page
    {
        public RRHHPage()
        {
            InitializeComponent();
        }

        private void BtnEmpleados_Click(object sender, RoutedEventArgs e)
        {
            // The three strings after the lambda are the module label, the message for a failed
            // open and a suggestion for the user. The owner window from Window.GetWindow(this) is
            // passed with them.
            SafeActionService.Ejecutar(() =>
            {
                // NavigationService is null when this page is not hosted in a Frame or
                // NavigationWindow. The ?. operator then makes the click do nothing instead of
                // throwing.
                NavigationService?.Navigate(new EmpleadosPage());
            }, "RRHH", "No fue posible abrir Empleados.",
            "Verifique que la página Empleados esté disponible.",
            Window.GetWindow(this));
        }

        private void BtnDepartamentos_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                NavigationService?.Navigate(new DepartamentosPage());
            }, "RRHH", "No fue posible abrir Departamentos.",
            "Verifique que la página Departamentos esté disponible.",
            Window.GetWindow(this));
        }

        private void BtnCargos_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                NavigationService?.Navigate(new CargosPage());
            }, "RRHH", "No fue posible abrir Cargos.",
            "Verifique que la página Cargos esté disponible.",
            Window.GetWindow(this));
        }

        private void BtnAsistencias_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                NavigationService?.Navigate(new AsistenciasPage());
            }, "RRHH", "No fue posible abrir Asistencias.",
            "Verifique que la página Asistencias esté disponible.",
            Window.GetWindow(this));
        }

        private void BtnVacaciones_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                NavigationService?.Navigate(new VacacionesPage());
            }, "RRHH", "No fue posible abrir Vacaciones.",
            "Verifique que la página Vacaciones esté disponible.",
            Window.GetWindow(this));
        }

        private void BtnComisiones_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Unlike the other sections, this hint points to permissions and applied SQL
                // updates rather than page availability.
                NavigationService?.Navigate(new ComisionesPage());
            }, "RRHH", "No fue posible abrir Comisiones.",
            "Verifique permisos y que las actualizaciones SQL estén aplicadas.",
            Window.GetWindow(this));
        }

        private void BtnNomina_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                NavigationService?.Navigate(new NominaPage());
            }, "RRHH", "No fue posible abrir Nómina.",
            "Verifique que la página Nómina esté disponible.",
            Window.GetWindow(this));
        }
    }
}
