/*
 * Immutable record carrying a password recovery outcome and its message.
 */
using System;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Only Exito and Mensaje are required; the rest default to null.
/// </summary>
public record PasswordRecoveryResult(
    bool Exito,
    string Mensaje,
    string? CodigoSolicitud = null,
    DateTime? BloqueadoHasta = null,
    string? CorreoDestino = null);
