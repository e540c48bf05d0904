/*
 * Resolves what a user typed in a sale screen into a product. It tries an exact lookup first, and
 * only for free text does it open a search dialog owned by the given window.
 */
using System;
using System.Linq;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

public static class ProductSelectionService
{
    /// <summary>
    /// Products without a stored code get one generated from their ProductoId.
    /// </summary>
    public static string CodeOf(ProductModel product) => string.IsNullOrWhiteSpace(product.Codigo) ? new BarcodeService().GenerarCodigoBarraProducto(product.ProductoId) : product.Codigo;

    public static ProductModel? Select(SELNOLIA.Desktop.Services.ProductService service, System.Windows.Window owner, string query)
    {
        var trimmed = query.Trim();
        if (trimmed.Length == 0) return null;
        var exact = service.BuscarParaVenta(trimmed);
        if (exact != null) return exact;
        // Pure digits or the TRP-/TRI- prefixes are treated as codes. A failed exact lookup then
        // returns null instead of opening the search dialog.
        if (trimmed.All(char.IsDigit) || trimmed.StartsWith("TRP-", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("TRI-", StringComparison.OrdinalIgnoreCase)) return null;
        var selector = new BuscarProductoWindow(trimmed) { Owner = owner };
        // Cancelling or closing the dialog gives null, the same as finding nothing.
        return selector.ShowDialog() == true ? selector.ProductoSeleccionado : null;
    }
}
