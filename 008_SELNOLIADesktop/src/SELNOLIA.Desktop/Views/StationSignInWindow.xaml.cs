/*
 * Signs a station user in to the protected business server and hosts the sales workspace, the cash
 * window and logout that follow. One client, one attempt token and one workspace scope are shared
 * across the handlers. Sign-in and logout set attempt while they run, and sign-in, cash and logout
 * return early while an attempt runs, after the window closes, or when the client state does not
 * fit. Once signed in, an inactivity controller can refresh permissions or call SuspendWorkspace.
 * That suspend keeps a cash draft, gathers pending work into workspaceDrained and disposes the
 * client. The Closed handler cancels any attempt and disposes the client, and the async paths
 * check closed before touching the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SELNOLIA.Desktop.Pages;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Core;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Views;

public partial class StationSignInWindow
{
    private readonly StationConnectionSettings settings;
    /// <summary>
    /// Non-null means a signed-in session; the window owns it and disposes it on logout, suspend,
    /// failed sign-in or close.
    /// </summary>
    private StationBusinessClient? client;
    /// <summary>
    /// Non-null while a sign-in or logout is in flight, which blocks re-entry into those handlers
    /// and Cash_Click.
    /// </summary>
    private CancellationTokenSource? attempt;
    /// <summary>
    /// Combined task of the sales page's suspension and the cash window's pending operation,
    /// replaced on each suspend.
    /// </summary>
    private Task workspaceDrained = Task.CompletedTask;
    /// <summary>
    /// Set once by the Closed handler; continuations that resume after an await check it so they do
    /// not update a closed window.
    /// </summary>
    private bool closed;
    private StationInactivityController? inactivity;
    private StationWorkspaceScope? workspaceScope;
    /// <summary>
    /// Stops a second suspend; reset by a new sign-in and by logout.
    /// </summary>
    private bool workspaceSuspended;
    private StationCashWindow? cashWindow;
    /// <summary>
    /// Snapshot taken from a cash window closed by suspend, passed to the next cash window and then
    /// cleared; logout and a failed permission refresh discard it.
    /// </summary>
    private StationCashDraft? cashDraft;

    /// <summary>
    /// Fails before building any UI if the feature is disabled, settings is null or the enrolled
    /// station identity differs from the settings. The installed certificate is opened against the
    /// trusted authority and disposed when the constructor ends, so the window keeps no handle to
    /// it.
    /// </summary>
    public StationSignInWindow(StationConnectionSettings settings)
    {
        IntermediateServiceFeature.RequireEnabled();
        ArgumentNullException.ThrowIfNull(settings);
        this.settings = settings;
        var workstation = TrustedServerAuthority.LoadInstalled(settings.ServerId);
        using var identity = StationEnrollmentProfile.Open(settings.ServerId);
        if (identity.StationId != settings.StationId)
        {
            throw new UnauthorizedAccessException("Station identity mismatch.");
        }

        using var _ = identity.OpenInstalledCertificate(workstation);
        InitializeComponent();
        DialogViewportService.FitToWorkArea(this);
        BusinessName.Text = workstation.Bundle.BusinessName;
        var endpoint = ServerEndpoint.Parse(settings.EnrollmentEndpoint);
        // Shows the enrollment host with port 41729 in place of the enrollment endpoint's port.
        ServerAddress.Text = new ServerEndpoint(endpoint.Host, 41729).ToString();
        Loaded += (_, _) => UserName.Focus();
        Closed += (_, _) =>
        {
            closed = true;
            inactivity?.Dispose();
            inactivity = null;
            attempt?.Cancel();
            client?.Dispose();
            client = null;
        };
    }

    /// <summary>
    /// async void handler: exceptions that no filter below matches are not caught here.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (closed || client is not null || attempt is not null)
        {
            return;
        }

        // One 12-second budget covers client creation, entering the workspace page and the
        // permission refresh.
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        attempt = cancellation;
        SignInButton.IsEnabled = false;
        LoginState.Text = "Conectando...";
        StationBusinessClient? attemptClient = null;
        try
        {
            // When the process was started with a --station-auth-handoff: argument, the whole
            // argument, prefix included, goes to the interactive path; otherwise the active
            // session is used.
            var protectedHandoff = Environment.GetCommandLineArgs()
                .FirstOrDefault(argument => argument.StartsWith("--station-auth-handoff:", StringComparison.OrdinalIgnoreCase));
            attemptClient = string.IsNullOrWhiteSpace(protectedHandoff)
                ? await StationBusinessClient.CreateForActiveSessionAsync(settings, cancellation.Token)
                : await StationBusinessClient.CreateFromInteractiveAuthenticationAsync(settings, protectedHandoff, cancellation.Token);
            // The window may have closed during the await; the new client is then disposed instead
            // of adopted.
            if (!closed)
            {
                client = attemptClient;
                // Clearing attemptClient after the handover stops the finally block from disposing
                // the adopted client.
                attemptClient = null;
                workspaceScope = new StationWorkspaceScope(client);
                workspaceSuspended = false;
                // All panels stay hidden while the workspace page and the permissions are set up,
                // and are shown only once both succeed.
                LoginPanel.Visibility = SessionFrame.Visibility = CashButton.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
                Password.Clear();
                LoginState.Text = null!;

                // The frame must already hold a VentasPage that accepts the scope; otherwise the
                // UnauthorizedAccessException thrown here is caught by the general handler below,
                // which resets to the login panel.
                if (SessionFrame.Content is not VentasPage workspacePage || !await workspacePage.EnterAsync(workspaceScope, cancellation.Token))
                {
                    throw new UnauthorizedAccessException("No work area is authorized for this account.");
                }

                // A false result tears the session down the same way the catch blocks do, and also
                // drops any cash draft.
                if (!await RefreshOwnPermissionsAsync(cancellation.Token))
                {
                    cashDraft = null;
                    client?.Dispose();
                    client = null;
                    workspaceScope = null;
                    SessionFrame.Content = null;
                    LoginPanel.Visibility = Visibility.Visible;
                    SessionFrame.Visibility = CashButton.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
                    LoginState.Text = "No se pudo refrescar la autorización por completo; inicie sesión de nuevo.";
                    return;
                }

                CashButton.Visibility = client.Permissions.Contains(PermissionCatalog.StationCashSessionOpen)
                    ? Visibility.Visible : Visibility.Collapsed;

                LogoutButton.Visibility = Visibility.Visible;
                SessionFrame.Visibility = Visibility.Visible;
                // The controller gets the permission refresh and the suspend callback; it is
                // disposed on suspend, logout and close.
                inactivity = new StationInactivityController(this, RefreshOwnPermissionsAsync, SuspendWorkspace);
            }
            else
            {
                attemptClient.Dispose();
                attemptClient = null;
            }
        }
        catch (ProtocolException exception) when (!closed)
        {
            client?.Dispose();
            client = null;
            workspaceScope = null;
            SessionFrame.Content = null;
            LoginPanel.Visibility = Visibility.Visible;
            SessionFrame.Visibility = CashButton.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
            LoginState.Text = exception.ClientFacingMessage;
            UserName.Focus();
        }
        catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException or ObjectDisposedException or AuthenticationException or SocketException or JsonException
            or CryptographicException) && !closed)
        {
            DebugConsoleService.Record(
                DebugConsoleCategory.WorkspaceAuthorization,
                "Protected station sign-in failed.",
                exception,
                DebugConsoleService.ExceptionKind(exception),
                "The protected station transaction remains scoped to its own server and user; no remote business data is primary until refresh succeeds.");
            client?.Dispose();
            client = null;
            workspaceScope = null;
            SessionFrame.Content = null;
            LoginPanel.Visibility = Visibility.Visible;
            SessionFrame.Visibility = CashButton.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
            LoginState.Text = "No se pudo refrescar la sesión protegida; cierre sesión e inténtelo de nuevo.";
            UserName.Focus();
        }
        finally
        {
            // Only a client that was created but never adopted remains here.
            if (attemptClient is not null)
            {
                attemptClient.Dispose();

                if (!closed)
                {
                    Password.Clear();
                }
            }

            attempt = null;
            // Re-enables sign-in unless the window has closed.
            SignInButton.IsEnabled = !closed;
        }
    }

    /// <summary>
    /// Locks the session after inactivity without calling LogoutAsync: the client is disposed, but
    /// workspaceScope stays and a cash draft is kept for the next cash window.
    /// </summary>
    private void SuspendWorkspace()
    {
        if (closed || workspaceSuspended || client is null)
        {
            return;
        }
        // A live client without a scope breaks the sign-in invariant, so this throws instead of
        // suspending partially.
        if (workspaceScope is null)
        {
            throw new InvalidOperationException("Authenticated workspace scope unavailable.");
        }

        workspaceSuspended = true;
        inactivity?.Dispose();
        inactivity = null;
        var tasks = new List<Task>();
        if (SessionFrame.Content is VentasPage sales)
        {
            tasks.Add(sales.SuspendRemoteWorkspaceAsync());
        }

        // The cash window's draft and pending operation are taken before it is closed, so its
        // in-flight work becomes part of workspaceDrained.
        var cash = cashWindow;
        if (cash is not null)
        {
            cashDraft = cash.CaptureDraft();
            tasks.Add(cash.PendingOperation);
            cash.Close();
            cashWindow = null;
        }
        // With no sales page and no cash window the list is empty and the combined task is already
        // complete.
        workspaceDrained = Task.WhenAll(tasks);

        client.Dispose();
        client = null;

        LogoutButton.Visibility = CashButton.Visibility = Visibility.Collapsed;
        SessionFrame.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginState.Text = "Sesion bloqueada por inactividad. Su trabajo se conserva; vuelva a iniciar sesion con la misma cuenta.";
        Password.Clear();
        UserName.Focus();
    }

    private void Cash_Click(object sender, RoutedEventArgs e)
    {
        if (attempt is not null || client is null || closed)
        {
            return;
        }

        try
        {
            // If construction throws, cashDraft has not yet been cleared and stays for the next
            // attempt; once the window exists the draft belongs to it.
            cashWindow = new StationCashWindow(client, cashDraft) { Owner = this };
            cashDraft = null;
            // cashWindow stays set while the modal dialog is open, so SuspendWorkspace can capture
            // and close it.
            cashWindow.ShowDialog();
            cashWindow = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException or JsonException)
        {
            SelnoliaMessageBox.Show("Caja protegida", "No se pudo abrir la caja protegida. Cierre la sesion y vuelva a conectarse.", SelnoliaMessageType.Warning, this);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (attempt is not null || client is null || closed)
        {
            return;
        }

        // The client is detached first so that no other handler sees a session during the server
        // logout.
        var orderly = client;
        client = null;
        inactivity?.Dispose();
        inactivity = null;
        workspaceScope = null;
        workspaceSuspended = false;
        cashDraft = null;
        // Server logout gets 10 seconds; the listed failures are ignored and the finally block
        // disposes the client and restores the login panel regardless.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        attempt = cancellation;
        LogoutButton.IsEnabled = false;
        SessionFrame.Content = null;
        try
        {
            await orderly.LogoutAsync(cancellation.Token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException or ObjectDisposedException or JsonException or SocketException or AuthenticationException)
        {
        }
        finally
        {
            orderly.Dispose();
            attempt = null;
            if (!closed)
            {
                LogoutButton.Visibility = CashButton.Visibility = Visibility.Collapsed;
                SessionFrame.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Visible;
                LogoutButton.IsEnabled = true;
                LoginState.Text = "Sesion cerrada.";
                Password.Clear();
                UserName.Focus();
            }
        }
    }

    private async Task<bool> RefreshOwnPermissionsAsync(CancellationToken token)
    {
        // Reads the client once so a concurrent logout or suspend cannot swap it mid-call; returns
        // false when signed out, and exceptions from the read reach the caller.
        var current = client;
        if (current is null)
        {
            return false;
        }

        await current.ReadOwnPermissionsAsync(token);
        return true;
    }

    private void OpenCashIfSignedIn()
    {
        // Goes through Cash_Click, whose own guards also reject a running attempt.
        if (!closed && client is not null)
        {
            Cash_Click(this, new RoutedEventArgs());
        }
    }
}
