/*
 * One attendance record for an employee on a date; the entry and exit times are nullable, so a
 * missing clock-in or clock-out stays null.
 */
namespace SELNOLIA.Desktop.Models
{
    public class AsistenciaModel
    {
        public int AsistenciaId { get; set; }

        public int EmpleadoId { get; set; }

        public string Empleado { get; set; } = "";

        public DateTime Fecha { get; set; }

        public TimeSpan? HoraEntrada { get; set; }

        public TimeSpan? HoraSalida { get; set; }

        public string Estado { get; set; } = "";
    }
}
