/*
 * Groups a pending-change object with failure, retry-confirmation and message callbacks into one
 * immutable record.
 */
using System;
using System.Windows;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

internal sealed record InventoryRemotePageActions(
    RemoteInventoryPendingChange Changes,
    Action<Exception> ReportFailure,
    Func<bool> ConfirmRetry,
    Action<string, string, SelnoliaMessageType, Window?> ShowMessage);
