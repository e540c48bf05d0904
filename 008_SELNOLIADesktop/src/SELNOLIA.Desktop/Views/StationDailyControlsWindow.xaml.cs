using SELNOLIA.Core.Accounting;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Views;

/// <summary>Valor inmutable introducido en caja.</summary>
public sealed record StationCashDraft(
    StationWorkspaceScope Scope,
    string Opening,
    string Amount,
    string Reason,
    string Counted,
    bool Entry,
    CashRegisterSnapshot? LastCash);
