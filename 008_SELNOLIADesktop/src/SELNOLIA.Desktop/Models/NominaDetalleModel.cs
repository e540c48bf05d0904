/*
 * Data holder for one payroll line per employee; Neto is set directly, not computed here from
 * Salario, Deducciones, Bonificaciones or HorasExtras.
 */
namespace SELNOLIA.Desktop.Models;

public class NominaDetalleModel
{
    public long    NominaDetalleId { get; set; }
    public long    NominaId        { get; set; }
    public int     EmpleadoId      { get; set; }
    public string  Empleado        { get; set; } = "";
    public decimal Salario         { get; set; }
    public decimal Deducciones     { get; set; }
    public decimal Bonificaciones  { get; set; }
    public decimal HorasExtras     { get; set; }
    public decimal Neto            { get; set; }
}
