using SELNOLIA.Core;
using SELNOLIA.Core.Accounting;

namespace SELNOLIA.LocalClient;

public sealed record StationSaleLines(int Page, bool HasMore, IReadOnlyList<SaleReadLine> Records);
public sealed record StationSaleDetail(bool Success, StationSaleLines? Data);

/// <summary>A refusal whose message may be shown to the station user.</summary>
public sealed class ProtocolException(string clientFacingMessage) : Exception(clientFacingMessage)
{
    public string ClientFacingMessage { get; } = clientFacingMessage;
}

public sealed class ServiceCertificatePreparationException(string message) : Exception(message);
public sealed class ServerCertificateMaterializationException(string message) : Exception(message);

public sealed record ServerPreparationResult(Guid ServerId, string BusinessName, string ServerCertificateSha256, string NetworkMaterialCode);
public sealed record ServerInspectionResult(bool Prepared, bool NetworkRecoveryRequired, Guid? ServerId, string BusinessName, string? ServerCertificateSha256, int EnrolledStationCount);
public sealed record ServerAdministrationResult(string Code, string Message);

/// <summary>
/// Desktop side of the local server preparation service. The service belongs to the
/// intermediate server reserved for a future version: every entry point refuses first.
/// </summary>
public static class LocalBusinessClient
{
    public static Task<ServerPreparationResult> PrepareServerAsync(bool recovery, CancellationToken cancellation) => Reserved<ServerPreparationResult>();
    public static Task<ServerInspectionResult> InspectServerAsync(CancellationToken cancellation) => Reserved<ServerInspectionResult>();
    public static Task<ServerAdministrationResult> ExportServerTrustAsync(CancellationToken cancellation) => Reserved<ServerAdministrationResult>();
    public static Task<ServerAdministrationResult> PrepareNetworkAsync(bool recovery, CancellationToken cancellation) => Reserved<ServerAdministrationResult>();
    public static Task<ServerAdministrationResult> PrepareEnrollmentAsync(string operation, string? pairingPassword, StationAdministrationCommand? station, CancellationToken cancellation) => Reserved<ServerAdministrationResult>();

    internal static Task<T> Reserved<T>()
    {
        IntermediateServiceFeature.RequireEnabled();
        throw new NotSupportedException("Este equipo no tiene el servicio local de preparacion.");
    }
}

public static class ServerDesktopTargetClient
{
    public static Task<LocalDesktopTarget> ReadInstalledAsync(CancellationToken cancellation) => LocalBusinessClient.Reserved<LocalDesktopTarget>();
}
