/*
 * Data holder for a licence record; activation time is nullable, while expiration is not and stays
 * DateTime.MinValue unless assigned.
 */
using System;

namespace SELNOLIA.Desktop.Models;

public class LicenciaModel
{
    public int       LicenciaId      { get; set; }
    public string    Serial          { get; set; } = "";
    public string    TipoLicencia    { get; set; } = "";
    public string    Estado          { get; set; } = "";
    public DateTime? FechaActivacion { get; set; }
    public DateTime  FechaExpiracion { get; set; }
    public string    FirmaDigital    { get; set; } = "";
}
