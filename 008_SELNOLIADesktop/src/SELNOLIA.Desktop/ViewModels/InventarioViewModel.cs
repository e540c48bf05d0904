/*
 * Provides the inventory grid with a bindable collection seeded with one sample product. Its stock
 * of zero is below its minimum of five, and it has no expiry date.
 */
using System.Collections.ObjectModel;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.ViewModels;

public class InventarioViewModel : BaseViewModel
{
    public ObservableCollection<ProductoGridModel> Productos { get; set; }

    public InventarioViewModel()
    {
        Productos = new ObservableCollection<ProductoGridModel>
        {
            new ProductoGridModel
            {
                ProductoId = 1,
                Codigo = "PROD-0001",
                CodigoBarra = "TRI-PROD-00000001",
                Nombre = "Producto de prueba",
                Categoria = "General",
                Existencia = 0,
                ExistenciaMinima = 5,
                Precio = 0,
                FechaVencimiento = null
            }
        };
    }
}
