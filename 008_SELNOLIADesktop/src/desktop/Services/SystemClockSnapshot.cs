/*
 * Value-equal record pairing a DateTime, FechaHora, with a string, Origen.
 */
namespace SELNOLIA.Desktop.Services;

public sealed record SystemClockSnapshot(DateTime FechaHora, string Origen);
