/*
 * A WPF page for managing clients: it lists them in a grid, lets the user search, create, edit,
 * activate and deactivate them, and opens related pages for the selected client. Selecting a row
 * copies the client into the form and stores its id in _clienteIdSeleccionado. Edit, activate and
 * deactivate read that id, and Limpiar resets it to 0. Save and edit first check the email and
 * whether the personal tax id belongs to another client. They then build a ClienteModel from the
 * trimmed fields, call the service, clear the form and reload the grid. Most button handlers run
 * inside SafeActionService.Ejecutar, passing a module name, an error message, a hint and the owner
 * window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ClientesPage : Page
    {
        private readonly ClienteService _clienteService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        /// <summary>
        /// Id of the client currently loaded in the form, where 0 means none. Edit, activate and
        /// deactivate refuse to act while it is 0 or less. DgClientes_SelectionChanged sets it and
        /// Limpiar clears it.
        /// </summary>
        private int _clienteIdSeleccionado = 0;

        public ClientesPage()
        {
            InitializeComponent();
            // The regional labels are applied before the first load, so the grid shows the
            // profile's column headers from the start.
            AplicarPerfilRegional();
            CargarClientes();
        }

        /// <summary>
        /// Puts the current regional profile's names for the business and personal tax ids on both
        /// the form labels and the grid column headers, so the RNC and Cédula fields show the local
        /// names.
        /// </summary>
        private void AplicarPerfilRegional()
        {
            var profile = _regionalProfileService.ObtenerPerfilActual();
            LblRNC.Text = profile.BusinessTaxIdName;
            LblCedula.Text = profile.PersonalTaxIdName;
            ColRNC.Header = profile.BusinessTaxIdName;
            ColCedula.Header = profile.PersonalTaxIdName;
        }

        /// <summary>
        /// The refresh path passes the default empty filter, while both search paths pass the
        /// trimmed search box text.
        /// </summary>
        private void CargarClientes(string filtro = "")
        {
            DgClientes.ItemsSource = _clienteService.ObtenerClientes(filtro);
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                CargarClientes(TxtBuscar.Text.Trim());
            }, "Clientes", "No fue posible buscar clientes.",
            "Verifique el criterio de búsqueda e intente nuevamente.",
            Window.GetWindow(this));
        }

        /// <summary>
        /// Pressing Enter in the search box runs the same search as the button, but without the
        /// SafeActionService wrapper the button uses.
        /// </summary>
        private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key as handled stops Enter from travelling further up the element tree.
            e.Handled = true;
            CargarClientes(TxtBuscar.Text.Trim());
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The search box is cleared so its text matches the unfiltered list loaded next.
                TxtBuscar.Text = "";
                CargarClientes();
            }, "Clientes", "No fue posible refrescar clientes.", "Intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // A name is required only here; the edit path does not check it.
                if (string.IsNullOrWhiteSpace(TxtNombre.Text))
                {
                    SelnoliaMessageBox.Show("Campos requeridos", "El nombre del cliente es obligatorio.", Window.GetWindow(this));
                    return;
                }

                // A blank email passes this check, because CorreoValido treats the field as
                // optional.
                if (!CorreoValido(TxtCorreo.Text))
                {
                    SelnoliaMessageBox.Show("Correo inválido", "El correo del cliente no tiene un formato válido.", Window.GetWindow(this));
                    TxtCorreo.Focus();
                    return;
                }

                // The returned string is shown as the name of the client that already owns this
                // document. A non-blank value blocks the save, and no client id is excluded when
                // creating.
                var cedulaDuplicada = _clienteService.ObtenerClienteConCedula(TxtCedula.Text.Trim());
                if (!string.IsNullOrWhiteSpace(cedulaDuplicada))
                {
                    SelnoliaMessageBox.Show(
                        _regionalProfileService.ObtenerPerfilActual().PersonalTaxIdName + " duplicado",
                        $"El documento {TxtCedula.Text.Trim()} ya pertenece al cliente '{cedulaDuplicada}'.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    TxtCedula.Focus();
                    return;
                }

                // Credit fields fall back to defaults. Text that cannot be read as a limit gives
                // 0. Day text that is unreadable, zero or negative gives 30, so "-5" becomes 30.
                var cliente = new ClienteModel
                {
                    Nombre = TxtNombre.Text.Trim(),
                    RNC = TxtRNC.Text.Trim(),
                    Cedula = TxtCedula.Text.Trim(),
                    Telefono = TxtTelefono.Text.Trim(),
                    Correo = TxtCorreo.Text.Trim(),
                    Direccion = TxtDireccion.Text.Trim(),
                    CreditoActivo = ChkCreditoActivo.IsChecked == true,
                    LimiteCredito = LeerDecimal(TxtLimiteCredito.Text),
                    DiasCredito = LeerEntero(TxtDiasCredito.Text, 30)
                };

                _clienteService.CrearCliente(cliente);

                // The form is cleared before the reload, so the selection id is back to 0 and the
                // next save is treated as a new client.
                Limpiar();
                CargarClientes();

                SelnoliaMessageBox.Show("Cliente creado", "El cliente fue registrado correctamente.", Window.GetWindow(this));
            }, "Clientes", "No fue posible guardar el cliente.", "Verifique que los datos estén correctos.", Window.GetWindow(this));
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // A client must have been picked in the grid, because the id comes only from the
                // stored selection.
                if (_clienteIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show("Seleccione cliente", "Debe seleccionar un cliente para editar.", Window.GetWindow(this));
                    return;
                }

                if (!CorreoValido(TxtCorreo.Text))
                {
                    SelnoliaMessageBox.Show("Correo inválido", "El correo del cliente no tiene un formato válido.", Window.GetWindow(this));
                    TxtCorreo.Focus();
                    return;
                }

                // The selected id is passed as a second argument, so the duplicate lookup can
                // leave out the client being edited.
                var cedulaDuplicada = _clienteService.ObtenerClienteConCedula(
                    TxtCedula.Text.Trim(),
                    _clienteIdSeleccionado);
                if (!string.IsNullOrWhiteSpace(cedulaDuplicada))
                {
                    SelnoliaMessageBox.Show(
                        _regionalProfileService.ObtenerPerfilActual().PersonalTaxIdName + " duplicado",
                        $"El documento {TxtCedula.Text.Trim()} ya pertenece al cliente '{cedulaDuplicada}'.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    TxtCedula.Focus();
                    return;
                }

                // ClienteId comes from the stored selection rather than from the grid's current
                // item, so the update targets the last client that was selected.
                var cliente = new ClienteModel
                {
                    ClienteId = _clienteIdSeleccionado,
                    Nombre = TxtNombre.Text.Trim(),
                    RNC = TxtRNC.Text.Trim(),
                    Cedula = TxtCedula.Text.Trim(),
                    Telefono = TxtTelefono.Text.Trim(),
                    Correo = TxtCorreo.Text.Trim(),
                    Direccion = TxtDireccion.Text.Trim(),
                    CreditoActivo = ChkCreditoActivo.IsChecked == true,
                    LimiteCredito = LeerDecimal(TxtLimiteCredito.Text),
                    DiasCredito = LeerEntero(TxtDiasCredito.Text, 30)
                };

                _clienteService.ActualizarCliente(cliente);

                Limpiar();
                CargarClientes();

                SelnoliaMessageBox.Show("Cliente actualizado", "El cliente fue actualizado correctamente.", Window.GetWindow(this));
            }, "Clientes", "No fue posible actualizar el cliente.", "Seleccione un cliente válido.", Window.GetWindow(this));
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (_clienteIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show("Seleccione cliente", "Debe seleccionar un cliente.", Window.GetWindow(this));
                    return;
                }

                // Passing true activates the client; the deactivate handler passes false. The form
                // is not cleared here. A reload that leaves no ClienteModel selected keeps the
                // stored id, because SelectionChanged returns early in that case.
                _clienteService.CambiarEstado(_clienteIdSeleccionado, true);
                CargarClientes();
            }, "Clientes", "No fue posible activar el cliente.", "Seleccione un cliente válido.", Window.GetWindow(this));
        }

        private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (_clienteIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show("Seleccione cliente", "Debe seleccionar un cliente.", Window.GetWindow(this));
                    return;
                }

                _clienteService.CambiarEstado(_clienteIdSeleccionado, false);
                CargarClientes();
            }, "Clientes", "No fue posible desactivar el cliente.", "Seleccione un cliente válido.", Window.GetWindow(this));
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            Limpiar();
        }

        private void BtnEstadoCuenta_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The navigation handlers read the grid's SelectedItem directly instead of
                // _clienteIdSeleccionado, so they need a live row selection with a positive id.
                if (DgClientes.SelectedItem is not ClienteModel cliente || cliente.ClienteId <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cliente",
                        "Debe seleccionar un cliente para consultar su estado de cuenta.",
                        Window.GetWindow(this));
                    return;
                }

                // If the page is not hosted by a navigation container, NavigationService is null
                // and nothing happens.
                NavigationService?.Navigate(new EstadoCuentaPage(cliente.ClienteId, cliente.Nombre, true));
            }, "Clientes", "No fue posible abrir el estado de cuenta del cliente.", "Seleccione un cliente válido e intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnFichaComercial_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (DgClientes.SelectedItem is not ClienteModel cliente || cliente.ClienteId <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cliente",
                        "Debe seleccionar un cliente para abrir su ficha comercial.",
                        Window.GetWindow(this));
                    return;
                }

                NavigationService?.Navigate(new TerceroFichaComercialPage(cliente.ClienteId, cliente.Nombre, true));
            }, "Clientes", "No fue posible abrir la ficha comercial del cliente.", "Seleccione un cliente válido e intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnPrecios_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (DgClientes.SelectedItem is not ClienteModel cliente || cliente.ClienteId <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cliente",
                        "Debe seleccionar un cliente para configurar precios especiales.",
                        Window.GetWindow(this));
                    return;
                }

                NavigationService?.Navigate(new ClientePreciosPage(cliente.ClienteId, cliente.Nombre));
            }, "Clientes", "No fue posible abrir los precios especiales.", "Seleccione un cliente válido e intente nuevamente.", Window.GetWindow(this));
        }

        /// <summary>
        /// Copies the selected row into the form. If the selection becomes null, for example
        /// through Limpiar, the method returns early and leaves the fields unchanged.
        /// </summary>
        private void DgClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgClientes.SelectedItem is not ClienteModel cliente)
            {
                return;
            }

            _clienteIdSeleccionado = cliente.ClienteId;
            TxtNombre.Text = cliente.Nombre;
            TxtRNC.Text = cliente.RNC;
            TxtCedula.Text = cliente.Cedula;
            TxtTelefono.Text = cliente.Telefono;
            TxtCorreo.Text = cliente.Correo;
            TxtDireccion.Text = cliente.Direccion;
            ChkCreditoActivo.IsChecked = cliente.CreditoActivo;
            // The limit is shown with two decimals in the current culture, so 1500 becomes
            // "1,500.00" under en-US. The day count uses the invariant culture so that LeerEntero
            // can read it back.
            TxtLimiteCredito.Text = cliente.LimiteCredito.ToString("N2", CultureInfo.CurrentCulture);
            TxtDiasCredito.Text = cliente.DiasCredito.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with the invariant culture first and then with the current culture, using
        /// NumberStyles.Any so that group separators and currency symbols are accepted. Because
        /// invariant is tried first, text that fits both cultures is read the invariant way. For
        /// example, "1,5" becomes 15, since the comma is taken as a group separator.
        /// </summary>
        private static decimal LeerDecimal(string valor)
        {
            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var valorIngles))
            {
                return valorIngles;
            }

            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.CurrentCulture, out var valorCultura))
            {
                return valorCultura;
            }

            // Empty text, or text that neither culture can read, gives 0.
            return 0;
        }

        /// <summary>
        /// Accepts only positive integers in invariant format. "45" returns 45, while "0", "abc" or
        /// an empty string return predeterminado.
        /// </summary>
        private static int LeerEntero(string valor, int predeterminado)
        {
            if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultado)
                || resultado <= 0)
            {
                return predeterminado;
            }

            return resultado;
        }

        private bool CorreoValido(string correo)
        {
            if (string.IsNullOrWhiteSpace(correo))
            {
                return true;
            }

            correo = correo.Trim();
            return correo.Contains("@")
                && correo.Contains(".")
                && !correo.Contains(" ");
        }

        /// <summary>
        /// Returns the form to a blank new-client state. The defaults "0.00" and "30" match the
        /// fallback values of LeerDecimal and LeerEntero. The grid selection is cleared last, and
        /// the SelectionChanged event it raises returns early on null, so the fields stay empty.
        /// </summary>
        private void Limpiar()
        {
            _clienteIdSeleccionado = 0;
            TxtNombre.Text = "";
            TxtRNC.Text = "";
            TxtCedula.Text = "";
            TxtTelefono.Text = "";
            TxtCorreo.Text = "";
            TxtDireccion.Text = "";
            ChkCreditoActivo.IsChecked = false;
            TxtLimiteCredito.Text = "0.00";
            TxtDiasCredito.Text = "30";
            DgClientes.SelectedItem = null;
        }
    }
}
