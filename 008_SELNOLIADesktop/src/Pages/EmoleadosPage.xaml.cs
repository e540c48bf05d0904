/*
 * Code-behind for a WPF page that lists employees in a grid and edits them in a form with
 * department, position and user combos and an optional photo. The constructor fills the combos and
 * the grid. Selecting a row copies that employee into the form and records its id. Saving reads
 * the form back into an EmpleadoModel, validates it, and creates or updates depending on that id.
 * Three fields shared by the handlers carry the selection and the photo state, and Limpiar resets
 * all of them. Search, refresh, save, edit, activate and deactivate run inside
 * SafeActionService.Ejecutar, which is given a title, an error message, a hint and the owning
 * window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class EmpleadosPage : Page
{
    /// <summary>
    /// Id of the employee loaded into the form; 0 means none. Any value above 0 makes Guardar
    /// update instead of create. It is set by grid selection and reset to 0 by Limpiar.
    /// </summary>
    private int _empleadoIdSeleccionado = 0;
    /// <summary>
    /// Photo bytes currently shown in the form; null means no photo. The value is copied into the
    /// model on save.
    /// </summary>
    private byte[]? _foto;
    /// <summary>
    /// True only after the user loads or removes a photo. It lets the model tell an untouched photo
    /// apart from one the user changed or removed.
    /// </summary>
    private bool _fotoModificada;

    /// <summary>
    /// Each page instance creates its own service objects, and every load and save below goes
    /// through them.
    /// </summary>
    private readonly EmpleadoService _empleadoService = new();
    private readonly DepartamentoService _departamentoService = new();
    private readonly CargoService _cargoService = new();
    private readonly UserService _userService = new();

    public EmpleadosPage()
    {
        InitializeComponent();

        CargarCombos();
        CargarEmpleados();
    }

    private void CargarCombos()
    {
        CmbDepartamento.ItemsSource = _departamentoService.ObtenerDepartamentosActivos();
        CmbCargo.ItemsSource = _cargoService.ObtenerCargosActivos();

        // Users are requested with an empty filter and then narrowed to active ones here. ToList
        // makes the combo hold a fixed list.
        CmbUsuario.ItemsSource = _userService.ObtenerUsuarios("")
            .Where(x => x.Activo)
            .ToList();
    }

    /// <summary>
    /// Search passes the trimmed box text; refresh and the post-save reload pass nothing, so the
    /// default empty filter is used.
    /// </summary>
    private void CargarEmpleados(string filtro = "")
    {
        DgEmpleados.ItemsSource = _empleadoService.ObtenerEmpleados(filtro);
    }

    /// <summary>
    /// Tries the invariant culture first and then the current culture, falling back to 0. For
    /// example, "1,250.75" gives 1250.75 on the first attempt, while "abc" fails both and gives 0.
    /// Because of the fallback, validation never sees a parse error, and a blank salary arrives as
    /// 0.
    /// </summary>
    private decimal LeerDecimal(string valor)
    {
        if (decimal.TryParse(
            valor,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal invariant))
        {
            return invariant;
        }

        if (decimal.TryParse(
            valor,
            NumberStyles.Any,
            CultureInfo.CurrentCulture,
            out decimal current))
        {
            return current;
        }

        return 0m;
    }

    /// <summary>
    /// Returns null when nothing is selected. Otherwise Convert.ToInt32 turns the selected value
    /// into an id and throws if the value is not convertible.
    /// </summary>
    private int? LeerComboId(ComboBox combo)
    {
        if (combo.SelectedValue == null)
            return null;

        return Convert.ToInt32(combo.SelectedValue);
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () => CargarEmpleados(TxtBuscar.Text.Trim()),
            "Empleados",
            "No fue posible buscar empleados.",
            "Verifique el criterio de búsqueda e intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // The search box is cleared so the reloaded grid is unfiltered. The combos are
                // reloaded too, so newly added departments, positions or users appear.
                TxtBuscar.Text = "";
                CargarCombos();
                CargarEmpleados();
            },
            "Empleados",
            "No fue posible refrescar la lista de empleados.",
            "Intente nuevamente en unos segundos.",
            Window.GetWindow(this));
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // The create-or-update decision lives in GuardarEmpleadoDesdeFormulario, so this button
        // also updates when a row is selected.
        SafeActionService.Ejecutar(
            () => GuardarEmpleadoDesdeFormulario(),
            "Empleados",
            "No fue posible guardar el empleado.",
            "Si seleccionó un empleado existente, SELNOLIA debe actualizarlo automáticamente. Verifique los campos requeridos e intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // Unlike Guardar, this path never creates; with no row selected it only warns.
                if (_empleadoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione empleado",
                        "Debe seleccionar un empleado para editar. Si desea crear uno nuevo, complete los datos y presione Guardar.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                var empleado = LeerEmpleadoFormulario(_empleadoIdSeleccionado);

                if (!ValidarEmpleado(empleado))
                    return;

                _empleadoService.ActualizarEmpleado(empleado);

                Limpiar();
                CargarEmpleados();

                SelnoliaMessageBox.Show(
                    "Empleado actualizado",
                    "El empleado fue actualizado correctamente.",
                    Window.GetWindow(this));
            },
            "Empleados",
            "No fue posible actualizar el empleado.",
            "Seleccione un empleado válido y verifique los datos.",
            Window.GetWindow(this));
    }

    /// <summary>
    /// Validation runs first, and a failure leaves the form untouched for correction. Both branches
    /// clear the form before reloading the grid, so the next save starts as a new employee.
    /// </summary>
    private void GuardarEmpleadoDesdeFormulario()
    {
        var empleado = LeerEmpleadoFormulario(_empleadoIdSeleccionado);

        if (!ValidarEmpleado(empleado))
            return;

        // A positive id comes only from a grid selection, so this branch updates that employee.
        if (_empleadoIdSeleccionado > 0)
        {
            _empleadoService.ActualizarEmpleado(empleado);

            Limpiar();
            CargarEmpleados();

            SelnoliaMessageBox.Show(
                "Empleado actualizado",
                "El empleado seleccionado fue actualizado correctamente.",
                SelnoliaMessageType.Success,
                Window.GetWindow(this));

            return;
        }

        _empleadoService.CrearEmpleado(empleado);

        Limpiar();
        CargarEmpleados();

        SelnoliaMessageBox.Show(
            "Empleado creado",
            "El empleado fue registrado correctamente.",
            SelnoliaMessageType.Success,
            Window.GetWindow(this));
    }

    /// <summary>
    /// Joins the day and month boxes as "day/month" for EmployeeBirthday.Parse, whose first and
    /// second tuple items become day and month. For example, "5" and "12" become "5/12". When both
    /// boxes are empty, the parser gets "". When only the day is filled, it gets "5/".
    /// </summary>
    private EmpleadoModel LeerEmpleadoFormulario(int empleadoId = 0)
    {
        var cumpleanosTexto = TxtCumpleanosDia.Text.Trim();
        var mesTexto = TxtCumpleanosMes.Text.Trim();
        var cumpleanos = EmployeeBirthday.Parse(
            cumpleanosTexto.Length == 0 && mesTexto.Length == 0
                ? ""
                : cumpleanosTexto + "/" + mesTexto);

        // Photo data comes from the page fields, not from a control, so a photo that was never
        // loaded stays null with FotoModificada false.
        return new EmpleadoModel
        {
            CumpleanosDia = cumpleanos.Item1,
            CumpleanosMes = cumpleanos.Item2,
            EmpleadoId = empleadoId,
            Foto = _foto,
            FotoModificada = _fotoModificada,
            Nombre = TxtNombre.Text.Trim(),
            Cedula = TxtCedula.Text.Trim(),
            Telefono = TxtTelefono.Text.Trim(),
            Correo = TxtCorreo.Text.Trim(),
            Direccion = TxtDireccion.Text.Trim(),

            DepartamentoId = LeerComboId(CmbDepartamento),
            CargoId = LeerComboId(CmbCargo),
            UsuarioId = LeerComboId(CmbUsuario),

            SalarioBase = LeerDecimal(TxtSalarioBase.Text),
            ComisionActiva = ChkComisionActiva.IsChecked == true,
            PorcentajeComisionVenta = LeerDecimal(TxtPorcentajeComision.Text)
        };
    }

    /// <summary>
    /// Checks run in a fixed order: name, department, position, salary, commission range, then
    /// linked user. The first failure shows a warning, focuses the matching control and returns
    /// false, so only one problem is reported per attempt.
    /// </summary>
    private bool ValidarEmpleado(EmpleadoModel empleado)
    {
        if (string.IsNullOrWhiteSpace(empleado.Nombre))
        {
            SelnoliaMessageBox.Show(
                "Nombre requerido",
                "El nombre del empleado es obligatorio.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            TxtNombre.Focus();
            return false;
        }

        if (!empleado.DepartamentoId.HasValue)
        {
            SelnoliaMessageBox.Show(
                "Departamento requerido",
                "Seleccione el departamento del empleado antes de guardar.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            CmbDepartamento.Focus();
            return false;
        }

        if (!empleado.CargoId.HasValue)
        {
            SelnoliaMessageBox.Show(
                "Cargo requerido",
                "Seleccione el cargo del empleado antes de guardar.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            CmbCargo.Focus();
            return false;
        }

        if (empleado.SalarioBase < 0m)
        {
            SelnoliaMessageBox.Show(
                "Salario inválido",
                "El salario base no puede ser negativo.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            TxtSalarioBase.Focus();
            return false;
        }

        // Both bounds are inclusive: 100 passes, 100.01 fails. This range is checked even when
        // commission is off.
        if (empleado.PorcentajeComisionVenta < 0m || empleado.PorcentajeComisionVenta > 100m)
        {
            SelnoliaMessageBox.Show(
                "Comisión inválida",
                "El porcentaje de comisión debe estar entre 0 y 100.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            TxtPorcentajeComision.Focus();
            return false;
        }

        // A user link is required only when commission is active; otherwise the user combo may
        // stay empty.
        if (empleado.ComisionActiva)
        {
            if (!empleado.UsuarioId.HasValue)
            {
                SelnoliaMessageBox.Show(
                    "Usuario requerido",
                    "Para activar comisión debe enlazar el empleado con su usuario vendedor.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                CmbUsuario.Focus();
                return false;
            }
        }

        return true;
    }

    private void BtnActivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // Activation needs a row selected; Limpiar and saving reset the id to 0.
                if (_empleadoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione empleado",
                        "Debe seleccionar un empleado para activar.",
                        Window.GetWindow(this));
                    return;
                }

                _empleadoService.CambiarEstado(_empleadoIdSeleccionado, true);
                CargarEmpleados();
            },
            "Empleados",
            "No fue posible activar el empleado.",
            "Seleccione un empleado válido e intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                if (_empleadoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione empleado",
                        "Debe seleccionar un empleado para desactivar.",
                        Window.GetWindow(this));
                    return;
                }

                _empleadoService.CambiarEstado(_empleadoIdSeleccionado, false);
                CargarEmpleados();
            },
            "Empleados",
            "No fue posible desactivar el empleado.",
            "Seleccione un empleado válido e intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        Limpiar();
    }

    private void DgEmpleados_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem to null in Limpiar raises this event with no item. The early return
        // keeps the just-cleared form from being refilled.
        if (DgEmpleados.SelectedItem is not EmpleadoModel empleado)
            return;

        _empleadoIdSeleccionado = empleado.EmpleadoId;
        // The previous photo is cleared and shown as the silhouette before fetching. If the fetch
        // fails, the form then shows no photo rather than another employee's.
        _foto = null;
        _fotoModificada = false;
        MostrarFoto();
        SafeActionService.Ejecutar(
            () =>
            {
                _foto = _empleadoService.ObtenerFoto(empleado.EmpleadoId);
                MostrarFoto();
            },
            "Empleados",
            "No fue posible cargar la foto del empleado.",
            "Verifique los permisos de RRHH y las actualizaciones SQL.",
            Window.GetWindow(this));

        TxtNombre.Text = empleado.Nombre;
        // "00" pads single digits, so 7 becomes "07". A null birthday part becomes an empty box.
        TxtCumpleanosDia.Text = empleado.CumpleanosDia?.ToString("00", CultureInfo.InvariantCulture) ?? "";
        TxtCumpleanosMes.Text = empleado.CumpleanosMes?.ToString("00", CultureInfo.InvariantCulture) ?? "";
        TxtCedula.Text = empleado.Cedula;
        TxtTelefono.Text = empleado.Telefono;
        TxtCorreo.Text = empleado.Correo;
        TxtDireccion.Text = empleado.Direccion;

        // Written in invariant format, so 1500 becomes "1500.00". LeerDecimal's invariant attempt
        // reads it back unchanged.
        TxtSalarioBase.Text = empleado.SalarioBase.ToString("0.00", CultureInfo.InvariantCulture);
        TxtPorcentajeComision.Text =
            empleado.PorcentajeComisionVenta.ToString("0.00", CultureInfo.InvariantCulture);

        ChkComisionActiva.IsChecked = empleado.ComisionActiva;

        // Assigning the nullable ids selects the matching combo item; a null id leaves the combo
        // without a selection.
        CmbDepartamento.SelectedValue = empleado.DepartamentoId;
        CmbCargo.SelectedValue = empleado.CargoId;
        CmbUsuario.SelectedValue = empleado.UsuarioId;
    }

    /// <summary>
    /// Resetting the id to 0 switches Guardar back to creating. The photo fields are reset so an
    /// unsaved photo does not carry over.
    /// </summary>
    private void Limpiar()
    {
        _empleadoIdSeleccionado = 0;
        _foto = null;
        _fotoModificada = false;
        MostrarFoto();

        TxtNombre.Text = "";
        TxtCumpleanosDia.Text = "";
        TxtCumpleanosMes.Text = "";
        TxtCedula.Text = "";
        TxtTelefono.Text = "";
        TxtCorreo.Text = "";
        TxtDireccion.Text = "";
        TxtSalarioBase.Text = "";
        // Commission starts at "0.00" while salary starts blank; LeerDecimal reads the blank as 0.
        TxtPorcentajeComision.Text = "0.00";
        ChkComisionActiva.IsChecked = false;

        CmbDepartamento.SelectedIndex = -1;
        CmbCargo.SelectedIndex = -1;
        CmbUsuario.SelectedIndex = -1;

        DgEmpleados.SelectedItem = null;
    }

    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new RRHHPage());
    }

    /// <summary>
    /// The image, the placeholder silhouette and the remove button are all driven by whether _foto
    /// is null, so call this after every change to _foto.
    /// </summary>
    private void MostrarFoto()
    {
        ImgFotoEmpleado.Source = _foto == null
            ? null
            : EmpleadoFotoService.Mostrar(_foto);
        FotoSilueta.Visibility = _foto == null ? Visibility.Visible : Visibility.Collapsed;
        BtnQuitarFoto.IsEnabled = _foto != null;
    }

    private void BtnCargarFoto_Click(object sender, RoutedEventArgs e)
    {
        // Only one JPG or PNG file can be picked, and it must exist.
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Foto del empleado",
            Filter = "Fotos JPG o PNG|*.jpg;*.jpeg;*.png",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; cancelling or closing the dialog leaves the current
        // photo unchanged.
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // _foto is assigned only when CargarArchivo succeeds, so a failure keeps the previous
        // photo. The listed exception types produce a warning with the exception's message, and
        // any other type propagates.
        try
        {
            _foto = EmpleadoFotoService.CargarArchivo(dialogo.FileName);
            _fotoModificada = true;
            MostrarFoto();
        }
        catch (Exception ex) when (
            ex is System.IO.IOException or
            UnauthorizedAccessException or
            InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
            SelnoliaMessageBox.Show(
                "Foto no valida",
                ex.Message,
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
        }
    }

    private void BtnQuitarFoto_Click(object sender, RoutedEventArgs e)
    {
        // Removal still sets the modified flag, so a later save carries a null photo marked as
        // changed instead of an untouched one.
        _foto = null;
        _fotoModificada = true;
        MostrarFoto();
    }
}
