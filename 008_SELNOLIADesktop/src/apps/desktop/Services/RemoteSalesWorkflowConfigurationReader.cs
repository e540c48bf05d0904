/*
 * Supplies the sales workflow settings to the desktop views from the server-provided session
 * profile rather than from local storage. The reader validates the profile against the session
 * identity before reading it. SalesWorkflowConfigurationMapping then validates the settings and
 * copies them into the view model. Settings absent from the profile raise InvalidDataException.
 */
using System.IO;
using SELNOLIA.Core;
using SELNOLIA.Desktop.Models;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Lee la configuración de ventas desde el paquete revalidado del servidor.
/// </summary>
internal sealed class RemoteSalesWorkflowConfigurationReader : ISalesWorkflowConfigurationReader
{
    private readonly Func<StationDesktopSession> readSession;

    internal RemoteSalesWorkflowConfigurationReader(StationDesktopSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This constructor keeps the same session for the reader's whole lifetime.
        readSession = () => session;
    }

    internal RemoteSalesWorkflowConfigurationReader(RemoteWorkspaceSessionBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // binding.Current is read on every call, so a replaced session is picked up.
        readSession = () => binding.Current;
    }

    public SalesWorkflowConfigurationModel Obtener()
    {
        StationDesktopSession session = readSession();
        var profile = session.Snapshot.Profile;
        // Validation runs before SalesWorkflow is read.
        profile.Validate(session.Scope.Identity);
        return SalesWorkflowConfigurationMapping.ToModel(
            profile.SalesWorkflow ?? throw new InvalidDataException("Server sales workflow settings unavailable."));
    }
}

/// <summary>
/// Transforma valores autoritativos en el contrato consumido por las vistas.
/// </summary>
internal static class SalesWorkflowConfigurationMapping
{
    internal static SalesWorkflowConfigurationModel ToModel(SalesWorkflowSettings settings)
    {
        // Validation runs before any field is copied. The five settings then map one-to-one onto
        // the model properties.
        settings.Validate();
        return new() { ModalidadVenta = settings.Mode, PreventaActiva = settings.PreSalesEnabled, MostrarVendedorEnFactura = settings.ShowSellerOnInvoice,
            ReservarInventarioPreventa = settings.ReservePreSalesInventory, MinutosVencimientoPreventa = settings.ExpiryMinutes };
    }
}
