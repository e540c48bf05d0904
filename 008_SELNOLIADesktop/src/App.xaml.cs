/*
 * Starts the desktop application and decides which window opens first. OnStartup either runs a
 * standalone network-server configuration dialog when launched with that flag, or takes a
 * single-instance lock, reads the installed mode and tries to prepare a Server or Client database
 * connection without user input. If preparation fails, it shows NetworkSetupWindow, and that
 * window calls the internal methods here to save verified profiles or to open the desktop.
 * StartOriginalDesktop is the shared path to LoginWindow: it checks, initializes and migrates the
 * database, runs startup validation and the license check, then shows the login. The flags
 * _standardStartup and _openingServerDesktop make the setup methods run only while the setup
 * window is main and no desktop is opening. Unhandled exceptions are reported as a setup failure
 * before the standard startup begins, and as a logged incident after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using SELNOLIA.Core;
using SELNOLIA.Data.Context;
using SELNOLIA.Data.Networking;
using Selnolia.AutoNet.Agent;

namespace SELNOLIA.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Taken in OnStartup and released in OnExit. OpenAdministrativeConfiguration releases it
        /// early and takes it back if launching the assistant fails.
        /// </summary>
        private readonly ApplicationLockService _applicationLock = new ApplicationLockService();
        /// <summary>
        /// A start is recorded only inside StartOriginalDesktop, and OnExit records a clean close
        /// only when that path ran.
        /// </summary>
        private readonly CrashRecoveryService _crashRecovery = new CrashRecoveryService();
        /// <summary>
        /// Set to true when StartOriginalDesktop begins and never reset. From then on every
        /// setup-window method throws, and global errors are logged as incidents.
        /// </summary>
        private bool _standardStartup;
        /// <summary>
        /// True while an open-desktop call is awaiting. A second click from the setup window during
        /// that await hits the guard instead of starting an overlapping transition.
        /// </summary>
        private bool _openingServerDesktop;

        /// <summary>
        /// Prepares SQL Server with the given connection. It then writes a new server deployment
        /// with a fresh GUID and a random admin key, taking the data source and catalog from the
        /// configured connection string as read after preparation.
        /// </summary>
        internal async System.Threading.Tasks.Task ConfigureNetworkManagerServerAsync(
            string connection,
            string name,
            string origin,
            string password,
            string certificate,
            string certificatePassword,
            System.Threading.CancellationToken cancellationToken)
        {
            // These calls are valid only from the Server setup window, before any desktop has
            // started or is opening.
            if (_standardStartup ||
                _openingServerDesktop ||
                MainWindow is not NetworkSetupWindow window ||
                InstallationModeService.ReadInstalled() != InstallationMode.Server)
            {
                throw new InvalidOperationException("Solo disponible en la configuracion Servidor.");
            }

            await DirectSqlServerStartupService.PrepareAsync(
                cancellationToken,
                connection).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // The await may outlast the setup window. If the window was closed or replaced,
            // nothing is saved and the caller sees a cancellation.
            if (!window.IsLoaded || MainWindow != window) throw new OperationCanceledException("La configuracion ya no esta abierta.");
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(DatabaseService.ObtenerConnectionStringConfigurado());
            // The admin key is 32 random bytes, which gives 64 hex characters. The client source
            // always gets a "tcp:" prefix: "lpc:HOST\SQLEXPRESS" becomes "tcp:HOST\SQLEXPRESS",
            // "tcp:HOST" stays "tcp:HOST", and "HOST,1433" becomes "tcp:HOST,1433".
            var config = new ServerDeploymentOptions
            {
                ServerId = Guid.NewGuid().ToString("D"),
                ServerName = name,
                PublicHttpsOrigin = origin,
                PairingPassword = password,
                AdminApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                SqlAdministrativeDataSource = builder.DataSource,
                SqlClientDataSource = "tcp:" + (builder.DataSource.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase) || builder.DataSource.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? builder.DataSource[4..] : builder.DataSource),
                SqlDatabaseName = builder.InitialCatalog
            };
            ServerDeploymentConfiguration.SaveNew(config, certificate, certificatePassword, null);
        }

        /// <summary>
        /// Same preparation as above, but only the direct server profile is stored. Unlike the
        /// Network Manager variant, a window that has gone away makes it return quietly instead of
        /// throwing.
        /// </summary>
        internal async System.Threading.Tasks.Task ConfigureDirectServerAsync(
            string connection,
            System.Threading.CancellationToken cancellationToken)
        {
            if (_standardStartup ||
                _openingServerDesktop ||
                MainWindow is not NetworkSetupWindow window ||
                InstallationModeService.ReadInstalled() != InstallationMode.Server)
            {
                throw new InvalidOperationException("Solo disponible en la configuracion Servidor.");
            }
            await DirectSqlServerStartupService.PrepareAsync(
                cancellationToken,
                connection).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // Skips saving when the setup window is no longer the loaded main window after the
            // await.
            if (!window.IsLoaded || MainWindow != window) return;
            DirectSqlServerProfile.Save(DatabaseService.ObtenerConnectionStringConfigurado());
        }

        /// <summary>
        /// Client-mode counterpart: connects to the given SQL connection string, saves it as the
        /// direct client profile and replaces the setup window with the login desktop.
        /// </summary>
        internal async System.Threading.Tasks.Task OpenDirectClientDesktopAsync(
            string connectionString,
            System.Threading.CancellationToken cancellationToken)
        {
            if (_standardStartup ||
                _openingServerDesktop ||
                MainWindow is not NetworkSetupWindow previous ||
                InstallationModeService.ReadInstalled() != InstallationMode.Client)
            {
                throw new InvalidOperationException("Solo disponible en la configuracion Cliente.");
            }
            // Set before the first await so repeated requests are rejected by the guard until the
            // finally block runs.
            _openingServerDesktop = true;
            try
            {
                await DatabaseService.UseDirectClientConnectionAsync(connectionString, cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                // The setup window may have closed during the await; the desktop is then not
                // started.
                if (!previous.IsLoaded || MainWindow != previous) return;
                DirectSqlClientProfile.Save(DatabaseService.ObtenerConnectionStringConfigurado());
                // On success this sets MainWindow to LoginWindow. If it shuts down early,
                // MainWindow still points at the setup window.
                StartOriginalDesktop(InstallationMode.Client);
                // Closes the setup window only when StartOriginalDesktop actually replaced it. The
                // login window is already shown, so closing the setup window does not end the
                // application.
                if (previous.IsLoaded && MainWindow != previous) previous.Close();
            }
            finally
            {
                // Cleared even on failure. If StartOriginalDesktop ran, _standardStartup still
                // blocks further setup calls.
                _openingServerDesktop = false;
            }
        }

        /// <summary>
        /// Opens the Server desktop from the setup window, preparing either through the
        /// intermediate service or through the saved direct profile, with no cancellation.
        /// </summary>
        internal async System.Threading.Tasks.Task OpenPreparedServerDesktopAsync()
        {
            if (_standardStartup ||
                _openingServerDesktop ||
                MainWindow is not NetworkSetupWindow previous ||
                InstallationModeService.ReadInstalled() != InstallationMode.Server)
            {
                throw new InvalidOperationException("Solo disponible en la configuracion de servidor.");
            }
            _openingServerDesktop = true;
            try
            {
                // The feature switch picks the same preparation path that OnStartup uses for
                // Server mode.
                if (IntermediateServiceFeature.IsEnabled)
                {
                    await ServerDesktopStartupService.PrepareAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
                }
                else
                {
                    // The direct path needs a profile already saved by ConfigureDirectServerAsync.
                    var profile = DirectSqlServerProfile.Load() ??
                        throw new InvalidOperationException("Guarde primero la configuracion verificada del Servidor.");
                    await DirectSqlServerStartupService.PrepareAsync(
                        System.Threading.CancellationToken.None,
                        profile).ConfigureAwait(true);
                }
                if (!previous.IsLoaded || MainWindow != previous) return;
                StartOriginalDesktop(InstallationMode.Server);
                if (previous.IsLoaded && MainWindow != previous) previous.Close();
            }
            finally
            {
                _openingServerDesktop = false;
            }
        }

        /// <summary>
        /// Unlike the other setup methods, this one does not check _openingServerDesktop.
        /// </summary>
        internal void OpenAdministrativeConfiguration()
        {
            if (_standardStartup ||
                MainWindow is not NetworkSetupWindow ||
                InstallationModeService.ReadInstalled() != InstallationMode.Server)
            {
                throw new InvalidOperationException("Solo disponible en la configuracion de servidor.");
            }
            // Releases the single-instance lock before launching the assistant, then shuts down.
            _applicationLock.Dispose();
            try
            {
                ServerSetupAssistantService.OpenAdministrativeAssistant();
                Shutdown();
            }
            catch
            {
                // If launching fails, it tries to take the lock again. If the lock cannot be
                // retaken it shuts down, and either way the error is rethrown to the caller.
                if (!_applicationLock.Iniciar()) Shutdown();
                throw;
            }
        }

        /// <summary>
        /// async void, so exceptions not caught here reach the dispatcher handler registered below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // During startup no window may end the process by closing, including message boxes and
            // dialogs. The mode switches to OnLastWindowClose only once a real main window is
            // shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // This path takes no single-instance lock and registers no global handlers. It expects
            // exactly two arguments, the flag and one value handed to the window.
            if (e.Args.Length > 0 && e.Args[0] == "--configure-network-server")
            {
                try
                {
                    if (e.Args.Length != 2) throw new ArgumentException("Solicitud de configuracion no valida.");
                    var configurationWindow = new NetworkServerConfigurationWindow(e.Args[1]);
                    MainWindow = configurationWindow;
                    configurationWindow.ShowDialog();
                    Shutdown();
                }
                catch (Exception fatalSetupError)
                {
                    ServerConfigurationFailureDialog.Create(fatalSetupError).ShowDialog();
                    // Exit code 1 marks a failed configuration request.
                    Shutdown(1);
                }
                return;
            }

            // Registered before any awaited work so failures in the preparation steps are
            // reported.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // A second instance shows a warning and exits.
            if (!_applicationLock.Iniciar())
            {
                SelnoliaMessageBox.Show("SELNOLIA Enterprise ya está abierto", "Solo se permite una instancia del sistema por equipo.", SelnoliaMessageType.Warning);
                Shutdown();
                return;
            }

            InstallationMode installationMode;
            try
            {
                // Only the listed exceptions are treated as a bad installation profile. Any other
                // exception propagates to the global handlers, which show the setup-failure
                // message because _standardStartup is still false.
                installationMode = InstallationModeService.ReadInstalled();
            }
            catch (Exception setupProfileError) when (
                setupProfileError is IOException ||
                setupProfileError is UnauthorizedAccessException ||
                setupProfileError is JsonException ||
                setupProfileError is InvalidDataException ||
                setupProfileError is ArgumentException)
            {
                SelnoliaMessageBox.Show(
                    "Perfil de instalacion no valido",
                    "No se pudo verificar la modalidad de este equipo. No se intentara abrir SQL ni cambiar a otra modalidad. " +
                    setupProfileError.Message,
                    SelnoliaMessageType.Error);
                Shutdown();
                return;
            }
            // Set to true for either successful Server preparation path, not only the intermediate
            // service.
            var intermediateServicePrepared = false;
            // Direct SQL path. With no saved profile the flag stays false and the setup window
            // opens.
            if (installationMode == InstallationMode.Server &&
                !IntermediateServiceFeature.IsEnabled)
            {
                try
                {
                    // Preparation gets 30 seconds; a timeout surfaces as
                    // OperationCanceledException and is absorbed below.
                    using var cancellation = new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(30));
                    var profile = DirectSqlServerProfile.Load();
                    if (profile is not null)
                    {
                        await DirectSqlServerStartupService.PrepareAsync(
                            cancellation.Token,
                            profile).ConfigureAwait(true);
                        intermediateServicePrepared = true;
                    }
                }
                catch (Exception profileError) when (
                    profileError is IOException ||
                    profileError is UnauthorizedAccessException ||
                    profileError is Microsoft.Data.SqlClient.SqlException ||
                    profileError is ArgumentException ||
                    profileError is InvalidOperationException ||
                    profileError is OperationCanceledException ||
                    profileError is SecurityException ||
                    profileError is CryptographicException)
                {
                    // The configuration window remains available to correct the direct SQL profile.
                }
            }
            // Network Manager path, with no timeout. The listed failures leave the flag false.
            if (installationMode == InstallationMode.Server &&
                IntermediateServiceFeature.IsEnabled)
            {
                try
                {
                    await ServerDesktopStartupService.PrepareAsync(
                        System.Threading.CancellationToken.None).ConfigureAwait(true);
                    intermediateServicePrepared = true;
                }
                catch (Exception networkManagerError) when (
                    networkManagerError is IOException ||
                    networkManagerError is UnauthorizedAccessException ||
                    networkManagerError is System.ComponentModel.Win32Exception ||
                    networkManagerError is OperationCanceledException ||
                    networkManagerError is JsonException ||
                    networkManagerError is ArgumentException)
                {
                    // The configuration window remains available when Network Manager cannot start.
                }
            }
            // Client preparation. A Network Manager agent profile takes precedence; without one,
            // the saved direct client profile is used.
            var directClientPrepared = false;
            if (installationMode == InstallationMode.Client)
            {
                try
                {
                    var managerProfile = AgentProfileStore.Load();
                    using var cancellation = new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(30));
                    var directConnectionString = managerProfile is not null
                        ? await NetworkManagerClientAccess.GetConnectionAsync(
                            managerProfile,
                            cancellation.Token).ConfigureAwait(true)
                        : DirectSqlClientProfile.Load();
                    if (directConnectionString is not null)
                    {
                        // A separate 30-second budget, so time spent asking Network Manager does
                        // not shorten the database connection attempt.
                        using var databaseCancellation = new System.Threading.CancellationTokenSource(
                            TimeSpan.FromSeconds(30));
                        await DatabaseService.UseDirectClientConnectionAsync(
                            directConnectionString,
                            databaseCancellation.Token).ConfigureAwait(true);
                        // Only a connection string obtained from Network Manager is written back
                        // as the direct client profile.
                        if (managerProfile is not null)
                            DirectSqlClientProfile.Save(directConnectionString);
                        directClientPrepared = true;
                    }
                }
                catch (TerminalAccessDeniedException)
                {
                    // The client must remain closed; do not silently open this terminal in Server mode.
                }
                catch (Exception directClientError) when (
                    directClientError is IOException ||
                    directClientError is UnauthorizedAccessException ||
                    directClientError is System.Security.Cryptography.CryptographicException ||
                    directClientError is Microsoft.Data.SqlClient.SqlException ||
                    directClientError is ArgumentException ||
                    directClientError is InvalidOperationException ||
                    directClientError is OperationCanceledException ||
                    directClientError is System.Net.Http.HttpRequestException ||
                    directClientError is JsonException)
                {
                    // The connection window remains available to verify Network Manager and the server.
                }
            }
            // Any unprepared Server or Client falls back to the setup window. Other modes always
            // go straight to StartOriginalDesktop. Example: Client with no agent profile and no
            // saved direct profile leaves the flag false, so the window opens.
            if ((installationMode == InstallationMode.Client && !directClientPrepared) ||
                (installationMode == InstallationMode.Server && !intermediateServicePrepared))
            {
                MainWindow = new NetworkSetupWindow(installationMode);
                // From here the application ends when the setup window and any windows opened from
                // it are closed.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                MainWindow.Show();
                return;
            }
            StartOriginalDesktop(installationMode);
        }

        /// <summary>
        /// Common desktop start: it resolves and validates the database, then shows the login
        /// window. It can be called from OnStartup or from the setup window.
        /// </summary>
        private void StartOriginalDesktop(InstallationMode installationMode)
        {
            // Set before any work so the global handler switches to incident logging and the setup
            // methods are locked out, even if this method later shuts down.
            _standardStartup = true;
            RuntimePathService.EnsureEnvironment();
            _crashRecovery.RegistrarInicio();

            string connectionString;
            try
            {
                connectionString = DatabaseService.ObtenerConnectionStringConfigurado();
                // Clients use the central database as it is; only non-Client modes may create it
                // or apply migrations.
                if (installationMode != InstallationMode.Client)
                {
                    // A database may be created only when no explicit connection string is
                    // configured.
                    new DatabaseInitializerService().EnsureInitialized(
                        connectionString,
                        allowCreateDatabase: !DatabaseService.TieneConnectionStringConfiguradoExplicito());
                    new DatabaseMigrationService().AplicarActualizacionesPendientes(connectionString);
                }
            }
            catch (Exception ex)
            {
                // Checks run in a fixed order, so maintenance, certificate and
                // protected-connection errors shut down before any recovery or setup dialog.
                if (ex is DatabaseMaintenanceRequiredException maintenanceException)
                {
                    SelnoliaMessageBox.Show("Mantenimiento SQL requerido", maintenanceException.Message, SelnoliaMessageType.Warning);
                    Shutdown();
                    return;
                }
                if (SqlStartupFailure.IsCertificateFailure(ex))
                {
                    SelnoliaMessageBox.Show(
                        "Certificado SQL no confiable",
                        "SQL Server respondio, pero no fue posible validar su certificado. La base configurada se conserva. Para una conexion de red, configure un certificado vigente y confiable con el nombre del servidor correcto. No se desactivara la validacion de seguridad.",
                        SelnoliaMessageType.Error);
                    Shutdown();
                    return;
                }
                // These inner errors concern the stored protected connection, so the application
                // stops instead of going on to recovery or the setup dialog.
                if (ex.InnerException is System.Security.Cryptography.CryptographicException ||
                    ex.InnerException is IOException ||
                    ex.InnerException is UnauthorizedAccessException)
                {
                    // Do not create a new empty database.
                    SelnoliaMessageBox.Show("Conexion SQL protegida", ex.Message, SelnoliaMessageType.Error);
                    Shutdown();
                    return;
                }
                // Server and Client depend on the central database and never fall back to
                // recovery.
                if (installationMode is InstallationMode.Server or InstallationMode.Client)
                {
                    SelnoliaMessageBox.Show(
                        "Base central no disponible",
                        "No fue posible abrir la base central configurada. No se usara otra base ni se intentara recuperacion en LocalDB.",
                        SelnoliaMessageType.Error);
                    Shutdown();
                    return;
                }
                // Only the remaining modes reach automatic recovery.
                var recovery = new DatabaseAutoRecoveryService().TryRecover(ex);
                if (recovery.Recovered)
                {
                    // Recovery may have changed the configured connection, so it is read again.
                    connectionString = DatabaseService.ObtenerConnectionStringConfigurado();
                }
                else if (DatabaseService.TieneConnectionStringConfiguradoExplicito())
                {
                    // With an explicit connection that could not be recovered, the startup
                    // diagnostic and the recovery result are joined, logged as an incident and
                    // shown before exit.
                    var diagnostic = new DatabaseDiagnosticService().BuildStartupDiagnostic(ex) +
                        Environment.NewLine + Environment.NewLine +
                        "Resultado de recuperación automática:" + Environment.NewLine +
                        recovery.Diagnostic;
                    var incidentId = new IncidentService().RegistrarIncidente(
                        "Base de datos",
                        "La conexion de base de datos existente no respondio durante el inicio y la recuperacion automatica no encontro una base valida.",
                        diagnostic,
                        ex.Message,
                        ex);

                    SelnoliaIncidentBox.ShowIncident(
                        "Base de datos",
                        "No fue posible abrir la base de datos configurada.",
                        "SELNOLIA intentó recuperar la conexión automáticamente en LocalDB y SQL Express, pero no encontró una base válida. Presione Diagnóstico y envíe el resultado a soporte.",
                        incidentId,
                        diagnosticDetails: diagnostic);
                    Shutdown();
                    return;
                }
                else
                {
                    // Without an explicit connection the user may configure one; a dialog result
                    // other than true exits.
                    var setupWindow = new DatabaseSetupWindow(ex.Message);
                    if (setupWindow.ShowDialog() != true)
                    {
                        Shutdown();
                        return;
                    }
                    connectionString = DatabaseService.ObtenerConnectionStringConfigurado();
                }
            }

            try
            {
                // Guards the later checks against a null configured string.
                if (connectionString is null)
                    throw new InvalidOperationException("No se confirmo una conexion SQL valida.");
                // Runs for every mode, including Client.
                new DatabaseMigrationService().VerificarSchemaPublicado(connectionString);
                new LocalizationService().ApplyCurrentCulture();
                // Client mode skips this confirmation step.
                if (installationMode != InstallationMode.Client)
                    DatabaseService.ConfirmarMigracionConexionValidada(connectionString);
            }
            catch (Exception ex)
            {
                SelnoliaMessageBox.Show(
                    "Inicio incompleto",
                    "No fue posible completar las comprobaciones finales de la base configurada. No se abrira el sistema con un esquema incompleto. " + ex.Message,
                    SelnoliaMessageType.Error);
                Shutdown();
                return;
            }

#pragma warning disable CA2000
            // The factory gets the method itself, not a captured string, so each context reads the
            // connection configured at that moment.
            DbContextFactory.Configure(DatabaseService.ObtenerConnectionStringConfigurado);
#pragma warning restore CA2000

            // Only failed checks are kept. For example, a failing check named Licencia with detail
            // X adds the line "- Licencia: X".
            var validation = new StartupValidationService().Verificaciones()
                .Where(x => !x.Correcto)
                .ToList();

            if (validation.Count > 0)
            {
                var detalle = string.Join(Environment.NewLine, validation.Select(x => $"- {x.Nombre}: {x.Detalle}"));
                SelnoliaMessageBox.Show(
                    "Sistema no inicializado",
                    "SELNOLIA Enterprise no puede iniciar:" + Environment.NewLine + detalle,
                    SelnoliaMessageType.Error);

                Shutdown();
                return;
            }

            var licenseGuard = new ApplicationLicenseGuardService();
            // When the license guard refuses, the application exits without opening the login.
            if (!licenseGuard.ValidarAntesDeAbrirLogin())
            {
                Shutdown();
                return;
            }

            // Assigned before the first-access message, but shown only after it.
            MainWindow = new LoginWindow();
            try
            {
                // Client mode never asks for a pending administrator password; null means none is
                // pending.
                var clientAdminPassword = installationMode == InstallationMode.Client
                    ? null
                    : new InitialAdministratorAccessService()
                        .GetPending(DatabaseService.ObtenerConnectionStringConfigurado());
                if (clientAdminPassword is not null)
                {
                    SelnoliaMessageBox.Show(
                        "Primer acceso",
                        "Usuario: admin\nContrasena temporal: " + clientAdminPassword + "\n\nDebera cambiarla al iniciar sesion.",
                        SelnoliaMessageType.Info);
                }
            }
            catch (Exception adminPasswordError)
            {
                // A failed read only warns; the login window still opens.
                SelnoliaMessageBox.Show(
                    "Primer acceso",
                    "No fue posible recuperar la credencial inicial protegida. " + adminPasswordError.Message,
                    SelnoliaMessageType.Warning);
            }
            MainWindow.Show();

            // Switched only after the login window is shown, so the application stays alive until
            // its last window closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A clean close is recorded only when the start was recorded.
            if (_standardStartup)
                _crashRecovery.RegistrarCierreLimpio();
            _applicationLock.Dispose();
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running after the report.
            e.Handled = true;
            MostrarIncidenteGlobal(e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Objects that are not Exception instances are ignored.
            if (e.ExceptionObject is Exception ex)
                MostrarIncidenteGlobal(ex);
        }

        private void MostrarIncidenteGlobal(Exception ex)
        {
            // Before the standard startup no SQL-backed incident is logged; the user sees a setup
            // message and the application exits.
            if (!_standardStartup)
            {
                SelnoliaMessageBox.Show("Configuracion inicial", "No fue posible completar la configuracion inicial. No se abrio una conexion SQL. " + ex.Message, SelnoliaMessageType.Error);
                Shutdown();
                return;
            }

            // After the standard startup the error is logged and shown over the current main
            // window, and the application keeps running.
            var incident = new IncidentService();
            var incidentId = incident.RegistrarIncidente(
                "Sistema",
                "Se produjo un error inesperado durante la ejecución del sistema.",
                "Cierre esta ventana e intente nuevamente. Si el problema persiste, contacte a soporte técnico.",
                ex.Message,
                ex);

            SelnoliaIncidentBox.ShowIncident(
                "Sistema",
                "Se produjo un error inesperado durante la ejecución del sistema.",
                "Cierre esta ventana e intente nuevamente. Si el problema persiste, contacte a soporte técnico.",
                incidentId,
                System.Windows.Application.Current.MainWindow);
        }
    }
}
