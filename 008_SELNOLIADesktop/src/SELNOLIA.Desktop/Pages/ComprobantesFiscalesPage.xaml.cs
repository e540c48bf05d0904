/*
 * Maintains fiscal receipt sequences and shows an audit summary of cash-register sales alongside
 * them. CargarComprobantes fills both grids and their summary lines, and every save or state
 * change calls it again. The edit form is a shared buffer: selecting a sequence row copies it into
 * the form and into _seleccionado, LeerFormulario turns the form back into a model, and
 * LimpiarFormulario empties both. Validation failures in LeerFormulario are exceptions thrown
 * inside the Ejecutar lambda, so the service is not called when the form is invalid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ComprobantesFiscalesPage : Page
    {
        private readonly FiscalSequenceService _fiscalSequenceService = new();
        private readonly FacturaElectronicaService _facturaElectronicaService = new();
        /// <summary>
        /// This holds the row currently loaded into the form, or null when the form is blank. Its
        /// ComprobanteId goes into the saved model and is used by the activate and deactivate
        /// actions.
        /// </summary>
        private FiscalComprobanteOptionModel? _seleccionado;

        public ComprobantesFiscalesPage()
        {
            InitializeComponent();
            // The form is cleared before the first load, so _seleccionado starts as null and no
            // type is selected.
            LimpiarFormulario();
            CargarComprobantes();
        }

        private void CargarComprobantes()
        {
            SafeActionService.Ejecutar(() =>
            {
                var ventasCaja = _facturaElectronicaService.ObtenerVentasParaFacturacion("", "Todas");

                // Setting ItemsSource to null before reassigning it makes the grid rebind even if
                // the service returns the same list instance.
                DgFacturasCaja.ItemsSource = null;
                DgFacturasCaja.ItemsSource = ventasCaja;
                DgFacturasCaja.Items.Refresh();
                ResetDataGridVisualState(DgFacturasCaja);

                var conNcf = ventasCaja.Count(x => x.TieneNCF);
                var sinNcf = ventasCaja.Count(x => !x.TieneNCF);
                var preparadas = ventasCaja.Count(x => x.Preparada);
                // "Pendientes" counts sales that have an NCF but are not prepared. For example, 5
                // sales with 3 having an NCF, of which 1 is prepared, give Con NCF 3, Sin NCF 2
                // and Pendientes 2.
                var pendientes = ventasCaja.Count(x => x.TieneNCF && !x.Preparada);

                TxtResumenFacturasCaja.Text = $"Ventas Caja: {ventasCaja.Count} | Con NCF: {conNcf} | Sin NCF: {sinNcf} | Preparadas: {preparadas} | Pendientes: {pendientes}";

                var comprobantes = _fiscalSequenceService.ObtenerResumenSecuencias();

                DgComprobantes.ItemsSource = null;
                DgComprobantes.ItemsSource = comprobantes;
                DgComprobantes.Items.Refresh();
                ResetDataGridVisualState(DgComprobantes);

                var activas = comprobantes.Count(x => x.Activo);
                TxtResumenSecuencias.Text = $"{comprobantes.Count} secuencia(s) fiscal(es) | Activas: {activas}";
            }, "Comprobantes fiscales", "No fue posible cargar los comprobantes fiscales o la auditoría de facturas de Caja.", "Verifique las tablas Comprobantes, Ventas, Clientes, VentaDetalles y FacturasElectronicas.", Window.GetWindow(this));
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var comprobante = LeerFormulario();
                // Clearing and reloading happen only after the save returns, so a failed save
                // leaves the user's input in the form.
                _fiscalSequenceService.GuardarComprobante(comprobante);
                LimpiarFormulario();
                CargarComprobantes();

                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Comprobante guardado",
                    "La secuencia fiscal fue registrada correctamente.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            }, "Comprobantes fiscales", "No fue posible guardar la secuencia fiscal.", "Revise el tipo, serie, rango y vencimiento.", Window.GetWindow(this));
        }

        private FiscalComprobanteOptionModel LeerFormulario()
        {
            // The type is the text content of the selected ComboBoxItem. With no selection it
            // becomes empty and the next check rejects it.
            var tipo = (CmbTipo.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() ?? string.Empty;
            // The series is trimmed and upper-cased, so " b01 " is stored as "B01".
            var serie = TxtSerie.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(tipo))
                throw new InvalidOperationException("Debe seleccionar el tipo de secuencia fiscal antes de guardar.");

            if (string.IsNullOrWhiteSpace(serie))
                throw new InvalidOperationException("Debe indicar la serie fiscal. Ejemplo: B01 o B02.");

            // All three sequence values must parse as long after trimming. An empty box fails the
            // parse and raises its own message.
            if (!long.TryParse(TxtInicial.Text.Trim(), out var secuenciaInicial))
                throw new InvalidOperationException("La secuencia inicial es obligatoria y debe ser numérica.");

            if (!long.TryParse(TxtActual.Text.Trim(), out var secuenciaActual))
                throw new InvalidOperationException("La secuencia actual es obligatoria y debe ser numérica.");

            if (!long.TryParse(TxtFinal.Text.Trim(), out var secuenciaFinal))
                throw new InvalidOperationException("La secuencia final es obligatoria y debe ser numérica.");

            if (DpVencimiento.SelectedDate == null)
                throw new InvalidOperationException("Debe indicar la fecha de vencimiento de la secuencia fiscal.");

            // ComprobanteId comes from the selected row, and it is null after the form was
            // cleared.
            return new FiscalComprobanteOptionModel
            {
                ComprobanteId = _seleccionado?.ComprobanteId,
                TipoComprobante = tipo,
                Serie = serie,
                SecuenciaInicial = secuenciaInicial,
                SecuenciaActual = secuenciaActual,
                SecuenciaFinal = secuenciaFinal,
                FechaVencimiento = DpVencimiento.SelectedDate,
                Activo = ChkActivo.IsChecked == true
            };
        }

        private void DgComprobantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When LimpiarFormulario clears the grid selection, this event fires with no model
            // selected and returns here, so the form is not refilled.
            if (DgComprobantes.SelectedItem is not FiscalComprobanteOptionModel comprobante)
                return;

            _seleccionado = comprobante;
            SeleccionarTipo(comprobante.TipoComprobante);
            TxtSerie.Text = comprobante.Serie;
            TxtInicial.Text = comprobante.SecuenciaInicial.ToString();
            TxtActual.Text = comprobante.SecuenciaActual.ToString();
            TxtFinal.Text = comprobante.SecuenciaFinal.ToString();
            DpVencimiento.SelectedDate = comprobante.FechaVencimiento;
            ChkActivo.IsChecked = comprobante.Activo;
        }

        private void SeleccionarTipo(string tipo)
        {
            for (var i = 0; i < CmbTipo.Items.Count; i++)
            {
                // The type text is matched against each item's content while ignoring case.
                if (CmbTipo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Content?.ToString(), tipo, StringComparison.OrdinalIgnoreCase))
                {
                    CmbTipo.SelectedIndex = i;
                    return;
                }
            }

            // An unmatched type falls back to the first item rather than leaving no type selected.
            CmbTipo.SelectedIndex = 0;
        }

        private void BtnNuevo_Click(object sender, RoutedEventArgs e)
        {
            LimpiarFormulario();
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            CambiarEstadoSeleccionado(true);
        }

        private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            CambiarEstadoSeleccionado(false);
        }

        private void CambiarEstadoSeleccionado(bool activo)
        {
            // This check runs before Ejecutar, which makes the null-forgiving operators on the
            // next call hold.
            if (_seleccionado?.ComprobanteId == null)
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione comprobante",
                    "Debe seleccionar una secuencia fiscal.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _fiscalSequenceService.CambiarEstado(_seleccionado!.ComprobanteId!.Value, activo);
                // The reload comes before the clear, so the form ends up blank after the refreshed
                // grid is shown.
                CargarComprobantes();
                LimpiarFormulario();
            }, "Comprobantes fiscales", "No fue posible actualizar el estado de la secuencia.", "Verifique que la secuencia fiscal exista.", Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            CargarComprobantes();
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new FacturacionElectronicaPage());
        }

        private void LimpiarFormulario()
        {
            _seleccionado = null;
            // _seleccionado is set to null first, and clearing the grid selection then fires
            // SelectionChanged, which exits early.
            DgComprobantes.SelectedItem = null;
            CmbTipo.SelectedIndex = -1;
            TxtSerie.Text = string.Empty;
            TxtInicial.Text = string.Empty;
            TxtActual.Text = string.Empty;
            TxtFinal.Text = string.Empty;
            DpVencimiento.SelectedDate = null;
            ChkActivo.IsChecked = false;
        }


        private static void ResetDataGridVisualState(DataGrid dataGrid)
        {
            // The scroll reset is queued at Background priority so it runs after the grid has
            // rebound to its new items. UpdateLayout makes sure the template's visual tree exists
            // before the search.
            dataGrid.Dispatcher.BeginInvoke(new Action(() =>
            {
                dataGrid.UpdateLayout();

                var scrollViewer = BuscarVisualChild<ScrollViewer>(dataGrid);
                // If the grid has no ScrollViewer in its visual tree, nothing is scrolled.
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToTop();
                    scrollViewer.ScrollToLeftEnd();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// This is a depth-first search that checks each child before descending into it, so it
        /// returns the first match in tree order, or null when there is none.
        /// </summary>
        private static T? BuscarVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T item)
                    return item;

                var result = BuscarVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
