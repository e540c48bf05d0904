/*
 * Rows for payroll runs, the payments recorded against a run, and employee vacations.
 */
namespace SELNOLIA.Desktop.Models;

public class NominaModel
{
    public long NominaId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Null when the payroll run has no payment date.
    /// </summary>
    public DateTime? FechaPago { get; set; }
    public decimal TotalBruto { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal TotalBonificaciones { get; set; }
    public decimal TotalNeto { get; set; }
    public decimal TotalPagado { get; set; }
    /// <summary>
    /// SaldoPendiente is a stored value; this class does not derive it from TotalNeto and
    /// TotalPagado.
    /// </summary>
    public decimal SaldoPendiente { get; set; }
    public int Empleados { get; set; }
    public string Estado { get; set; } = "";
}

public class NominaPagoModel
{
    public long PagoNominaId { get; set; }
    /// <summary>
    /// NominaId ties the payment to its payroll run.
    /// </summary>
    public long NominaId { get; set; }
    public decimal Monto { get; set; }
    public string MetodoPago { get; set; } = "";
    public string Referencia { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Usuario { get; set; } = "";
}

public class VacacionModel
{
    public long VacacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = "";
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Dias is stored as given, not computed from FechaInicio and FechaFin.
    /// </summary>
    public int Dias { get; set; }
    public string Estado { get; set; } = "";
}
