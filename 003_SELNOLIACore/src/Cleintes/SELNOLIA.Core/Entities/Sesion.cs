/*
 * Login session of a user on a named machine and IP; it starts active at local construction time,
 * and FechaFin is null by default.
 */
using System;
using SELNOLIA.Core.Models;

namespace SELNOLIA.Core.Entities;

public class Sesion
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public DateTime FechaInicio { get; set; } = DateTime.Now;
    public DateTime? FechaFin { get; set; }
    public string TokenSesion { get; set; }
    public string NombreEquipo { get; set; }
    public string IP { get; set; }
    public bool Activa { get; set; } = true;
    public Usuario Usuario { get; set; }
}
