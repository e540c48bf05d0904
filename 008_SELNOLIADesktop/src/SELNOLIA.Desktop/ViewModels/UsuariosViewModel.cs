/*
 * User screen state over an in-memory collection that starts with one demo account. The form
 * fields Nombre, Usuario and Correo feed Guardar and Editar, and UsuarioSeleccionado is the target
 * of Editar and Eliminar. Limpiar resets the form and the selection and runs after both a save and
 * a delete; NuevoCommand and LimpiarCommand both call it. Changes stay in memory and are announced
 * with a message box.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SELNOLIA.Desktop.Commands;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.ViewModels
{
    public class UsuariosViewModel : BaseViewModel
    {
        private string _nombre = string.Empty;
        private string _usuario = string.Empty;
        private string _correo = string.Empty;
        /// <summary>
        /// This is the same default that Limpiar restores, so the form looks the same on first load
        /// and after clearing.
        /// </summary>
        private string _rol = "Administrador";

        private UsuarioGridModel? _usuarioSeleccionado;

        public ObservableCollection<UsuarioGridModel> Usuarios { get; set; }

        public string Nombre
        {
            get => _nombre;
            set => SetProperty(ref _nombre, value);
        }

        public string Usuario
        {
            get => _usuario;
            set => SetProperty(ref _usuario, value);
        }

        public string Correo
        {
            get => _correo;
            set => SetProperty(ref _correo, value);
        }

        public string Rol
        {
            get => _rol;
            set => SetProperty(ref _rol, value);
        }

        public UsuarioGridModel? UsuarioSeleccionado
        {
            get => _usuarioSeleccionado;
            set => SetProperty(ref _usuarioSeleccionado, value);
        }

        public ICommand NuevoCommand { get; }
        public ICommand GuardarCommand { get; }
        public ICommand EditarCommand { get; }
        public ICommand EliminarCommand { get; }
        public ICommand LimpiarCommand { get; }

        public UsuariosViewModel()
        {
            Usuarios = new ObservableCollection<UsuarioGridModel>();

            NuevoCommand =
                new RelayCommand(_ => Limpiar());

            GuardarCommand =
                new RelayCommand(_ => Guardar());

            EditarCommand =
                new RelayCommand(_ => Editar());

            EliminarCommand =
                new RelayCommand(_ => Eliminar());

            LimpiarCommand =
                new RelayCommand(_ => Limpiar());

            // Runs after every command is created and seeds the single demo row the list starts
            // with.
            CargarDatosDemo();
        }

        private void CargarDatosDemo()
        {
            Usuarios.Add(new UsuarioGridModel
            {
                Nombre = "Administrador General",
                UsuarioLogin = "admin",
                Correo = "admin@empresa.example",
                Activo = true
            });
        }

        /// <summary>
        /// Adds a new row from the current fields without checking whether the login already
        /// exists, then clears the form so the next entry starts empty.
        /// </summary>
        private void Guardar()
        {
            Usuarios.Add(new UsuarioGridModel
            {
                Nombre = Nombre,
                UsuarioLogin = Usuario,
                Correo = Correo,
                Activo = true
            });

            SelnoliaMessageBox.Show(
                "SELNOLIA Enterprise",
                "Usuario agregado temporalmente.");

            Limpiar();
        }

        private void Editar()
        {
            // Editing needs a selected row; without one, the method shows a prompt and changes
            // nothing.
            if (UsuarioSeleccionado == null)
            {
                SelnoliaMessageBox.Show(
                    "SELNOLIA Enterprise",
                    "Seleccione un usuario.");

                return;
            }

            // Writes the form values onto the selected object in place, so the same instance
            // inside Usuarios changes. Empty fields overwrite the row's values with empty strings.
            UsuarioSeleccionado.Nombre = Nombre;
            UsuarioSeleccionado.UsuarioLogin = Usuario;
            UsuarioSeleccionado.Correo = Correo;

            // Unlike Guardar and Eliminar, editing keeps the form values and the selection
            // afterwards.
            SelnoliaMessageBox.Show(
                "SELNOLIA Enterprise",
                "Usuario editado temporalmente.");
        }

        private void Eliminar()
        {
            if (UsuarioSeleccionado == null)
            {
                SelnoliaMessageBox.Show(
                    "SELNOLIA Enterprise",
                    "Seleccione un usuario.");

                return;
            }

            // Removes the exact selected instance by reference, then Limpiar clears the selection
            // that now points to a removed row.
            Usuarios.Remove(UsuarioSeleccionado);

            Limpiar();
        }

        private void Limpiar()
        {
            Nombre = string.Empty;
            Usuario = string.Empty;
            Correo = string.Empty;
            Rol = "Administrador";

            // With the selection set to null, a following Editar or Eliminar prompts for a
            // selection again.
            UsuarioSeleccionado = null;
        }
    }
}
