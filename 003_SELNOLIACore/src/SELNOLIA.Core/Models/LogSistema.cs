namespace SELNOLIA.Core.Models;

/// <summary>
/// LogSistema representa la licencia, actividad o registro del sistema.
/// Mantiene la identidad, fechas y estado para apoyar la operación diaria.
/// </summary>
public class LogSistema
{
    /// <summary>
    /// LogSistemaId guarda el identificador interno del registro.
    /// Este dato sirve para ubicar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long LogSistemaId { get; set; }

    /// <summary>
    /// Fecha guarda la fecha de la operación.
    /// Se emplea para los filtros, el criterio de orden y la cronología de la operación.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Nivel guarda el nivel del registro.
    /// Se usa para mostrar la información y para ordenar o filtrar su uso en la operación.
    /// </summary>
    public string Nivel { get; set; } = string.Empty;

    /// <summary>
    /// Modulo guarda el módulo del registro.
    /// Este dato se integra en consultas, filtros y cálculos según el proceso.
    /// </summary>
    public string Modulo { get; set; } = string.Empty;

    /// <summary>
    /// Mensaje guarda el mensaje del registro.
    /// Se usa en grillas, búsquedas, impresiones y formularios cuando el proceso lo requiere.
    /// </summary>
    public string Mensaje { get; set; } = string.Empty;

    /// <summary>
    /// DetalleTecnico guarda el detalle técnico del registro.
    /// Este dato se incorpora en consultas, filtros y cálculos según el proceso.
    /// </summary>
    public string DetalleTecnico { get; set; } = string.Empty;

    /// <summary>
    /// Equipo guarda el equipo del registro.
    /// Se presenta en la interfaz y se aprovecha en las consultas, criterios de orden, soportes y filtros.
    /// </summary>
    public string Equipo { get; set; } = string.Empty;
}
