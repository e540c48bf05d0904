/*
 * Defines when a cash movement counts as a cash-closing adjustment, once as a SQL filter for
 * queries and once as an in-memory check on plain values.
 */
namespace SELNOLIA.Core.Accounting;

public static class CashMovementRules
{
    public const string AdjustmentSql = """
        (TipoMovimiento = 'AjusteCierre' OR
         (TipoMovimiento IN ('Entrada','Salida') AND ISNULL(Concepto,'') IN ('Sobrante en cierre de caja','Faltante en cierre de caja')
          AND ISNULL(Referencia,'') LIKE 'Sistema: % | Contado: %'))
        """;

    /// <summary>
    /// Matches AdjustmentSql: StartsWith plus Contains mirrors the LIKE pattern, and the caller
    /// must turn a null reference into an empty string, as ISNULL does in SQL.
    /// </summary>
    public static bool IsClosingAdjustment(string type, string concept, string reference) =>
        type == "AjusteCierre"
        || ((type is "Entrada" or "Salida")
            && concept is "Sobrante en cierre de caja" or "Faltante en cierre de caja"
            && reference.StartsWith("Sistema: ", StringComparison.Ordinal)
            && reference.Contains(" | Contado: ", StringComparison.Ordinal));
}
