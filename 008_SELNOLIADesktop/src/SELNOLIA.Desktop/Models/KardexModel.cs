/*
 * Plain data holder for one movement row of a product: movement type, reference, quantities in and
 * out, prior and new quantity, user and timestamp.
 */
using System;

namespace SELNOLIA.Desktop.Models;

public class KardexModel
{
    public long    KardexId          { get; set; }
    public int     ProductoId        { get; set; }
    /// <summary>
    /// Text fields default to empty so they are non-null after construction.
    /// </summary>
    public string  TipoMovimiento    { get; set; } = "";
    public string  Referencia        { get; set; } = "";
    public decimal Entrada           { get; set; }
    public decimal Salida            { get; set; }
    public decimal ExistenciaAnterior{ get; set; }
    public decimal ExistenciaNueva   { get; set; }
    public int     UsuarioId         { get; set; }
    public DateTime Fecha            { get; set; }
}
