namespace SELNOLIA.Desktop.Models;

/// <summary>Politica simple de devolucion por empresa configurada desde el POS.</summary>
public sealed record CompanyReturnPolicy
{
    public List<ReturnRule> Rules { get; init; } = [];

    /// <summary>ID (Politica apuntada).</summary>
    public long PolicyId { get; init; }

    /// <summary>ID (Empresa propietaria).</summary>
    public int CompanyId { get; init; }

    /// <summary>Version (control optimista).</summary>
    public int Version { get; init; }

    /// <summary>Indica si acepta devoluciones.</summary>
    public bool AcceptReturns { get; init; }

    /// <summary>Dias maximos para devolver.</summary>
    public int Days { get; init; } = 15;

    /// <summary>Indica si permite devolucion parcial.</summary>
    public bool AllowPartial { get; init; }

    /// <summary>Indica si exige autorizacion administrativa cuando corresponda.</summary>
    public bool RequireAuthorization { get; init; } = true;

    /// <summary>Condiciones que si admite la empresa.</summary>
    public string AllowedItems { get; init; } = "";

    /// <summary>Condiciones que no admite la empresa.</summary>
    public string ExcludedItems { get; init; } = "";

    /// <summary>Texto breve para recibo o ticket.</summary>
    public string ReceiptText { get; init; } = "";

    /// <summary>Fecha creada utc.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>Ejecuta Validate.</summary>
    public void Validate()
    {
        if (CompanyId <= 0)
        {
            throw new ArgumentException("Guarde primero los datos de la empresa.");
        }

        if (Days is < 0 or > 3650)
        {
            throw new ArgumentException("El plazo debe ser un numero entero entre 0 y 3650 dias.");
        }

        if (AllowedItems.Length > 2000 || ExcludedItems.Length > 2000)
        {
            throw new ArgumentException("Las condiciones admiten hasta 2000 caracteres por campo.");
        }

        if (string.IsNullOrWhiteSpace(ReceiptText) || ReceiptText.Length > 1000)
        {
            throw new ArgumentException("Escriba las condiciones para el recibo, hasta 1000 caracteres.");
        }

        if (Version < 0)
        {
            throw new ArgumentException("La version de la politica no es valida.");
        }
    }
}
