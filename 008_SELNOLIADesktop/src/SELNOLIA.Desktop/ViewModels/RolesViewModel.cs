/*
 * Role screen state backed only by an in-memory collection. It starts with three fixed roles, and
 * Guardar appends new roles built from the Nombre and Descripcion fields. Nothing here reads from
 * or writes to a database, so added roles exist only as long as this view model instance does.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SELNOLIA.Desktop.Commands;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.ViewModels
{
    public class RolesViewModel : BaseViewModel
    {
        private string _nombre = string.Empty;
        private string _descripcion = string.Empty;

        public ObservableCollection<RolGridModel> Roles { get; set; }

        public string Nombre
        {
            get => _nombre;
            set => SetProperty(ref _nombre, value);
        }

        public string Descripcion
        {
            get => _descripcion;
            set => SetProperty(ref _descripcion, value);
        }

        public ICommand GuardarCommand { get; }

        public RolesViewModel()
        {
            // The seed rows use ids 1 to 3, and Guardar's Count + 1 rule continues from there.
            Roles = new ObservableCollection<RolGridModel>
            {
                new RolGridModel
                {
                    Id = 1,
                    Nombre = "Administrador",
                    Descripcion = "Acceso total",
                    Activo = true
                },
                new RolGridModel
                {
                    Id = 2,
                    Nombre = "Cajero",
                    Descripcion = "Ventas y caja",
                    Activo = true
                },
                new RolGridModel
                {
                    Id = 3,
                    Nombre = "Inventario",
                    Descripcion = "Productos e inventario",
                    Activo = true
                }
            };

            GuardarCommand = new RelayCommand(_ => Guardar());
        }

        private void Guardar()
        {
            // The id comes from the list size: with the three seed rows, the first saved role gets
            // 4 and the next one gets 5.
            Roles.Add(new RolGridModel
            {
                Id = Roles.Count + 1,
                Nombre = Nombre,
                Descripcion = Descripcion,
                Activo = true
            });

            SelnoliaMessageBox.Show(
                "SELNOLIA Enterprise",
                "Rol agregado temporalmente.");

            // The new row already holds the previous values, so resetting the bound fields here
            // empties the form without changing that row.
            Nombre = string.Empty;
            Descripcion = string.Empty;
        }
    }
}
