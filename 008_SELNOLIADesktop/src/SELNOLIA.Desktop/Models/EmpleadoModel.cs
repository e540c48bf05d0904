/*
 * Holds an employee record with photo bytes, optional birthday parts, links to department,
 * position and user, and pay and commission settings.
 */
namespace SELNOLIA.Desktop.Models;

public class EmpleadoModel
{
    public int EmpleadoId { get; set; }

    public string Nombre { get; set; } = "";

    public string Cedula { get; set; } = "";

    public string Telefono { get; set; } = "";

    public string Correo { get; set; } = "";

    public string Direccion { get; set; } = "";

    public byte[]? Foto { get; set; }

    /// <summary>
    /// Separate flag; nothing here sets it when Foto changes.
    /// </summary>
    public bool FotoModificada { get; set; }

    /// <summary>
    /// No range check on day or month here.
    /// </summary>
    public int? CumpleanosDia { get; set; }

    public int? CumpleanosMes { get; set; }

    public string CumpleanosTexto
    {
        get
        {
            // Both parts are required. With either one missing the text is empty.
            if (!CumpleanosDia.HasValue || !CumpleanosMes.HasValue)
            {
                return "";
            }

            // Zero-pads as day/month: day 5, month 3 gives "05/03".
            return $"{CumpleanosDia:00}/{CumpleanosMes:00}";
        }
    }

    public int? DepartamentoId { get; set; }

    public int? CargoId { get; set; }

    public int? UsuarioId { get; set; }

    public DateTime FechaIngreso { get; set; }

    public decimal SalarioBase { get; set; }

    public bool ComisionActiva { get; set; }

    public decimal PorcentajeComisionVenta { get; set; }

    public bool Activo { get; set; }

    /// <summary>
    /// Falls back to the id when Nombre is blank: id 12 gives "Empleado #12".
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Nombre))
        {
            return Nombre;
        }

        return $"Empleado #{EmpleadoId}";
    }
}
