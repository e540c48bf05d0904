namespace SELNOLIA.Core.Inventory;

/// <summary>Filas por pagina de la consulta remota de ventas (SalesReadQuery admite hasta 200).</summary>
public static class SalesReadPage
{
    public const int PageSize = 100;
}
