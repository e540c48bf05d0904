/*
 * Maps a trimmed, case-sensitive payment method to its cash movement: Efectivo gives Entrada,
 * Tarjeta or Transferencia give CobroNoEfectivo, and anything else throws.
 */
using System.Windows;

namespace SELNOLIA.Desktop.Services;

internal class SafeExecutor
{
}

public static class SalePaymentAccounting
{
    public static string CollectionMovement(string method)
    {
        return method.Trim() switch
        {
            "Efectivo" => "Entrada",
            "Tarjeta" or "Transferencia" => "CobroNoEfectivo",
            _ => throw new InvalidOperationException(
                "El medio de pago requiere un desglose verificado antes de confirmar la venta.")
        };
    }
}
