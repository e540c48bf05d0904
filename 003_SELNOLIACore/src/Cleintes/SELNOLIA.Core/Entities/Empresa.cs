/*
 * Company profile with fiscal identity, contact data, a default tax rate, and currency, country
 * and culture settings. The locale strings default to Dominican Republic values, so a new instance
 * is ready for that country without further setup. The other strings default to empty, never null.
 */
using System;

namespace SELNOLIA.Core.Entities;

public class Empresa
{
    public int EmpresaId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string RNC { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public decimal ImpuestoPorDefecto { get; set; }
    
    // NUEVAS PROPIEDADES PARA MULTI-PAÍS
    public string Moneda { get; set; } = "DOP";
    public string PaisCodigo { get; set; } = "DO";
    public string PaisNombre { get; set; } = "República Dominicana";
    public string SimboloMoneda { get; set; } = "RD$";
    public string NombreImpuesto { get; set; } = "ITBIS";
    public string NombreIdentificacionFiscal { get; set; } = "RNC";
    public string Cultura { get; set; } = "es-DO"; // Para formato de números y fechas
    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// Set from the local clock when the object is constructed, unless a caller overwrites it.
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
