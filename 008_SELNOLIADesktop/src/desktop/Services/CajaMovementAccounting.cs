using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

internal static class CajaMovementAccounting
{
    // Old records may not carry the structured Tipo yet; keep the text fallback alongside it.
    internal const string AdjustmentSql = @"(TipoMovimiento = 'AjusteCierre' OR
 (TipoMovimiento IN ('Entrada','Salida') AND ISNULL(Concepto,'') IN ('Sobrante en cierre de caja','Faltante en cierre de caja')
  AND ISNULL(Referencia,'') LIKE 'Sistema: % | Contado: %'))";

    internal static bool IsClosingAdjustment(CajaMovimientoModel movement)
        => SELNOLIA.Core.Accounting.CashMovementRules.IsClosingAdjustment(
            movement.Tipo,
            movement.Concepto,
            movement.Referencia);
}
