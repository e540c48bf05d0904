namespace SELNOLIA.Core.Models;

/// <summary>
/// Categoria representa la entidad o registro administrado por la aplicación (tabla Categorias).
/// </summary>
public class Categoria
{
    public int CategoriaId { get; set; }
}
