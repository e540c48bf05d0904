/*
 * Runs network setup for a server or client installation, with two separate flows chosen in the
 * constructor by IntermediateServiceFeature.IsEnabled. With the feature off, the server saves a
 * direct SQL profile and the network manager host settings, while the client enrolls with an HTTPS
 * network manager, waits for approval, checks SQL and opens the desktop. With the feature on, the
 * server inspects and prepares its identity, network certificates and station enrollment through
 * LocalBusinessClient, and the client discovers servers, imports trust and enrolls the station.
 * The fields preparation, search and hostSetupBusy act as busy flags that keep most operations
 * from overlapping, and closed stops UI updates after an await once the window has closed.
 * Password boxes are cleared right after they are read, and again when the window closes.
 */
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.ComponentModel;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using SELNOLIA.Core;
using SELNOLIA.Desktop.Services;
using SELNOLIA.LocalClient;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Linq;
using Selnolia.AutoNet.Client;
using Selnolia.AutoNet.Agent;
using System.Net.Http;

namespace SELNOLIA.Desktop.Views;

public partial class NetworkSetupWindow : Window, IComponentConnector
{
    /// <summary>
    /// Token source of the running discovery. While it is non-null, other handlers treat a search
    /// as running and return early. It is cancelled by CancelSearch_Click and on close, and each
    /// search handler sets it back to null in its finally block.
    /// </summary>
    private CancellationTokenSource? search;
    /// <summary>
    /// Token source of the running setup, enrollment or inspection call, and the main busy flag
    /// checked by almost every handler. It is cancelled on close so pending awaits end, and it is
    /// reset to null in each operation's finally block.
    /// </summary>
    private CancellationTokenSource? preparation;
    /// <summary>
    /// Reference shown by MarkPreparationUncertain. BeginPreparation replaces it in its finally
    /// block, which runs after the catch, so a failed attempt shows its own id and the next attempt
    /// gets a new one.
    /// </summary>
    private Guid preparationId = Guid.NewGuid();
    /// <summary>
    /// Becomes true after the first successful inspection. Inspection failures then show the "keep
    /// the last verification" wording instead of the first-time wording.
    /// </summary>
    private bool preparationInspected;
    /// <summary>
    /// Written by BeginPreparation, InspectServerAsync and MarkPreparationUncertain: the business
    /// name of an attempt whose result is unknown, or null once a result is confirmed.
    /// </summary>
    private string? preparationName;
    private bool preparationUncertain;
    /// <summary>
    /// Set from preparation and inspection results. RefreshNetworkButtons uses it to show the
    /// certificate and enrollment panels.
    /// </summary>
    private bool identityPrepared;
    /// <summary>
    /// Chooses recovery mode for PrepareNetworkAsync and the caption of the PrepareNetwork button.
    /// It comes from the preparation reply, the inspection status or the last network preparation
    /// reply.
    /// </summary>
    private bool networkRecoveryRequired;
    /// <summary>
    /// Set in the Closed handler. Every async handler checks it after an await so it does not write
    /// to controls or open dialogs on a closed window.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Busy flag for RunHostSetupAsync, which does not use the preparation token source. The
    /// direct-server, client-connect and administrative handlers also check it so they cannot start
    /// during host setup.
    /// </summary>
    private bool hostSetupBusy;
    /// <summary>
    /// Server discovery used by FindNetworkManager_Click. By default it is AutoNetDiscovery with a
    /// 3 second window, and the internal constructor can replace it.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<ServerCandidate>>> findNetworkServers;
    /// <summary>
    /// Request id stored in the host setup draft. A new one is created only when a preparation is
    /// applied, and RestoreHostSetup reads the stored outcome for it.
    /// </summary>
    private Guid? lastHostSetupRequest;
    /// <summary>
    /// Last exception caught by SaveDirectServer_Click. It is reset to null at the start of each
    /// attempt, so it describes only the latest save.
    /// </summary>
    internal Exception? DirectServerPreparationFailure { get; private set; }
    /// <summary>
    /// Last exception caught by the general catch in ConnectNetworkManager_Click and reset at each
    /// attempt. Denials, HTTP, timeout and SQL failures do not set it.
    /// </summary>
    internal Exception? ClientConnectionFailure { get; private set; }

    /// <summary>
    /// Passes a null discovery delegate, so the default discovery is used. In client mode with the
    /// feature off, this path also connects automatically to a saved profile once the window has
    /// loaded.
    /// </summary>
    public NetworkSetupWindow(InstallationMode mode) : this(mode, null)
    {
    }

    /// <summary>
    /// The mode must be Server or Client; anything else throws before any control is built. Passing
    /// a discovery delegate also turns off the automatic reconnect to a saved profile.
    /// </summary>
    internal NetworkSetupWindow(InstallationMode mode,
        Func<CancellationToken, Task<IReadOnlyList<ServerCandidate>>>? findNetworkServers)
    {
        if (mode is not InstallationMode.Server and not InstallationMode.Client) throw new ArgumentOutOfRangeException(nameof(mode));
        this.findNetworkServers = findNetworkServers
            ?? (token => AutoNetDiscovery.FindAsync(TimeSpan.FromSeconds(3), token));
        // Controls exist only after InitializeComponent, so every assignment below must come after
        // it.
        InitializeComponent();
        DialogViewportService.FitToWorkArea(this);
        // On close, cancelling both token sources ends pending awaits, and every password box is
        // cleared so no secret stays in the visual tree.
        Closed += (_, _) =>
        {
            // Set before cancelling, so continuations resumed by the cancellation already see the
            // window as closed.
            closed = true;
            search?.Cancel();
            preparation?.Cancel();
            PairingSecret.Clear();
            PairingSecretConfirmation.Clear();
            ClientPairingSecret.Clear();
            DirectSqlPassword.Clear();
            NetworkManagerPairingPassword.Clear();
            NetworkManagerHostPassword.Clear();
            NetworkManagerHostCertificatePassword.Clear();
        };

        // With the intermediate service off, only the direct panels are set up, and the return at
        // the end of this block skips the ServerPanel and ClientPanel setup below.
        if (!IntermediateServiceFeature.IsEnabled)
        {
            ModeTitle.Text = mode == InstallationMode.Server
                ? "Servidor - equipo principal"
                : "Cliente - estacion de trabajo";
            Heading.Text = "Conexion de red";
            Summary.Visibility = Requirements.Visibility = Visibility.Collapsed;
            PreparationState.Text =
                "El servicio intermedio esta desactivado. La configuracion SQL directa de red esta pendiente de completar.";
            // Hides both intermediate-service panels; only the direct server or direct client
            // panel is shown in this flow.
            ServerPanel.Visibility = ClientPanel.Visibility = Visibility.Collapsed;
            DirectServerPanel.Visibility = mode == InstallationMode.Server
                ? Visibility.Visible : Visibility.Collapsed;
            if (mode == InstallationMode.Server)
            {
                NetworkManagerHostName.Text = Environment.MachineName;
                NetworkManagerHostOrigin.Text = "https://" + Environment.MachineName + ":48372";
                try
                {
                    // Uses the saved direct profile if there is one, otherwise the configured
                    // connection string, and fills the address and database from it. A load or
                    // parse failure leaves those boxes unchanged and only changes the message.
                    var profile = DirectSqlServerProfile.Load()
                        ?? DatabaseService.ObtenerConnectionStringConfigurado();
                    var builder = new SqlConnectionStringBuilder(profile);
                    DirectServerAddress.Text = builder.DataSource;
                    DirectServerDatabase.Text = builder.InitialCatalog;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or
                    InvalidOperationException or System.Security.Cryptography.CryptographicException or
                    UnauthorizedAccessException)
                {
                    PreparationState.Text =
                        "Seleccione el SQL local y su base existente. El perfil anterior no se pudo comprobar.";
                }
            }
            if (mode == InstallationMode.Client)
            {
                DirectClientPanel.Visibility = Visibility.Visible;
                PreparationState.Text =
                    "Seleccione el servidor del negocio y solicite la vinculacion. El administrador debe aprobar esta estacion.";
                try
                {
                    // A saved agent profile puts its origin in the server box.
                    // ConnectNetworkManager_Click uses that typed text when nothing is selected,
                    // so no server id is expected.
                    var saved = AgentProfileStore.Load();
                    if (saved is not null) NetworkManagerServer.Text = saved.ServerOrigin;
                    // The automatic connect is queued through the dispatcher after Loaded, so it
                    // runs once the window is shown and can own the dialogs it opens. It only
                    // happens when the public constructor was used.
                    if (saved is not null && findNetworkServers is null)
                        Loaded += (_, _) => Dispatcher.InvokeAsync(()
                            => ConnectNetworkManager_Click(this, new RoutedEventArgs()));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    System.Security.Cryptography.CryptographicException or JsonException)
                {
                    PreparationState.Text =
                        "No se pudo leer la vinculacion guardada. No se reemplazo ni se utilizo otra base.";
                }
            }
            // The button that opens the prepared server desktop is only for server mode.
            OpenServerDesktop.Visibility = mode == InstallationMode.Server
                ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // Intermediate service flow. The server inspects its identity when the window loads, and
        // the client restores any saved station connection.
        if (mode == InstallationMode.Server)
        {
            OpenServerDesktop.Visibility = Visibility.Visible;
            ServerPanel.Visibility = Visibility.Visible;
            // Runs before the window loads, so the SQL instance list and any saved draft are
            // already in place when it appears.
            RestoreHostSetup();
            ModeTitle.Text = "Servidor - equipo principal";
            Heading.Text = "Preparacion del servidor del negocio";
            Summary.Text = "Este equipo alojara la conexion central. La preparacion del servicio y de la base requiere una configuracion administrativa verificada.";
            Requirements.Text = "Nombre del negocio y contrasena de vinculacion\nIdentidad propia del servidor y canal protegido\nBase central y estaciones autorizadas";
            Requirements.Visibility = Visibility.Collapsed;
            PreparationState.Text = "Consulte la identidad protegida del servidor. La vinculacion requiere certificados, contrasena preparada y apertura administrativa explicita.";
            // InspectServer_Loaded detaches itself, so the automatic inspection runs once even if
            // Loaded fires again.
            Loaded += InspectServer_Loaded;
        }
        else
        {
            ClientPanel.Visibility = Visibility.Visible;
            ClientStationName.Text = Environment.MachineName;
            ModeTitle.Text = "Cliente - estacion de trabajo";
            Heading.Text = "Vinculacion con el servidor del negocio";
            Summary.Text = "Esta estacion no necesita una base SQL local. El inicio de sesion se habilitara despues de verificar y autorizar su vinculacion al servidor.";
            Summary.Visibility = Visibility.Collapsed;
            Requirements.Text = "Seleccione su servidor o indique una direccion de la red local.";
            Requirements.Visibility = Visibility.Collapsed;
            PreparationState.Text = "Vinculacion pendiente. Busque el servidor del negocio. Encontrarlo no verifica su identidad ni autoriza el acceso.";
            // Fills the address, server id and station name from a saved approved station without
            // contacting the server.
            RestoreStationConnection();
        }
    }

    /// <summary>
    /// Starts a normal preparation, not a recovery; BeginPreparation ignores the click while
    /// another operation is running.
    /// </summary>
    private void PrepareServer_Click(object sender, RoutedEventArgs e) => BeginPreparation(false);

    /// <summary>
    /// Only while idle and when the installed mode, read fresh and not taken from the constructor
    /// argument, is Server. ShowDialog returns a nullable bool, so the path is set only on an
    /// explicit confirmation.
    /// </summary>
    private void SelectNetworkManagerCertificate_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null
            || InstallationModeService.ReadInstalled() != InstallationMode.Server) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Certificado PFX (*.pfx)|*.pfx",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
            NetworkManagerHostCertificate.Text = dialog.FileName;
    }


    /// <summary>
    /// Saves the network manager host settings: the SQL location with integrated security, host
    /// name, HTTPS origin, pairing password and PFX certificate. Success only means the settings
    /// were saved, as the message says.
    /// </summary>
    private async void SaveNetworkManagerHost_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null || hostSetupBusy
            || InstallationModeService.ReadInstalled() != InstallationMode.Server) return;
        var name = NetworkManagerHostName.Text.Trim();
        var origin = NetworkManagerHostOrigin.Text.Trim();
        var certificatePath = NetworkManagerHostCertificate.Text;
        // Both passwords are copied to locals and the boxes cleared before any await, so they are
        // gone from the UI whether the call succeeds or fails.
        var pairing = NetworkManagerHostPassword.Password;
        var certificatePassword = NetworkManagerHostCertificatePassword.Password;
        NetworkManagerHostPassword.Clear();
        NetworkManagerHostCertificatePassword.Clear();
        // A 35 second limit. The token source is also stored in preparation as the busy flag; the
        // finally block resets it before the using disposes it.
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        preparation = attempt;
        DirectServerPanel.IsEnabled = false;
        try
        {
            // The SQL target comes from the address and database boxes, trimmed, with Windows
            // integrated security and no SQL credentials.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = DirectServerAddress.Text.Trim(),
                InitialCatalog = DirectServerDatabase.Text.Trim(),
                IntegratedSecurity = true
            };
            // Configuration needs the running App instance. Without it, the
            // InvalidOperationException is handled by the catch below like any other setup
            // failure.
            if (Application.Current is not App app)
            {
                throw new InvalidOperationException("Original application unavailable.");
            }
            await app.ConfigureNetworkManagerServerAsync(builder.ConnectionString, name, origin,
                pairing, certificatePath, certificatePassword, attempt.Token);
            if (!closed)
                PreparationState.Text = "Configuracion del gestor guardada. Su servicio aun debe instalarse y comprobarse; guardar no confirma que este disponible en la red.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            SqlException or ArgumentException or InvalidOperationException or
            OperationCanceledException or System.Security.Cryptography.CryptographicException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo preparar el gestor. Compruebe SQL, direccion HTTPS, certificado y permisos de la carpeta. No se sobrescribio una configuracion existente.";
        }
        finally
        {
            // Always cleared so other operations can start again. The panel is re-enabled only if
            // the window still exists.
            preparation = null;
            if (!closed) DirectServerPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Discovers network manager servers with a 5 second limit. It shares the search flag with the
    /// other searches and also refuses to start while an operation is running.
    /// </summary>
    private async void FindNetworkManager_Click(object sender, RoutedEventArgs e)
    {
        if (closed || search is not null || preparation is not null) return;
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        search = attempt;
        FindNetworkManager.IsEnabled = false;
        // Connecting is disabled during the search so it cannot run against a list that is being
        // replaced.
        ConnectNetworkManager.IsEnabled = false;
        PreparationState.Text = "Buscando servidores del negocio en la red...";
        try
        {
            var results = await findNetworkServers(attempt.Token);
            if (closed) return;
            NetworkManagerServer.ItemsSource = results;
            // No server is preselected. The user must pick one, or typed text is used by
            // ConnectNetworkManager_Click.
            NetworkManagerServer.SelectedIndex = -1;
            // An empty result suggests typing the HTTPS address, since discovery may not cross a
            // NAT virtual network. Otherwise the count is shown, for example "Se encontraron 2
            // servidores".
            PreparationState.Text = results.Count == 0
                ? "No se encontraron servidores. Puede escribir la direccion HTTPS del servidor. En una VM con red NAT, la busqueda automatica puede no atravesar la red virtual."
                : $"Se encontraron {results.Count} servidores. Seleccione el del negocio; su identidad se verificara al vincular.";
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            if (!closed)
                PreparationState.Text =
                    "No se pudo completar la busqueda. Puede indicar el servidor HTTPS manualmente.";
        }
        finally
        {
            search = null;
            if (!closed)
            {
                FindNetworkManager.IsEnabled = true;
                ConnectNetworkManager.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Client enrollment with the network manager: validate the origin, submit the pairing
    /// password, wait for approval if the request is pending, check the SQL connection, show the
    /// approval dialog and open the desktop. It runs only in installed Client mode with nothing
    /// else running.
    /// </summary>
    private async void ConnectNetworkManager_Click(object sender, RoutedEventArgs e)
    {
        if (closed || search is not null || preparation is not null || hostSetupBusy
            || InstallationModeService.ReadInstalled() != InstallationMode.Client) return;
        // A selected candidate supplies both the origin and the expected server id; typed text
        // supplies only the origin. A candidate whose ServerId is not a valid Guid still gives its
        // origin, with a null expected id.
        var selected = NetworkManagerServer.SelectedItem as ServerCandidate;
        var origin = selected?.HttpsOrigin ?? NetworkManagerServer.Text.Trim();
        var expected = selected is not null
            && Guid.TryParse(selected.ServerId, out var id) ? id : (Guid?)null;
        // The origin is checked before the password is read. On failure the handler returns and
        // leaves the password box as it is.
        if (!AgentRuntime.ValidOrigin(origin))
        {
            PreparationState.Text =
                "Seleccione un servidor o escriba su direccion HTTPS completa antes de vincular. La contrasena sola no identifica al servidor.";
            return;
        }
        // The password is copied, the previous failure cleared and the box emptied before any
        // network call.
        var pairing = NetworkManagerPairingPassword.Password;
        ClientConnectionFailure = null;
        NetworkManagerPairingPassword.Clear();
        // This token source has no timeout, so waiting for approval can continue until the window
        // closes, which cancels it.
        using var attempt = new CancellationTokenSource();
        preparation = attempt;
        DirectClientPanel.IsEnabled = false;
        PreparationState.Text = "Comprobando certificado, servidor y autorizacion de esta estacion...";
        try
        {
            // Records that the first exchange was refused, so the waiting message below talks
            // about a disabled station instead of a pending request.
            bool revoked = false;
            string? connection;
            try
            {
                connection = await NetworkManagerClientEnrollment.ConnectAsync(
                    origin, pairing, expected, attempt.Token);
            }
            catch (TerminalAccessDeniedException)
            {
                if (closed) return;
                revoked = true;
                var denied = ClientConnectionDialog.Denied();
                denied.Owner = this;
                denied.ShowDialog();
                connection = null;
            }
            if (closed) return;
            // The local copy of the password is dropped once the first exchange is done; waiting
            // for approval does not send it again.
            pairing = string.Empty;
            if (connection is null)
            {
                PreparationState.Text = revoked
                    ? "Equipo sin autorizacion. Esperando que el administrador lo habilite; se comprobara automaticamente, sin repetir la contrasena."
                    : "Solicitud guardada. Esperando aprobacion del administrador; se comprobara automaticamente, sin volver a pedir la contrasena.";
                // Runs only when the first exchange returned no connection string, and waits until
                // the request is approved or the token is cancelled.
                connection = await NetworkManagerClientEnrollment.WaitForApprovalAsync(
                    origin, expected, attempt.Token);
            }
            if (closed) return;
            // The central SQL connection is checked before the approval dialog, so a SqlException
            // here lands in the SQL message below.
            await DirectSqlClientConnection.VerifyAsync(connection, attempt.Token);
            if (closed) return;
            var approved = ClientConnectionDialog.Approved();
            approved.Owner = this;
            approved.ShowDialog();
            // Continues only if the user accepted the dialog, the window is still open and nothing
            // was cancelled meanwhile.
            if (!approved.Accepted || closed || attempt.IsCancellationRequested) return;
            if (Application.Current is not App app)
                throw new InvalidOperationException("Original application unavailable.");
            await app.OpenDirectClientDesktopAsync(connection, attempt.Token);
        }
        catch (TerminalAccessDeniedException)
        {
            if (!closed)
            {
                PreparationState.Text = "Esta computadora no tiene autorizacion para acceder al servidor. Contacte al administrador.";
                var denied = ClientConnectionDialog.Denied();
                denied.Owner = this;
                denied.ShowDialog();
            }
        }
        catch (HttpRequestException ex)
        {
            // DescribeNetworkManagerFailure chooses the text from the HTTP status or the request
            // error kind.
            if (!closed) PreparationState.Text = DescribeNetworkManagerFailure(ex);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only happens on close, because this token has no timeout; the message
            // is written only if the window is still open.
            if (!closed)
                PreparationState.Text = "El servidor no respondio dentro del plazo. Compruebe su direccion, servicio y acceso de red. No se uso otra base.";
        }
        catch (SqlException)
        {
            if (!closed)
                PreparationState.Text = "La vinculacion respondio, pero no se pudo abrir SQL central. Revise TCP, permisos y certificado SQL del servidor. No se uso una base local.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException or JsonException or
            System.Security.Cryptography.CryptographicException)
        {
            // Stored before the closed check, so the exception stays available even when the
            // window has already closed.
            ClientConnectionFailure = ex;
            if (!closed)
                PreparationState.Text = "No se pudo confirmar la vinculacion o conexion central. No se cambio de servidor ni se uso otra base.";
        }
        finally
        {
            // Clears the busy flag and the password box on every path, including the early returns
            // after the window closed.
            preparation = null;
            NetworkManagerPairingPassword.Clear();
            if (!closed) DirectClientPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Chooses the client message for an HTTP failure. A 401 or 403 status is checked first and
    /// wins over the error kind; otherwise the HttpRequestError value picks the text. For example,
    /// a null status with NameResolutionError gives the name resolution message, while a 500 status
    /// with an unknown error kind gives the generic text.
    /// </summary>
    internal static string DescribeNetworkManagerFailure(HttpRequestException error)
    {
        if (error.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden)
            return "El servidor rechazo la vinculacion. Compruebe la contrasena y que la estacion no este revocada; solicite aprobacion al administrador.";

        return error.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError =>
                "No se pudo resolver el nombre del servidor. Compruebe que esta computadora lo reconoce en su red.",
            HttpRequestError.SecureConnectionError =>
                "No se pudo validar el canal HTTPS. Revise el nombre y la confianza del certificado en esta computadora; no se omitio la validacion.",
            HttpRequestError.ConnectionError =>
                "No se pudo conectar con el gestor. Compruebe la direccion, que el servicio este activo y que la red permita el acceso.",
            _ => "El gestor no pudo completar la solicitud. Compruebe su disponibilidad y vuelva a intentar; no se utilizo otra base."
        };
    }

    /// <summary>
    /// Saves a direct SQL server profile using integrated security and then opens the prepared
    /// server desktop. Empty address or database boxes stop the save before any busy state is set.
    /// </summary>
    private async void SaveDirectServer_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null || hostSetupBusy
            || InstallationModeService.ReadInstalled() != InstallationMode.Server) return;
        if (string.IsNullOrWhiteSpace(DirectServerAddress.Text)
            || string.IsNullOrWhiteSpace(DirectServerDatabase.Text))
        {
            PreparationState.Text = "Seleccione SQL local y base existente.";
            return;
        }
        // A 35 second limit covers the configuration step only; opening the desktop afterwards
        // gets no token.
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        // Reset here so the property describes only this attempt.
        DirectServerPreparationFailure = null;
        preparation = attempt;
        DirectServerPanel.IsEnabled = false;
        try
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = DirectServerAddress.Text.Trim(),
                InitialCatalog = DirectServerDatabase.Text.Trim(),
                IntegratedSecurity = true
            };
            if (Application.Current is not App app)
                throw new InvalidOperationException("Original application unavailable.");
            await app.ConfigureDirectServerAsync(builder.ConnectionString, attempt.Token);
            // If the window closed while configuring, the saved profile is kept but the desktop is
            // not opened.
            if (!closed) await app.OpenPreparedServerDesktopAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            SqlException or ArgumentException or InvalidOperationException or
            OperationCanceledException or System.Security.Cryptography.CryptographicException)
        {
            DirectServerPreparationFailure = ex;
            if (!closed)
                PreparationState.Text = "No se pudo guardar un Servidor verificado. Compruebe SQL local, base existente, TCP y certificado. No se cambio la configuracion Estandar.";
        }
        finally
        {
            preparation = null;
            if (!closed) DirectServerPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Read-only check of the SQL readiness of the configured connection string, with a 30 second
    /// limit. It ignores the address and database boxes, so unsaved edits are not checked.
    /// </summary>
    private async void CheckDirectServer_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null
            || InstallationModeService.ReadInstalled() != InstallationMode.Server) return;
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        preparation = attempt;
        CheckDirectServer.IsEnabled = false;
        try
        {
            var result = await DirectSqlServerReadiness.InspectAsync(
                DatabaseService.ObtenerConnectionStringConfigurado(), attempt.Token);
            if (!closed) PreparationState.Text = result.Describe();
        }
        catch (Exception ex) when (ex is SqlException or IOException or
            UnauthorizedAccessException or InvalidOperationException or
            OperationCanceledException or System.Security.SecurityException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo comprobar la configuracion SQL local. No se modifico el servidor ni la base.";
        }
        finally
        {
            preparation = null;
            if (!closed) CheckDirectServer.IsEnabled = true;
        }
    }

    /// <summary>
    /// Lists SQL servers found on the network into the direct client combo. It shares the search
    /// flag, and its token has no timeout, so it ends when discovery returns or the window closes.
    /// </summary>
    private async void FindDirectSql_Click(object sender, RoutedEventArgs e)
    {
        if (closed || search is not null || preparation is not null) return;
        using var attempt = new CancellationTokenSource();
        search = attempt;
        FindDirectSql.IsEnabled = false;
        try
        {
            // The typed server text is saved and put back after the list is replaced, so a search
            // does not wipe an address the user had entered.
            var previous = DirectSqlServer.Text;
            var results = await DirectSqlDiscovery.FindAsync(attempt.Token);
            if (closed) return;
            DirectSqlServer.ItemsSource = results;
            DirectSqlServer.Text = previous;
            PreparationState.Text = results.Length == 0
                ? "No se encontraron servidores SQL. Puede indicar la direccion manualmente; compruebe SQL Browser y la red."
                : "Seleccione el Servidor. Su conexion se comprobara antes de abrir el sistema.";
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo completar la busqueda. Puede indicar el Servidor manualmente.";
        }
        finally
        {
            search = null;
            if (!closed) FindDirectSql.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the client desktop against a central SQL database with SQL login credentials. Server,
    /// database, user and password are all required, and the password is cleared even when
    /// validation fails.
    /// </summary>
    private async void OpenDirectClient_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null || hostSetupBusy) return;
        var selectedServer = DirectSqlServer.Text.Trim();
        if (selectedServer.Length == 0
            || string.IsNullOrWhiteSpace(DirectSqlDatabase.Text)
            || string.IsNullOrWhiteSpace(DirectSqlUser.Text)
            || DirectSqlPassword.Password.Length == 0)
        {
            DirectSqlPassword.Clear();
            PreparationState.Text = "Complete servidor, base, cuenta y contrasena de conexion.";
            return;
        }
        using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        preparation = attempt;
        DirectClientPanel.IsEnabled = false;
        try
        {
            // The server is forced to TCP: "srv\INST" becomes "tcp:srv\INST", while "TCP:srv" is
            // kept because the prefix check ignores case. Encryption is mandatory and the server
            // certificate is not trusted blindly, so an untrusted certificate makes the open fail.
            // Credentials are not kept in the connection string once it is opened.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = selectedServer.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
                    ? selectedServer : "tcp:" + selectedServer,
                InitialCatalog = DirectSqlDatabase.Text.Trim(),
                UserID = DirectSqlUser.Text.Trim(),
                Password = DirectSqlPassword.Password,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = false,
                PersistSecurityInfo = false,
                ApplicationName = "SELNOLIA Enterprise Cliente"
            };
            // The password box is cleared as soon as the value is in the builder, before the
            // network call.
            DirectSqlPassword.Clear();
            PreparationState.Text = "Comprobando la conexion con la base central...";
            if (Application.Current is not App app)
                throw new InvalidOperationException("Original application unavailable.");
            await app.OpenDirectClientDesktopAsync(builder.ConnectionString, attempt.Token);
        }
        catch (Exception ex) when (ex is SqlException or IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException or OperationCanceledException or
            System.Security.Cryptography.CryptographicException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo abrir la base seleccionada. Compruebe direccion, credenciales, certificado y disponibilidad del Servidor. No se utilizo otra base.";
        }
        finally
        {
            preparation = null;
            // Cleared again so every exit path leaves the box empty.
            DirectSqlPassword.Clear();
            if (!closed) DirectClientPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the server desktop for an already prepared server, disabling only its own button while
    /// it runs. It does not set preparation, so other handlers are not blocked during the call.
    /// </summary>
    private async void OpenPreparedServer_Click(object sender, RoutedEventArgs e)
    {
        if (closed || hostSetupBusy || preparation is not null) return;
        OpenServerDesktop.IsEnabled = false;
        try
        {
            if (Application.Current is not App app)
            {
                throw new InvalidOperationException("Original application unavailable.");
            }
            await app.OpenPreparedServerDesktopAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            Win32Exception or SqlException or System.Security.Cryptography.CryptographicException or
            OperationCanceledException or JsonException or ArgumentException or InvalidOperationException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo verificar un servicio funcional para abrir el sistema. Complete la preparacion y vuelva a intentarlo; no se usara otra base.";
        }
        finally
        {
            if (!closed) OpenServerDesktop.IsEnabled = true;
        }
    }

    private void RecoverServer_Click(object sender, RoutedEventArgs e) => BeginPreparation(true);
    private async void InspectServer_Click(object sender, RoutedEventArgs e) => await InspectServerAsync();
    /// <summary>
    /// Rescans the local SQL instances without touching the draft or the service.
    /// </summary>
    private void RefreshSetupSql_Click(object sender, RoutedEventArgs e) => RefreshSetupSql();

    /// <summary>
    /// Reloads the detected SQL instances and keeps the previous choice if it is still listed,
    /// compared without case. For example, "PC\SQLEXPRESS" stays selected when the new list has
    /// "pc\sqlexpress". With exactly one instance and no match it is selected; with none, the
    /// status explains that SQL was not found.
    /// </summary>
    private void RefreshSetupSql()
    {
        var previous = SetupSqlInstance.SelectedItem as string;
        var instances = ServerSetupAssistantService.DetectInstances();
        SetupSqlInstance.ItemsSource = instances;
        SetupSqlInstance.SelectedItem = instances.FirstOrDefault(name =>
            string.Equals(name, previous, StringComparison.OrdinalIgnoreCase));
        if (SetupSqlInstance.SelectedItem is null && instances.Length == 1) SetupSqlInstance.SelectedIndex = 0;
        if (instances.Length == 0) HostSetupStatus.Text = "No se detecto SQL local. Puede guardar y continuar cuando SQL este instalado.";
    }

    /// <summary>
    /// Restores the saved host setup draft into the form, and the stored outcome of its last
    /// applied request if there is one. A failure to read them only changes the status text.
    /// </summary>
    private void RestoreHostSetup()
    {
        try
        {
            RefreshSetupSql();
            var saved = ServerSetupAssistantService.LoadDraft();
            if (saved is null) return;
            ServerBusinessName.Text = saved.BusinessName;
            SetupDatabase.Text = saved.Database;
            // The saved instance is selected only if it is still detected. Items.Contains compares
            // strings exactly, so a change in case leaves nothing selected.
            if (SetupSqlInstance.Items.Contains(saved.SqlServer))
                SetupSqlInstance.SelectedItem = saved.SqlServer;
            // Restored even when there is no outcome yet, so the next draft save keeps the same
            // request id.
            lastHostSetupRequest = saved.RequestId;
            if (saved.RequestId is Guid request)
            {
                var outcome = ServerSetupAssistantService.ReadOutcome(request);
                if (outcome is not null) HostSetupStatus.Text = outcome.Message;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            JsonException or System.Security.SecurityException)
        {
            HostSetupStatus.Text = "No se pudo recuperar el progreso local. No se cambio la identidad ni el servicio.";
        }
    }

    /// <summary>
    /// Saves the business name, instance and database with the current request id and no passwords;
    /// when no instance is selected it saves an empty string.
    /// </summary>
    private void SaveHostDraft() => ServerSetupAssistantService.SaveDraft(new ServerSetupDraft(
        ServerBusinessName.Text.Trim(), SetupSqlInstance.SelectedItem as string ?? "",
        SetupDatabase.Text.Trim(), lastHostSetupRequest));

    private void SaveHostSetup_Click(object sender, RoutedEventArgs e)
    {
        try { SaveHostDraft(); HostSetupStatus.Text = "Progreso guardado sin contrasenas. Puede cerrar y retomar este asistente."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { HostSetupStatus.Text = "No se pudo guardar el progreso. No se modifico el servicio."; }
    }

    private async void CheckHostSetup_Click(object sender, RoutedEventArgs e) => await RunHostSetupAsync(false);
    private async void PrepareHostSetup_Click(object sender, RoutedEventArgs e) => await RunHostSetupAsync(true);

    /// <summary>
    /// Saves the draft and asks App to open the administrative configuration. When the process
    /// already runs as an administrator, it only says so and opens nothing.
    /// </summary>
    private void AdministrativeAssistant_Click(object sender, RoutedEventArgs e)
    {
        if (hostSetupBusy || preparation is not null) return;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        if (new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
        { HostSetupStatus.Text = "Esta ventana ya tiene autorizacion administrativa."; return; }
        try { SaveHostDraft(); ((App)Application.Current).OpenAdministrativeConfiguration(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { HostSetupStatus.Text = "No se abrio la administracion. Puede reintentar sin reinstalar."; }
    }

    /// <summary>
    /// Checks the SQL connection (apply false) or prepares the service (apply true) for the
    /// selected instance and database. Applying also needs the consent box to be ticked. It uses
    /// hostSetupBusy rather than preparation, and it disables the whole server panel.
    /// </summary>
    private async Task RunHostSetupAsync(bool apply)
    {
        if (hostSetupBusy || preparation is not null || closed) return;
        var instance = SetupSqlInstance.SelectedItem as string;
        if (instance is null || string.IsNullOrWhiteSpace(SetupDatabase.Text))
        {
            HostSetupStatus.Text = "Seleccione SQL local e indique la base del negocio existente.";
            return;
        }
        if (apply && SetupSqlConsent.IsChecked != true)
        {
            HostSetupStatus.Text = "Autorice expresamente la preparacion del servicio y sus permisos SQL.";
            return;
        }

        hostSetupBusy = true;
        ServerPanel.IsEnabled = false;
        HostSetupStatus.Text = apply ? "Preparando servicio. Windows puede solicitar autorizacion administrativa..." : "Comprobando conexion SQL segura, sin modificar datos...";
        try
        {
            // A new request id is made only when applying, and it is saved in the draft before the
            // call. If the window closes mid-way, RestoreHostSetup can still read that request's
            // outcome.
            if (apply) lastHostSetupRequest = Guid.NewGuid();
            SaveHostDraft();
            if (!apply)
            {
                // The check path shows the returned text and returns; the finally block still
                // clears hostSetupBusy.
                var probe = await ServerSetupAssistantService.CheckSqlAsync(instance, SetupDatabase.Text.Trim());
                if (!closed) HostSetupStatus.Text = probe;
                return;
            }
            var outcome = await ServerSetupAssistantService.PrepareAsync(
                instance, SetupDatabase.Text.Trim(), lastHostSetupRequest!.Value);
            if (closed) return;
            // A null outcome shows a warning to check the status before retrying. An exit code of
            // 0 then re-inspects the identity, while hostSetupBusy is still true.
            HostSetupStatus.Text = outcome?.Message ?? "No se recibio confirmacion. Consulte el estado antes de reintentar; no reinstale SELNOLIA.";
            if (outcome?.ExitCode == 0) await InspectServerAsync();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { if (!closed) HostSetupStatus.Text = "Autorizacion cancelada. Puede reintentar sin reinstalar."; }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException or
            JsonException or System.Security.SecurityException)
        { if (!closed) HostSetupStatus.Text = "No se pudo confirmar la preparacion. El progreso permanece guardado; revise componentes y estado del servicio."; }
        finally
        {
            hostSetupBusy = false;
            if (!closed) ServerPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Prepares or recovers the server identity through the local service with a 35 second limit.
    /// Success records the identity and refreshes the buttons. A timeout or socket failure leaves
    /// the result unknown and offers recovery. A known service failure clears the name and explains
    /// which step failed.
    /// </summary>
    private async void BeginPreparation(bool recovery)
    {
        if (preparation is not null || closed)
        {
            return;
        }

        var operation = recovery ? "recuperacion" : "preparacion";
        using var request = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        preparation = request;
        ServerPanel.IsEnabled = false;
        PreparationState.Text = recovery
            ? "Recuperando la preparacion anterior, sin crear una identidad sustituta..."
            : "Preparando la identidad protegida del servidor...";
        try
        {
            var reply = await LocalBusinessClient.PrepareServerAsync(recovery, request.Token);
            if (closed)
            {
                return;
            }

            identityPrepared = true;
            // Only this exact code, compared case by case, turns on network recovery; any other
            // value turns it off.
            networkRecoveryRequired = string.Equals(reply.NetworkMaterialCode, "NETWORK_RECOVERY_REQUIRED", StringComparison.Ordinal);
            preparationName = reply.BusinessName;
            preparationUncertain = false;
            RefreshNetworkButtons();
            // Shows the business name, server id without dashes and certificate fingerprint from
            // the reply, with the steps still needed before the identity is used.
            ServerIdentityStatus.Text = $"Identidad preparada: {reply.BusinessName}\nServidor: {reply.ServerId:N}\nHuella del certificado: {reply.ServerCertificateSha256}\nSiguiente paso: importe la confianza inicial en un cliente, prepare la contrasena y autorice explicitamente esa identidad antes de usarla.";
            PreparationState.Text = "Identidad y confianza inicial listas. Aun no se acepta vinculacion alguna; verifique el cliente y complete certificados y autorizacion.";
        }
        catch (OperationCanceledException)
        {
            if (!closed)
            {
                // An unconfirmed attempt records the business name as typed and shows the recover
                // button and the reference id, since the service may or may not have finished.
                MarkPreparationUncertain(ServerBusinessName.Text.Trim());
                PreparationState.Text = $"La {operation} no recibio confirmacion completa. El sistema no queda habilitado como preparado; inspeccione o recupere sin cambiar el nombre.";
            }
        }
        catch (SocketException)
        {
            if (!closed)
            {
                MarkPreparationUncertain(ServerBusinessName.Text.Trim());
                PreparationState.Text = $"La {operation} no recibio confirmacion completa. El sistema no queda habilitado como preparado; inspeccione o recupere sin cambiar el nombre.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException ||
            ex.GetType().FullName is
                "SELNOLIA.LocalClient.ServerPreparationRecoveryException" or
                "SELNOLIA.LocalClient.ServiceCertificatePreparationException")
        {
            if (!closed)
            {
                bool recoveredFailure = ex.GetType().FullName == "SELNOLIA.LocalClient.ServerPreparationRecoveryException";
                bool boundaryFailure = ex.GetType().FullName == "SELNOLIA.LocalClient.ServiceCertificatePreparationException";
                // Only the two named failures mark the result as uncertain; plain IO, access or
                // JSON failures leave it false.
                preparationName = null; preparationUncertain = recoveredFailure || boundaryFailure;
                RefreshNetworkButtons();
                PreparationState.Text = recoveredFailure
                    ? "Una preparacion anterior seguia abierta y no pudo completarse. El canal nuevo no se activo ni se sustituyo su identidad."
                    : boundaryFailure
                        ? "La preparacion no pudo completarse y el canal nuevo no se activo. No se sustituyo la identidad actual ni los certificados confiados."
                        : $"La {operation} no pudo completarse sin datos estructurados. Revise componentes y estado del servicio.";
            }
        }
        finally
        {
            preparation = null;
            // Replaced after the catch has shown the old reference, so the next attempt shows a
            // new id.
            preparationId = Guid.NewGuid();
            if (!closed)
            {
                ServerPanel.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs the first inspection when the window loads, then detaches so later Loaded events do not
    /// repeat it.
    /// </summary>
    private async void InspectServer_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= InspectServer_Loaded;
        await InspectServerAsync();
    }

    /// <summary>
    /// Read-only check of the server identity with a 12 second limit, started on load, from the
    /// button and after a successful host preparation. It disables the whole setup area while it
    /// runs, and on success updates the identity flags, buttons, summary and messages.
    /// </summary>
    private async Task InspectServerAsync()
    {
        using var request = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        preparation = request;
        SetupContent.IsEnabled = false;
        PreparationState.Text = "Inspeccionando identidad sin modificar el sistema...";
        try
        {
            var status = await LocalBusinessClient.InspectServerAsync(request.Token);
            if (closed)
            {
                return;
            }
            // Inspection replaces the state from any earlier preparation: the identity and
            // recovery flags come from the status, and the name and uncertain flags are cleared.
            preparationInspected = true;
            identityPrepared = status.Prepared;
            networkRecoveryRequired = status.NetworkRecoveryRequired;
            preparationName = null;
            preparationUncertain = false;
            RefreshNetworkButtons();
            // The summary becomes the business name with the count of approved stations, for
            // example "Tienda - 3 estaciones aprobadas".
            Summary.Text = $"{status.BusinessName} - {status.EnrolledStationCount} estaciones aprobadas";
            ServerIdentityStatus.Text = status.Prepared
                ? $"Identidad preparada\nServidor: {status.ServerId:N}\nHuella del certificado: {status.ServerCertificateSha256}\nNo se cambiará al actualizar."
                : "Identidad no preparada: confirme la operación antes de usarla y recuerde guardar la contrasena inicial.";
            PreparationState.Text = status.Prepared
                ? "Identidad verificada. Puede guardar confianza inicial y preparar contrasena. La autorización queda cerrada hasta revisar cada estación."
                : "La identidad aun no existe. Nombre oficial y contrasena inicial; luego exporte confianza para cliente.";
        }
        catch (OperationCanceledException)
        {
            if (!closed)
            {
                // After one successful inspection, any failure says to keep the last verified
                // result rather than repeating the first-time guidance.
                PreparationState.Text = preparationInspected
                    ? "No se pudo verificar su identidad. Mantenga la ultima verificacion; no cambie el nombre automaticamente."
                    : "No se pudo inspeccionar la identidad del servidor. No reemplace ningun servicio por esta interrupcion.";
            }
        }
        catch (SocketException)
        {
            if (!closed)
            {
                PreparationState.Text = preparationInspected
                    ? "No se pudo verificar su identidad. Mantenga la ultima verificacion; no cambie el nombre automaticamente."
                    : "No se pudo inspeccionar la identidad del servidor. Confirme que el servicio esta instalado y en ejecucion.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            if (!closed)
            {
                PreparationState.Text = preparationInspected
                    ? "No se pudo verificar su identidad. Mantenga la ultima verificacion; no cambie el nombre automaticamente."
                    : "No se pudo leer la identidad protegida. No cree un certificado paralelo ni sustituya el servidor.";
            }
        }
        finally
        {
            if (!closed)
            {
                SetupContent.IsEnabled = true;
            }
            preparation = null;
        }
    }

    /// <summary>
    /// Shows the certificate and enrollment panels only for a prepared identity. The prepare and
    /// export buttons are enabled only if no operation is set in preparation at the moment of the
    /// call, and the caption follows networkRecoveryRequired.
    /// </summary>
    private void RefreshNetworkButtons()
    {
        NetworkMaterialPanel.Visibility = identityPrepared ? Visibility.Visible : Visibility.Collapsed;
        EnrollmentAdminPanel.Visibility = identityPrepared ? Visibility.Visible : Visibility.Collapsed;
        PrepareNetwork.IsEnabled = ExportTrust.IsEnabled = identityPrepared && preparation is null;
        PrepareNetwork.Content = networkRecoveryRequired ? "Recuperar certificados" : "Preparar certificados";
    }

    private async void PrepareNetwork_Click(object sender, RoutedEventArgs e) => await NetworkMaterialAsync(false);
    private async void ExportTrust_Click(object sender, RoutedEventArgs e) => await NetworkMaterialAsync(true);

    /// <summary>
    /// Exports the initial trust (export true) or prepares or recovers the TLS network
    /// certificates, after the user confirms a description of the step. Only the prepare path
    /// updates networkRecoveryRequired from the reply code.
    /// </summary>
    private async Task NetworkMaterialAsync(bool export)
    {
        if (preparation is not null || closed) return;
        var operation = export
            ? "Se exportara la confianza inicial preparada; no se autoriza ningun acceso."
            : (networkRecoveryRequired ? "Se recuperara el canal TLS pendiente." : "Se preparara el canal TLS sin autorizar accesos ni enviar la contrasena a terceros.");
        if (!SelnoliaConfirmBox.Confirm("Red del negocio", operation)) return;
        using var request = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        preparation = request;
        NetworkMaterialPanel.IsEnabled = false;
        PreparationState.Text = export ? "Exportando confianza inicial..." : "Preparando certificados de red...";
        try
        {
            var reply = export
                ? await LocalBusinessClient.ExportServerTrustAsync(request.Token)
                : await LocalBusinessClient.PrepareNetworkAsync(networkRecoveryRequired, request.Token);
            PreparationState.Text = reply.Message;
            if (!export)
            {
                // The reply code "RECOVERY_REQUIRED" turns recovery on for the next attempt; any
                // other code turns it off.
                networkRecoveryRequired = string.Equals(reply.Code, "RECOVERY_REQUIRED", StringComparison.Ordinal);
            }
        }
        catch (OperationCanceledException) { if (!closed) PreparationState.Text = "No se pudo confirmar la operación. Verifique el manifiesto e inspeccione antes de repetirla."; }
        catch (SocketException) { if (!closed) PreparationState.Text = "El servicio no confirmó la operación. No considere activa la confianza hasta inspeccionar."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SELNOLIA.LocalClient.ServerCertificateMaterializationException or SELNOLIA.LocalClient.ServiceCertificatePreparationException)
        {
            // Each of the two service exceptions gets its own message; IO, access and JSON
            // failures share a generic one.
            if (!closed)
                PreparationState.Text = ex is SELNOLIA.LocalClient.ServerCertificateMaterializationException
                    ? "No se pudo entregar el paquete verificado. Revise el destino local y espacio; las llaves no se escribieron."
                    : ex is SELNOLIA.LocalClient.ServiceCertificatePreparationException
                        ? "No se pudo activar la identidad del canal nuevo. El canal actual permanece inalterado."
                        : "No se pudo completar el intercambio estructurado. Inspeccione el estado antes de repetir; no se inventó una verificación.";
        }
        finally { preparation = null; if (!closed) NetworkMaterialPanel.IsEnabled = true; }
    }

    /// <summary>
    /// Marks a preparation whose result is unknown: it stores the name, shows the recover button
    /// and puts the reference id in the identity status.
    /// </summary>
    private void MarkPreparationUncertain(string name)
    {
        preparationName = name;
        preparationUncertain = true;
        RecoverServer.Visibility = Visibility.Visible;
        ServerIdentityStatus.Text = $"Referencia de preparacion: {preparationId:N}";
    }

    /// <summary>
    /// Searches the local network for servers with no timeout; it ends when the search returns, on
    /// CancelSearch_Click or on close. The old list is cleared first so an outdated choice cannot
    /// stay selected.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (search is not null)
        {
            return;
        }

        using var request = new CancellationTokenSource();
        search = request;
        SearchServers.IsEnabled = false;
        CancelSearch.IsEnabled = true;
        Servers.ItemsSource = null;
        PreparationState.Text = "Buscando servidores en la red local...";
        try
        {
            var servers = await new LanDiscoveryClient().SearchAsync(request.Token);
            if (closed)
            {
                return;
            }
            Servers.ItemsSource = servers;
            Servers.SelectedIndex = -1;
            PreparationState.Text = servers.Count == 0
                ? "No se encontraron servidores. Compruebe la red y que el servidor tenga habilitado el descubrimiento, o indique su direccion. Vinculacion pendiente."
                : $"Se encontraron {servers.Count} servidores. Seleccione el de su negocio. Verificacion de identidad y vinculacion pendientes.";
        }
        catch (OperationCanceledException)
        {
            if (!closed)
            {
                PreparationState.Text = "Busqueda cancelada. Vinculacion pendiente.";
            }
        }
        catch (SocketException)
        {
            if (!closed)
            {
                PreparationState.Text = "No fue posible buscar en esta red. Revise la conexion o indique la direccion del servidor. Vinculacion pendiente.";
            }
        }
        finally
        {
            search = null;
            if (!closed)
            {
                SearchServers.IsEnabled = true;
                CancelSearch.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Cancels the running search, if any; the search handler's finally block then restores the
    /// buttons.
    /// </summary>
    private void CancelSearch_Click(object sender, RoutedEventArgs e)
    {
        search?.Cancel();
    }

    /// <summary>
    /// Copies the endpoint and server id of the chosen server into the boxes that
    /// EnrollStationAsync reads. A deselection, with no DiscoveredServer, leaves them unchanged.
    /// </summary>
    private void Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Servers.SelectedItem is not DiscoveredServer server) return;
        ManualAddress.Text = server.Endpoint;
        TrustedServerId.Text = server.ServerId.ToString("N");
        PreparationState.Text =
            "Servidor seleccionado: " + server.Name +
            ". Identidad y vinculacion pendientes; aun no se enviaron credenciales.";
    }

    /// <summary>
    /// Installs a server's initial trust from a JSON file and shows its server id, business name
    /// and fingerprint so they can be compared with the administrator's copy. An
    /// UnauthorizedAccessException is reported as a different trust already installed for that
    /// server; other failures say the file is not valid.
    /// </summary>
    private void ImportTrust_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null || search is not null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Confianza inicial del servidor (*.json)|*.json|Todos los archivos (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var trusted = TrustedServerAuthority.Import(File.ReadAllBytes(dialog.FileName));
            TrustedServerId.Text = trusted.Bundle.ServerId.ToString("N");
            PreparationState.Text =
                $"Confianza inicial importada: {trusted.Bundle.BusinessName}.\nHuella: {trusted.Bundle.AuthoritySha256}\nCompruebe la huella con el administrador del servidor. Vinculacion pendiente; aun no se enviaron credenciales.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
            ArgumentException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            PreparationState.Text = ex is UnauthorizedAccessException
                ? "Ya existe otra confianza instalada para ese servidor; no se reemplazo."
                : "El archivo no es una confianza inicial valida. No se instalo ninguna confianza.";
        }
    }

    /// <summary>
    /// Parses the manual address only to check it and clears the list selection. The endpoint is
    /// not stored; EnrollStationAsync parses ManualAddress again.
    /// </summary>
    private void UseAddress_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var endpoint = ServerEndpoint.Parse(ManualAddress.Text);
            Servers.SelectedIndex = -1;
            PreparationState.Text = $"Direccion seleccionada: {endpoint}. Identidad y vinculacion pendientes; aun no se enviaron credenciales.";
        }
        catch (ArgumentException)
        {
            PreparationState.Text = "Direccion no valida. Indique el nombre o IP local y, opcionalmente, el puerto. Vinculacion pendiente.";
        }
    }

    /// <summary>
    /// Each enrollment admin button maps to a fixed operation name passed to EnrollmentAdminAsync.
    /// </summary>
    private async void SavePairing_Click(object sender, RoutedEventArgs e) => await EnrollmentAdminAsync("PreparePairing");
    private async void RecoverPairing_Click(object sender, RoutedEventArgs e) => await EnrollmentAdminAsync("RecoverPairing");
    private async void StartEnrollment_Click(object sender, RoutedEventArgs e) => await EnrollmentAdminAsync("StartEnrollment");
    private async void StopEnrollment_Click(object sender, RoutedEventArgs e) => await EnrollmentAdminAsync("StopEnrollment");
    private async void RefreshEnrollment_Click(object sender, RoutedEventArgs e) => await EnrollmentAdminAsync("InspectEnrollment");
    /// <summary>
    /// Approves the selected pending station only after the user confirms its name, station id,
    /// request id and fingerprint. The command sends the request id and its SHA-256 fingerprint.
    /// </summary>
    private async void ApproveStation_Click(object sender, RoutedEventArgs e)
    {
        if (preparation is not null || PendingStations.SelectedItem is not PendingStationView station) return;
        if (!SelnoliaConfirmBox.Confirm("Autorizar estacion",
            $"Estacion: {station.Name}\nIdentidad: {station.StationId:N}\nSolicitud: {station.RequestId:N}\nHuella: {station.RequestSha256}\n\nConfirme que la identidad y la huella coinciden con la solicitud mostrada en la computadora del negocio.",
            SelnoliaMessageType.Warning, this, "Si", "No", true))
            return;
        await EnrollmentAdminAsync("ApproveStation", new StationAdministrationCommand(station.RequestId, station.RequestSha256));
    }

    /// <summary>
    /// Revokes a station by id after confirmation. The text must parse as a Guid other than
    /// Guid.Empty; the command carries the station id and no fingerprint.
    /// </summary>
    private async void RevokeStation_Click(object sender, RoutedEventArgs e)
    {
        if (preparation is not null || !Guid.TryParse(RevokeStationId.Text, out var stationId) || stationId == Guid.Empty)
        {
            PreparationState.Text = "Indique la identidad completa de la estacion que desea revocar.";
            return;
        }
        if (!SelnoliaConfirmBox.Confirm("Revocar estacion", $"Estacion: {stationId:N}\n\nSe retirara su autorizacion sin borrar el historial. La misma identidad no se podra volver a registrar.",
            SelnoliaMessageType.Warning, this, "Si", "No", true))
            return;
        await EnrollmentAdminAsync("RevokeStation", new StationAdministrationCommand(stationId, null));
    }

    /// <summary>
    /// Copies the selected registered station's id into the revoke box in the same dashless form
    /// that RevokeStation_Click accepts.
    /// </summary>
    private void RegisteredStation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RegisteredStations.SelectedItem is RegisteredStationView station)
            RevokeStationId.Text = station.StationId.ToString("N");
    }

    /// <summary>
    /// Sends one enrollment admin operation to the local service, with no timeout. Only
    /// PreparePairing needs the password and its confirmation to match; on a mismatch both boxes
    /// are cleared and nothing is sent. Every operation clears both boxes in the finally block.
    /// </summary>
    private async Task EnrollmentAdminAsync(string operation, StationAdministrationCommand? station = null)
    {
        if (preparation is not null || closed) return;
        string? pairingPassword = null;
        if (operation == "PreparePairing")
        {
            if (PairingSecret.Password != PairingSecretConfirmation.Password)
            {
                PairingSecret.Clear();
                PairingSecretConfirmation.Clear();
                PreparationState.Text = "La confirmación no coincide. La clave anterior, si existe, no fue sustituida.";
                return;
            }
            // The password is sent only for PreparePairing; other operations send null.
            pairingPassword = PairingSecret.Password;
        }
        using var request = new CancellationTokenSource();
        preparation = request;
        EnrollmentAdminPanel.IsEnabled = false;
        PreparationState.Text = "Aplicando la operación administrativa en el servidor...";
        try
        {
            var reply = await LocalBusinessClient.PrepareEnrollmentAsync(operation, pairingPassword, station, request.Token);
            // PreparePairing shows a fixed message instead of the reply text, and ApproveStation
            // adds a note about when the station certificate is delivered.
            if (operation == "PreparePairing") PreparationState.Text = "Clave guardada como verificador protegido. No se mostrará ni guardará en texto claro.";
            else if (operation == "ApproveStation") PreparationState.Text = reply.Message + "\nEl certificado de estación solo se entregará durante ese cliente pendiente.";
            else PreparationState.Text = reply.Message;
        }
        catch (OperationCanceledException) { if (!closed) PreparationState.Text = "No se confirmó la operación. Revise el estado antes de repetirla."; }
        catch (SocketException) { if (!closed) PreparationState.Text = "El servicio local no respondió. No asuma el resultado hasta inspeccionar."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        { if (!closed) PreparationState.Text = "No se confirmó la operación; no se sustituyeron la clave ni la identidad del servidor. Revise componentes e intente de nuevo."; }
        finally { preparation = null; PairingSecret.Clear(); PairingSecretConfirmation.Clear(); if (!closed) EnrollmentAdminPanel.IsEnabled = true; }
    }

    private async void SubmitStation_Click(object sender, RoutedEventArgs e) => await EnrollStationAsync(false);
    private async void RecoverStation_Click(object sender, RoutedEventArgs e) => await EnrollStationAsync(true);

    /// <summary>
    /// Enrolls or recovers this station with the server: parse the address, require a server id,
    /// load the installed trust for it, validate the request fields, open or create the station's
    /// private identity, send the request and save the connection once approved. Parsing and
    /// validation errors are caught below with the network failures.
    /// </summary>
    private async Task EnrollStationAsync(bool recover)
    {
        if (closed || search is not null || preparation is not null)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        preparation = cancellation;
        ClientPanel.IsEnabled = false;
        try
        {
            var endpoint = ServerEndpoint.Parse(ManualAddress.Text);
            // The server id must be a real Guid other than Guid.Empty; it usually comes from a
            // selected server, imported trust or restored settings.
            if (!Guid.TryParse(TrustedServerId.Text, out var serverId) || serverId == Guid.Empty)
            {
                throw new ArgumentException("Missing approved server identity.");
            }
            var trusted = TrustedServerAuthority.LoadInstalled(serverId);
            var station = ClientStationName.Text.Trim();
            var pairingPassword = ClientPairingSecret.Password;
            // This request, with a new request id and an empty field, is used only to validate the
            // station name, password and ids before anything is sent; EnrollAsync receives the
            // values separately.
            StationEnrollmentProtocol.ValidateMetadata(new StationEnrollmentRequest(
                1,
                recover ? "Recover" : "Submit",
                serverId,
                Guid.NewGuid(),
                station,
                "",
                pairingPassword));
            // An existing station profile for this server is reused. Recovery without one throws
            // InvalidDataException, and a new submission creates one.
            var privateIdentity = StationEnrollmentProfile.Exists(serverId)
                ? StationEnrollmentProfile.Open(serverId)
                : recover
                    ? throw new InvalidDataException("Station enrollment has not been created.")
                    : StationEnrollmentProfile.Create(serverId);
            using (privateIdentity)
            {
                PreparationState.Text = "Verificando el servidor y enviando la solicitud de vinculacion...";
                // The request always goes to the parsed host on a fixed port; any port typed in
                // the address is not used here.
                var reply = await StationEnrollmentClient.EnrollAsync(
                    new ServerEndpoint(endpoint.Host, 41730),
                    trusted,
                    privateIdentity,
                    station,
                    pairingPassword,
                    recover,
                    cancellation.Token);
                // The approved connection is saved before the closed check, so an approval
                // received after the window closed is still kept.
                if (reply.Code == "APPROVED")
                {
                    StationConnectionSettings.SaveApproved(
                        new ServerEndpoint(endpoint.Host, 41730), station, trusted, privateIdentity);
                }
                if (closed)
                {
                    return;
                }
                // Each reply code has its own message. For example, "PENDING" shows the station
                // id, request id and fingerprint for the administrator to compare, and an unknown
                // code is reported as a blocked enrollment state.
                PreparationState.Text = reply.Code switch
                {
                    "PENDING" => $"Solicitud pendiente de aprobacion en el servidor.\nEstacion: {privateIdentity.StationId:N}\nSolicitud: {reply.RequestId:N}\nHuella: {reply.RequestSha256}",
                    "APPROVED" => $"Autorizacion recibida: certificado de estacion y conexion guardados.\nEstacion: {privateIdentity.StationId:N}\nVinculacion completada; acceso a los datos del servidor pendiente de comprobar.",
                    "DENIED" => "El servidor no autorizo esta solicitud. Verifique contrasena, aprobacion administrativa y que la estacion no este revocada.",
                    _ => "El servidor tiene el estado de vinculacion bloqueado. No se sustituyo la identidad ni se concedio acceso."
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
            ArgumentException or SocketException or OperationCanceledException or
            JsonException or System.Security.Authentication.AuthenticationException or
            System.Security.Cryptography.CryptographicException)
        {
            if (!closed)
                PreparationState.Text = "No se pudo confirmar la vinculacion. Revise confianza inicial, identidad del servidor, direccion, contrasena y que el administrador haya abierto la vinculacion. Una clave perdida no se reemplaza automaticamente.";
        }
        finally
        {
            // The pairing password box is cleared on every path, including failed validation.
            ClientPairingSecret.Clear();
            preparation = null;
            if (!closed)
            {
                ClientPanel.IsEnabled = true;
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the station sign-in window for a saved, approved station. A missing configuration is
    /// turned into InvalidDataException so it gets the same "complete the enrollment first" message
    /// as an unreadable one.
    /// </summary>
    private void OpenStationAccess_Click(object sender, RoutedEventArgs e)
    {
        if (closed || preparation is not null || search is not null) return;
        try
        {
            var settings = StationConnectionSettings.ReadInstalled()
                ?? throw new InvalidDataException("No approved station configuration.");
            new StationSignInWindow(settings) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or JsonException or
            System.Security.Cryptography.CryptographicException)
        {
            PreparationState.Text =
                "Primero complete la vinculacion y reciba la autorizacion de esta estacion. No se abrira el acceso local como alternativa.";
        }
    }

    /// <summary>
    /// Fills the station fields from saved settings, if present, without sending anything.
    /// Unreadable settings only change the message and leave the boxes as they were.
    /// </summary>
    private void RestoreStationConnection()
    {
        try
        {
            var settings = StationConnectionSettings.ReadInstalled();
            if (settings is null) return;
            TrustedServerId.Text = settings.ServerId.ToString("N");
            ClientStationName.Text = settings.StationName;
            ManualAddress.Text = settings.EnrollmentEndpoint;
            PreparationState.Text =
                "Identidad y certificado guardados verificados. No se envio ninguna contrasena. El inicio de sesion comercial sigue pendiente de integracion.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or JsonException or
            System.Security.Cryptography.CryptographicException)
        {
            PreparationState.Text =
                "La configuracion guardada no pudo validarse. Revise confianza, certificado e identidad de estacion; no se creara una identidad sustituta ni se enviaran credenciales automaticamente.";
        }
    }
}
