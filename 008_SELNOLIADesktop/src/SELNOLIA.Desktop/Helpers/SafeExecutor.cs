/*
 * Runs an action and catches any exception, then registers it with IncidentService to get a folio
 * and shows that folio in SelnoliaIncidentBox. The exception is not rethrown, so the caller
 * carries on after the call.
 */
using System;
using System.Windows;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Helpers;

public static class SafeExecutor
{
    public static void Run(Action action, string modulo, string posibleCausa, string accionRecomendada, Window? owner = null)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            var incidentes = new IncidentService();
            var folio = incidentes.RegistrarIncidente(modulo, posibleCausa, accionRecomendada, exception.Message, exception);
            SelnoliaIncidentBox.ShowIncident(modulo, posibleCausa, accionRecomendada, folio, owner);
        }
    }
}
