/*
 * Audit record of one user action, with module, action, affected table and record; Fecha defaults
 * to local time at construction.
 */
using System;
using SELNOLIA.Core.Models;

namespace SELNOLIA.Core.Entities;

public class AuditoriaEvento
{
    public long Id { get; set; }
    /// <summary>
    /// Nullable, so an event can be stored without a user.
    /// </summary>
    public int? UsuarioId { get; set; }
    public string Modulo { get; set; } = string.Empty;
    public string Accion { get; set; } = string.Empty;
    public string Descripcion { get; set; }
    public string TablaAfectada { get; set; }
    public string RegistroId { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string IP { get; set; }
    public Usuario Usuario { get; set; }
}
