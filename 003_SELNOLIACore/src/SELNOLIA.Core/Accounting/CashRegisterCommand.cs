/*
 * Carries one cash-register request (Read, Report, Open, Move or Close) and checks it before use.
 * Validate checks the kind, the request identity and the cash id first. It then rejects fields
 * that do not belong to that kind and checks each money amount. For manual moves it also rejects
 * anything shaped like a closing adjustment.
 */
namespace SELNOLIA.Core.Accounting;

public sealed record CashRegisterCommand(
    string Kind,
    Guid RequestId,
    long? CashId = null,
    decimal? OpeningFloat = null,
    decimal? CountedCash = null,
    string? MovementType = null,
    decimal? Amount = null,
    string? Concept = null,
    string? Reference = null)
{
    /// <summary>
    /// Replaces the record's generated ToString so that only Kind is printed, leaving amounts,
    /// concepts and references out of any text output.
    /// </summary>
    public override string ToString() => "CashRegisterCommand { Kind = " + Kind + " }";

    public void Validate()
    {
        if (Kind is not ("Read" or "Report" or "Open" or "Move" or "Close"))
            throw new ArgumentException("Operacion de caja no valida.");
        // Read and Report need no request identity, and the field checks below also require them
        // to leave RequestId empty; every other kind needs a non-empty one.
        if (Kind is not ("Read" or "Report") && RequestId == Guid.Empty)
            throw new ArgumentException("Falta la identidad unica de la solicitud.");
        if (CashId is <= 0)
            throw new ArgumentException("Caja no valida.");

        bool movementFieldsPresent = MovementType is not null || Amount.HasValue
            || Concept is not null || Reference is not null;
        bool invalidReadFields = Kind == "Read"
            && (RequestId != Guid.Empty || OpeningFloat.HasValue || CountedCash.HasValue);
        bool invalidReportFields = Kind == "Report"
            && (RequestId != Guid.Empty || CashId is null || OpeningFloat.HasValue || CountedCash.HasValue);
        // Open starts a new register, so it takes an opening float but no CashId; Move and Close
        // need a CashId, and only Close takes a counted amount.
        bool invalidOpenFields = Kind == "Open"
            && (CashId is not null || OpeningFloat is null || CountedCash is not null);
        bool invalidMoveFields = Kind == "Move"
            && (CashId is null || OpeningFloat is not null || CountedCash is not null);
        bool invalidCloseFields = Kind == "Close"
            && (CashId is null || OpeningFloat is not null || CountedCash is null);

        if (invalidReadFields || invalidReportFields || invalidOpenFields || invalidMoveFields
            || invalidCloseFields || (Kind != "Move" && movementFieldsPresent))
        {
            throw new ArgumentException("Campos incompatibles con la operacion de caja.");
        }

        if (OpeningFloat.HasValue) ValidateMoney(OpeningFloat.Value);
        if (CountedCash.HasValue) ValidateMoney(CountedCash.Value);

        if (Kind == "Move")
        {
            if (MovementType is not ("Entrada" or "Salida") || !Amount.HasValue || Amount.Value <= 0m
                || string.IsNullOrWhiteSpace(Concept) || Concept.Length > 250
                || Concept.Any(char.IsControl)
                || (Reference is not null && (Reference.Length > 120 || Reference.Any(char.IsControl))))
            {
                throw new ArgumentException("Movimiento manual no valido.");
            }
            ValidateMoney(Amount.Value);
            // Blocks manual moves that would be taken for closing adjustments, for example an
            // Entrada with concept 'Sobrante en cierre de caja' and reference 'Sistema: 10 |
            // Contado: 12'.
            if (CashMovementRules.IsClosingAdjustment(MovementType, Concept, Reference ?? ""))
                throw new ArgumentException("El arqueo solo se registra al cerrar la caja.");
        }
    }

    private static void ValidateMoney(decimal value)
    {
        if (value < 0m || value > 9_999_999_999_999_999.99m || decimal.Round(value, 2) != value)
            throw new ArgumentException("El importe debe ser positivo o cero, con un maximo de dos decimales.");
    }
}
