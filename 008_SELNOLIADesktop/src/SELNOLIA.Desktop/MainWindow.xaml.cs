/*
 * Hosts the application shell: a sidebar of module buttons, a frame that shows one page at a time,
 * a clock, and timers for periodic access checks and for collapsing the sidebar. Each menu click
 * first passes a permission check through the injected menu-access reader, then navigates the
 * frame. Every navigation lands in MainFrame_Navigated, which records the active sidebar key that
 * drives button styling and module recovery. In client installations a DirectSqlDesktopWorkspace,
 * created once on load, pauses and resumes this window's timers through callbacks and asks
 * CanRecoverCurrentModule whether the shown page may stay. Closing the window sets _windowClosed,
 * disposes the workspace and network page and cancels _windowLifetime, and the async clock sync
 * and access check consult these before touching state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using SELNOLIA.Core;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Pages;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds only "collapsed" or "expanded". It is read on load and rewritten on every toggle or
    /// auto-collapse.
    /// </summary>
    private static string SidebarStatePath => Path.Combine(
        RuntimePathService.ConfigDirectory,
        "sidebar_state.txt");

    private readonly IMenuAccessReader _permissionService;
    private readonly IDesktopSessionView _sessionView;
    private readonly IDesktopSignOutWorkflow _signOutWorkflow;
    private readonly IDesktopAccessWorkflow _accessWorkflow;
    /// <summary>
    /// Cancelled and disposed when the window closes. Its token is passed to the access check, so a
    /// check still running at close ends without acting.
    /// </summary>
    private readonly CancellationTokenSource _windowLifetime = new();
    private readonly LocalizationService _localizationService = new();
    /// <summary>
    /// Drives VerificarLicenciaEnEjecucion. The interval is five minutes by default and ten seconds
    /// in client installations, and the timer is stopped while a check runs.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer = new()
    {
        Interval = TimeSpan.FromMinutes(5)
    };
    /// <summary>
    /// Ticks once per second to redraw the clock. ActualizarRelojGlobal also uses the tick to start
    /// a resync once 60 seconds have passed.
    /// </summary>
    private readonly DispatcherTimer _clockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Collapses the expanded sidebar five seconds after the pointer leaves it, unless the pointer
    /// returns first.
    /// </summary>
    private readonly DispatcherTimer _sidebarAutoCloseTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Keeps a second access check from starting when a tick arrives while an earlier check is
    /// still awaiting.
    /// </summary>
    private bool _accessCheckInProgress;
    /// <summary>
    /// Set by the Closed handler. The async methods check it after awaiting, so they stop updating
    /// a closed window.
    /// </summary>
    private bool _windowClosed;
    /// <summary>
    /// Last time reading together with its origin label. The local-machine origin is the starting
    /// value until the first sync completes.
    /// </summary>
    private SystemClockSnapshot _clockSnapshot = new(DateTime.Now, "Equipo local");
    /// <summary>
    /// Local time at which _clockSnapshot was taken. The displayed time is the snapshot plus the
    /// local time elapsed since this base.
    /// </summary>
    private DateTime _clockLocalBase = DateTime.Now;
    private bool _clockSyncInProgress;
    /// <summary>
    /// Starts at MinValue. The constructor's first sync overwrites it before any tick.
    /// </summary>
    private DateTime _lastClockSync = DateTime.MinValue;
    private readonly ISystemClockReader _systemClockService;
    private readonly ISalesWorkflowConfigurationReader _salesWorkflowConfigurationService;
    /// <summary>
    /// Number of inventory alerts from the last refresh. AplicarEstadoBoton uses it to paint the
    /// alerts button orange.
    /// </summary>
    private int _inventarioAlertasCount;
    /// <summary>
    /// True when the sidebar shows only the narrow rail.
    /// </summary>
    private bool _sidebarContraido;
    /// <summary>
    /// Key of the module whose page is shown, set by MarcarModuloActivo. It is empty for pages with
    /// no sidebar entry.
    /// </summary>
    private string _activeSidebarKey = "";
    /// <summary>
    /// Created on first open and reused afterwards, so its state survives navigation. It is
    /// disposed on sign-out and on close.
    /// </summary>
    private NetworkManagerPage? _networkManagerPage;
    /// <summary>
    /// Session generation captured when the network manager is opened or the workspace resumes.
    /// CanAccessNetworkManager requires it to still be current.
    /// </summary>
    private long _networkManagerGeneration;
    /// <summary>
    /// Created only in client installations, in Window_Loaded.
    /// </summary>
    private DirectSqlDesktopWorkspace? _clientWorkspace;
    /// <summary>
    /// Passed to the client workspace. It is the system clock unless the caller supplies another.
    /// </summary>
    private readonly TimeProvider _inactivityClock;
    /// <summary>
    /// Passed through to the client workspace. It is null under the public constructor.
    /// </summary>
    private readonly Func<Func<Window>, IDesktopSignInWorkflow>? _recoveryWorkflowFactory;

    /// <summary>
    /// Builds the window with the concrete services, the system inactivity clock and no recovery
    /// workflow factory.
    /// </summary>
    public MainWindow()
        : this(
            new PermissionService(),
            new LocalDesktopSessionView(),
            new LocalDesktopSignOutWorkflow(),
            new SalesWorkflowConfigurationService(),
            new SystemClockService(),
            new LocalDesktopAccessWorkflow())
    {
    }

    /// <summary>
    /// Uses the same concrete services as the parameterless constructor, but with a caller-supplied
    /// inactivity clock and recovery workflow factory for the client workspace.
    /// </summary>
    internal MainWindow(
        TimeProvider inactivityClock,
        Func<Func<Window>, IDesktopSignInWorkflow> recoveryWorkflowFactory)
        : this(
            new PermissionService(),
            new LocalDesktopSessionView(),
            new LocalDesktopSignOutWorkflow(),
            new SalesWorkflowConfigurationService(),
            new SystemClockService(),
            new LocalDesktopAccessWorkflow(),
            inactivityClock,
            recoveryWorkflowFactory)
    {
    }

    /// <summary>
    /// Every service argument is required and throws ArgumentNullException when null. The
    /// inactivity clock falls back to TimeProvider.System.
    /// </summary>
    internal MainWindow(
        IMenuAccessReader permissionService,
        IDesktopSessionView sessionView,
        IDesktopSignOutWorkflow signOutWorkflow,
        ISalesWorkflowConfigurationReader salesWorkflowConfigurationService,
        ISystemClockReader systemClockService,
        IDesktopAccessWorkflow accessWorkflow,
        TimeProvider? inactivityClock = null,
        Func<Func<Window>, IDesktopSignInWorkflow>? recoveryWorkflowFactory = null)
    {
        _inactivityClock = inactivityClock ?? TimeProvider.System;
        _recoveryWorkflowFactory = recoveryWorkflowFactory;
        _permissionService = permissionService
            ?? throw new ArgumentNullException(nameof(permissionService));
        _sessionView = sessionView
            ?? throw new ArgumentNullException(nameof(sessionView));
        _signOutWorkflow = signOutWorkflow
            ?? throw new ArgumentNullException(nameof(signOutWorkflow));
        _salesWorkflowConfigurationService = salesWorkflowConfigurationService
            ?? throw new ArgumentNullException(nameof(salesWorkflowConfigurationService));
        _systemClockService = systemClockService
            ?? throw new ArgumentNullException(nameof(systemClockService));
        _accessWorkflow = accessWorkflow
            ?? throw new ArgumentNullException(nameof(accessWorkflow));

        // Client installations recheck access every ten seconds instead of every five minutes.
        if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
        {
            _licenseTimer.Interval = TimeSpan.FromSeconds(10);
        }
        // The window refuses to open for normal operation until operations have been authorized.
        // License-only mode is the one exception.
        if (!AppStateService.ModoSoloLicencia && !AppStateService.OperationsAuthorized)
        {
            throw new InvalidOperationException("Debe completar el control de actualizacion antes de operar.");
        }
        InitializeComponent();
        // Must follow InitializeComponent because it writes to the named controls that call
        // creates.
        AplicarIdioma();

        _licenseTimer.Tick += (_, _) => VerificarLicenciaEnEjecucion();
        _licenseTimer.Start();

        _clockTimer.Tick += (_, _) => ActualizarRelojGlobal();
        // Starts an immediate sync, so the first tick already has a snapshot to extrapolate from.
        SincronizarRelojGlobal();
        _clockTimer.Start();

        _sidebarAutoCloseTimer.Tick += (_, _) => AutoCerrarSidebarSiCorresponde();
        // Hovering cancels the pending collapse, and leaving restarts the five-second countdown.
        SidebarPanel.MouseEnter += (_, _) => CancelarAutoCierreSidebar();
        SidebarPanel.MouseLeave += (_, _) => ProgramarAutoCierreSidebar();

        // Teardown order matters. The closed flag is set first so async continuations bail out.
        // Then the workspace and network page are released, and finally the token any running
        // access check holds is cancelled.
        Closed += (_, _) =>
        {
            _windowClosed = true;
            _clientWorkspace?.Dispose();
            _networkManagerPage?.Dispose();
            _licenseTimer.Stop();
            _windowLifetime.Cancel();
            _windowLifetime.Dispose();
            _clockTimer.Stop();
            _sidebarAutoCloseTimer.Stop();
        };
        // Overwrites the localized title that AplicarIdioma set with this fixed text.
        Title = "SELNOLIA Enterprise v1.0";

        // In license-only mode the only page shown is license configuration, and no
        // permission-based start page is built.
        if (AppStateService.ModoSoloLicencia)
        {
            MainFrame.Navigate(new LicenciaConfigPage());
            return;
        }

        MainFrame.Navigate(CrearPaginaInicialPorPermisos());
    }

    /// <summary>
    /// Picks the start page by checking permissions in a fixed priority order and returning the
    /// first match. For example, a non-administrator without Caja rights who may use counter
    /// presale lands on PreventaMostradorPage, even with Inventario rights. A user matching none
    /// gets NotificacionesPage.
    /// </summary>
    private Page CrearPaginaInicialPorPermisos()
    {
        int usuarioId = _sessionView.UserId;

        if (_permissionService.EsAdministradorSistema(usuarioId))
        {
            return new DashboardPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Caja", "Administrar", "Abrir", "CobrarPreventa"))
        {
            return new CajaPage();
        }

        // Depends on both the sales workflow setting and presale permissions. A failure while
        // reading the setting counts as no.
        if (PuedeUsarPreventaMostrador())
        {
            return new PreventaMostradorPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Inventario", "Administrar", "Ver", "Consultar"))
        {
            return new InventarioPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Productos", "Administrar", "Ver"))
        {
            return new ProductosPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Ventas", "Administrar", "Crear", "Ver"))
        {
            return new VentasPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Cotizaciones", "Administrar", "Crear", "Ver"))
        {
            return new CotizacionesPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Compras", "Administrar", "Crear", "Ver"))
        {
            return new ComprasPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Finanzas", "Administrar", "Historial"))
        {
            return new FinanzasPage();
        }

        if (_permissionService.TienePermiso(usuarioId, "Reportes", "Ver"))
        {
            return new ReportesPage();
        }

        return new NotificacionesPage();
    }

    /// <summary>
    /// Refreshes session-dependent UI once the window has loaded: the user label, the alert
    /// indicators, button visibility and the saved sidebar state.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TxtUsuarioSesion.Text =
            _localizationService.T("Main.User") + ": " + _sessionView.DisplayName;
        ActualizarAlertasInventario();
        ActualizarAlertasFinancieras();
        ActualizarVisibilidadDashboard();
        ActualizarVisibilidadPreventa();
        CargarEstadoSidebar();
        ProgramarAutoCierreSidebar();
        // Creates the client workspace once, and only in a client installation with a verified
        // connection and a signed-in user. The callbacks let it pause and resume this window and
        // ask whether the current page may remain after recovery.
        if (_clientWorkspace is null
            && InstallationModeService.ReadInstalled() == InstallationMode.Client
            && DatabaseService.HasVerifiedClientConnection
            && SessionService.UsuarioId > 0)
        {
            _clientWorkspace = new DirectSqlDesktopWorkspace(
                this,
                PauseClientWorkspace,
                ResumeClientWorkspace,
                CanRecoverCurrentModule,
                _inactivityClock,
                _recoveryWorkflowFactory);
        }
    }

    /// <summary>
    /// Called by the client workspace when it locks. It stops all three timers so no access check,
    /// clock redraw or sidebar collapse runs while locked, and it suspends the network page if one
    /// exists.
    /// </summary>
    private void PauseClientWorkspace()
    {
        _licenseTimer.Stop();
        _clockTimer.Stop();
        _sidebarAutoCloseTimer.Stop();
        _networkManagerPage?.SuspendWorkspace();
    }

    /// <summary>
    /// When a client workspace exists, suspension is delegated to it. Otherwise the session is
    /// cleared and the whole window is disabled.
    /// </summary>
    internal void SuspendClientForAccess()
    {
        if (_clientWorkspace is not null)
        {
            _clientWorkspace.SuspendForAuthorization();
            return;
        }
        SessionService.Limpiar();
        IsEnabled = false;
    }

    /// <summary>
    /// Called by the client workspace after it unlocks. It refreshes the generation so the network
    /// manager accepts the restored session, reloads the user label and visibility, and restarts
    /// the license and clock timers. The sidebar timer restarts on the next mouse leave or toggle.
    /// </summary>
    private void ResumeClientWorkspace()
    {
        _networkManagerGeneration = SessionService.Generation;
        _networkManagerPage?.ResumeWorkspace();
        TxtUsuarioSesion.Text = _localizationService.T("Main.User") + ": " + _sessionView.DisplayName;
        ActualizarVisibilidadDashboard();
        ActualizarVisibilidadPreventa();
        _licenseTimer.Start();
        _clockTimer.Start();
    }

    /// <summary>
    /// Tells the client workspace whether the current page may stay after recovery. A closed window
    /// or unauthorized operations answer no and administrators answer yes. Otherwise the active
    /// sidebar key is mapped to a permission module and checked.
    /// </summary>
    private bool CanRecoverCurrentModule()
    {
        if (_windowClosed || !AppStateService.OperationsAuthorized)
        {
            return false;
        }
        if (_permissionService.EsAdministradorSistema(_sessionView.UserId))
        {
            return true;
        }
        // Example: on KardexPage the key is "Kardex", which maps to "Inventario", so access to
        // Inventario decides. Dashboard, NetworkManager and pages without a key map to an empty
        // module, which refuses non-administrators.
        string module = _activeSidebarKey switch
        {
            "Dashboard" or "NetworkManager" or "" => "",
            "Kardex" or "AlertasInventario" => "Inventario",
            "Facturacion" => "FacturacionElectronica",
            _ => _activeSidebarKey
        };
        // MarcarModuloActivo gives CotizacionesPage an empty key, so the page type is tested
        // directly here.
        if (MainFrame.Content is CotizacionesPage)
        {
            module = "Cotizaciones";
        }
        return module.Length > 0 && _permissionService.TieneAccesoModulo(_sessionView.UserId, module);
    }

    /// <summary>
    /// Sets every fixed caption from the localization service. The Smart Video and RRHH captions
    /// are literal text.
    /// </summary>
    private void AplicarIdioma()
    {
        Title = _localizationService.T("App.Title") + " v1.0";
        BtnToggleSidebar.ToolTip = _localizationService.T("Main.ToggleSidebar");

        BtnCerrarSesion.Content = _localizationService.T("Main.Logout");

        TxtMenuPrincipal.Text = _localizationService.T("Main.MainMenu");
        TxtAdministracion.Text = _localizationService.T("Main.Administration");
        TxtEmpresaSeccion.Text = _localizationService.T("Main.Company");
        TxtOperaciones.Text = _localizationService.T("Main.Operations");

        BtnDashboard.Content = _localizationService.T("Main.Dashboard");
        BtnVentas.Content = _localizationService.T("Main.Sales");
        BtnCotizaciones.Content = _localizationService.T("Main.Quotes");
        BtnPreventa.Content = _localizationService.T("Main.CounterPresale");
        BtnCompras.Content = _localizationService.T("Main.Purchases");
        BtnCaja.Content = _localizationService.T("Main.CashRegister");
        BtnInventario.Content = _localizationService.T("Main.Inventory");
        BtnKardex.Content = _localizationService.T("Main.Kardex");
        BtnAlertasInventario.Content = _localizationService.T("Main.InventoryAlerts");
        BtnFinanzas.Content = _localizationService.T("Main.Finance");
        BtnProductos.Content = _localizationService.T("Main.Products");
        BtnClientes.Content = _localizationService.T("Main.Customers");
        BtnProveedores.Content = _localizationService.T("Main.Suppliers");
        BtnSeguridad.Content = _localizationService.T("Main.SecurityCenter");
        BtnSmartVideo.Content = "Smart Video POS";
        BtnEmpresa.Content = _localizationService.T("Main.CompanySettings");
        BtnConfiguracion.Content = _localizationService.T("Main.Configuration");
        BtnBackup.Content = _localizationService.T("Main.Backups");
        BtnRRHH.Content = "RRHH";
        BtnNomina.Content = _localizationService.T("Main.Payroll");
        BtnFacturacion.Content = _localizationService.T("Main.FiscalCenter");
        BtnReportes.Content = _localizationService.T("Main.Reports");
        BtnAuditoria.Content = _localizationService.T("Main.Audit");
        BtnImprimirVista.Content = _localizationService.T("Main.PrintA4");
        BtnSalir.Content = _localizationService.T("Main.Exit");

        TxtEstadoSistema.Text = _localizationService.T("Main.Status");
    }

    /// <summary>
    /// The Dashboard and Smart Video buttons appear only for system administrators. The network
    /// manager button follows the same rule but is always hidden in client installations.
    /// </summary>
    private void ActualizarVisibilidadDashboard()
    {
        Visibility visibility = _permissionService.EsAdministradorSistema(_sessionView.UserId)
            ? Visibility.Visible
            : Visibility.Collapsed;

        BtnDashboard.Visibility = visibility;
        BtnSmartVideo.Visibility = visibility;
        BtnNetworkManager.Visibility = InstallationModeService.ReadInstalled() == InstallationMode.Client
            ? Visibility.Collapsed
            : visibility;
    }

    /// <summary>
    /// Shows the presale button only when the sales workflow allows counter presale and the user
    /// has presale rights. Any exception hides it.
    /// </summary>
    private void ActualizarVisibilidadPreventa()
    {
        try
        {
            SalesWorkflowConfigurationModel configuracion = _salesWorkflowConfigurationService.Obtener();
            BtnPreventa.Visibility = configuracion.PermitePreventaMostrador
                && _permissionService.TienePermiso(_sessionView.UserId, "Preventa", "Ver", "Crear")
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
        catch
        {
            BtnPreventa.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Used by the start-page choice. Unlike the button visibility check, it also lists the
    /// EnviarCaja action.
    /// </summary>
    private bool PuedeUsarPreventaMostrador()
    {
        try
        {
            SalesWorkflowConfigurationModel configuracion =
                _salesWorkflowConfigurationService.Obtener();
            return configuracion.PermitePreventaMostrador
                && _permissionService.TienePermiso(
                    _sessionView.UserId,
                    "Preventa",
                    "Ver",
                    "Crear",
                    "EnviarCaja");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Redraws the clock each tick. A remote clock reader is queried on every tick. Otherwise the
    /// time is extrapolated from the last snapshot, and a resync starts once 60 seconds have passed
    /// since the last one began.
    /// </summary>
    private void ActualizarRelojGlobal()
    {
        if (_systemClockService.IsRemote)
        {
            _clockSnapshot = _systemClockService.ObtenerHora();
            TxtRelojGlobal.Text = _clockSnapshot.FechaHora.ToString("hh:mm:ss tt");
            TxtRelojGlobal.ToolTip = "Hora SELNOLIA recibida del servidor";
            return;
        }

        if ((DateTime.Now - _lastClockSync).TotalSeconds >= 60)
        {
            SincronizarRelojGlobal();
        }

        // Example: a snapshot of 10:00:00 taken when the local clock read 09:59:50, redrawn at
        // local 09:59:53, shows 10:00:03.
        DateTime actual = _clockSnapshot.FechaHora.Add(DateTime.Now - _clockLocalBase);
        TxtRelojGlobal.Text = actual.ToString("hh:mm:ss tt");
        // The tooltip tells the user whether the shown time came from SQL Server or from the
        // local-machine fallback.
        TxtRelojGlobal.ToolTip = _clockSnapshot.Origen == "SQL Server"
            ? "Hora SELNOLIA sincronizada con SQL Server"
            : "Hora SELNOLIA usando equipo local porque SQL Server no respondió";
    }

    /// <summary>
    /// Fetches a new snapshot without overlapping fetches. _lastClockSync is stamped before the
    /// await, so ticks during a slow fetch do not start another. The finally clears the in-progress
    /// flag on every path out of the try.
    /// </summary>
    private async void SincronizarRelojGlobal()
    {
        if (_clockSyncInProgress || _windowClosed)
        {
            return;
        }

        _clockSyncInProgress = true;
        _lastClockSync = DateTime.Now;

        try
        {
            // Only the concrete service is moved to a worker thread. Other readers are called
            // inline on the UI thread.
            SystemClockSnapshot snapshot = _systemClockService is SystemClockService
                ? await Task.Run(_systemClockService.ObtenerHora)
                : _systemClockService.ObtenerHora();

            // The window may have closed while the fetch ran. In that case the snapshot is
            // dropped.
            if (_windowClosed)
            {
                return;
            }

            _clockSnapshot = snapshot;
            // Resets the base together with the snapshot so the elapsed-time offset restarts from
            // zero. ActualizarRelojGlobal then redraws at once, and because the sync stamp is
            // fresh it does not resync again.
            _clockLocalBase = DateTime.Now;
            ActualizarRelojGlobal();
        }
        finally
        {
            _clockSyncInProgress = false;
        }
    }

    /// <summary>
    /// Every menu click handler follows this pattern. A permission check shows its own denial
    /// message, then navigation runs through SafeActionService.Ejecutar with a title, a failure
    /// message, a hint and this window.
    /// </summary>
    private void BtnDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Dashboard"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new DashboardPage()),
            "Menú Principal",
            "No fue posible abrir el Dashboard.",
            "Verifique que el módulo Dashboard esté disponible.",
            this);
    }

    /// <summary>
    /// Toggling saves the new state. Collapsing cancels the pending auto-collapse, and expanding
    /// starts a new countdown.
    /// </summary>
    private void BtnToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        _sidebarContraido = !_sidebarContraido;
        AplicarEstadoSidebar();
        GuardarEstadoSidebar();

        if (_sidebarContraido)
        {
            CancelarAutoCierreSidebar();
        }
        else
        {
            ProgramarAutoCierreSidebar();
        }
    }

    /// <summary>
    /// Reads the saved state. A missing file leaves the sidebar expanded, and any trimmed text
    /// other than "collapsed" (any case) means expanded. A read error also resets it to expanded.
    /// </summary>
    private void CargarEstadoSidebar()
    {
        try
        {
            if (File.Exists(SidebarStatePath))
            {
                _sidebarContraido = File.ReadAllText(SidebarStatePath)
                    .Trim()
                    .Equals("collapsed", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            _sidebarContraido = false;
        }

        AplicarEstadoSidebar();
    }

    /// <summary>
    /// Does nothing when the sidebar is already collapsed or the pointer is over the panel. Stop
    /// then Start restarts the five-second interval from now.
    /// </summary>
    private void ProgramarAutoCierreSidebar()
    {
        if (_sidebarContraido || SidebarPanel.IsMouseOver)
        {
            return;
        }

        _sidebarAutoCloseTimer.Stop();
        _sidebarAutoCloseTimer.Start();
    }

    private void CancelarAutoCierreSidebar()
    {
        _sidebarAutoCloseTimer.Stop();
    }

    /// <summary>
    /// Stops the timer so it fires once per countdown, then rechecks both conditions at the moment
    /// of firing before collapsing and saving.
    /// </summary>
    private void AutoCerrarSidebarSiCorresponde()
    {
        _sidebarAutoCloseTimer.Stop();

        if (_sidebarContraido || SidebarPanel.IsMouseOver)
        {
            return;
        }

        _sidebarContraido = true;
        AplicarEstadoSidebar();
        GuardarEstadoSidebar();
    }

    /// <summary>
    /// Writes the state file, creating the config directory first. Write failures are ignored, and
    /// the sidebar still changes on screen.
    /// </summary>
    private void GuardarEstadoSidebar()
    {
        try
        {
            Directory.CreateDirectory(RuntimePathService.ConfigDirectory);
            File.WriteAllText(
                SidebarStatePath,
                _sidebarContraido ? "collapsed" : "expanded");
        }
        catch
        {
        }
    }

    /// <summary>
    /// A width of 58 units shows only the collapsed rail, while 286 shows the scrollable full menu.
    /// The tooltip describes what the toggle will do next.
    /// </summary>
    private void AplicarEstadoSidebar()
    {
        SidebarColumn.Width = new GridLength(_sidebarContraido ? 58 : 286);
        SidebarScroll.Visibility = _sidebarContraido ? Visibility.Collapsed : Visibility.Visible;
        SidebarCollapsedRail.Visibility =
            _sidebarContraido ? Visibility.Visible : Visibility.Collapsed;
        BtnToggleSidebar.ToolTip = _sidebarContraido
            ? _localizationService.T("Main.ExpandSidebar")
            : _localizationService.T("Main.CollapseSidebar");
    }

    private void BtnVentas_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Ventas"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new VentasPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Ventas.",
            "Verifique que el módulo Ventas esté disponible.",
            this);
    }

    private void BtnCotizaciones_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Cotizaciones"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new CotizacionesPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Cotizaciones.",
            "Verifique que el módulo Cotizaciones esté disponible.",
            this);
    }

    private void BtnPreventa_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Preventa"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new PreventaMostradorPage()),
            "Menú Principal",
            "No fue posible abrir Preventa Mostrador.",
            "Verifique que la preventa esté habilitada y que el usuario tenga permisos.",
            this);
    }

    private void BtnCompras_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Compras"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ComprasPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Compras.",
            "Verifique que el módulo Compras esté disponible.",
            this);
    }

    private void BtnCaja_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Caja"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new CajaPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Caja.",
            "Verifique que el módulo Caja esté disponible.",
            this);
    }

    private void BtnInventario_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Inventario"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new InventarioPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Inventario.",
            "Verifique que el módulo Inventario esté disponible.",
            this);
    }

    private void BtnFinanzas_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Finanzas"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new FinanzasPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Finanzas.",
            "Verifique que el módulo Finanzas esté disponible.",
            this);
    }

    /// <summary>
    /// Users, roles, permissions, role-permission, user-role and the security center all use the
    /// Seguridad module check.
    /// </summary>
    private void BtnUsuarios_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new UsuariosPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Usuarios.",
            "Verifique que el módulo Usuarios esté disponible.",
            this);
    }

    private void BtnRoles_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new RolesPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Roles.",
            "Verifique que el módulo Roles esté disponible.",
            this);
    }

    private void BtnPermisos_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new PermisosPage()),
            "Menú Principal",
            "No fue posible abrir el módulo de Permisos.",
            "Verifique que el módulo Permisos esté disponible.",
            this);
    }

    private void BtnEmpresa_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Empresa"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new EmpresaPage()),
            "Menú Principal",
            "No fue posible abrir el módulo Empresa.",
            "Verifique que el módulo Empresa esté disponible.",
            this);
    }

    private void BtnConfiguracion_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Configuracion"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ConfiguracionPage()),
            "Menú Principal",
            "No fue posible abrir Configuración.",
            "Verifique que el módulo Configuración esté disponible.",
            this);
    }

    private void BtnBackup_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Backup"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new BackupRestorePage()),
            "Menú Principal",
            "No fue posible abrir Respaldos.",
            "Verifique que el módulo Backup/Restore esté disponible.",
            this);
    }

    private void BtnRRHH_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("RRHH"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new RRHHPage()),
            "Menú Principal",
            "No fue posible abrir RRHH.",
            "Verifique que el módulo RRHH esté disponible.",
            this);
    }

    private void BtnNomina_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Nomina"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new NominaPage()),
            "Menú Principal",
            "No fue posible abrir Nómina.",
            "Verifique que el módulo Nómina esté disponible.",
            this);
    }

    private void BtnFacturacion_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("FacturacionElectronica"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new FacturacionElectronicaPage()),
            "Menú Principal",
            "No fue posible abrir el Centro Fiscal.",
            "Verifique que el módulo fiscal documental esté disponible.",
            this);
    }

    private void BtnReportes_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Reportes"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ReportesPage()),
            "Menú Principal",
            "No fue posible abrir Reportes.",
            "Verifique que el módulo Reportes esté disponible.",
            this);
    }

    private void BtnProductos_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Productos"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ProductosPage()),
            "Menú Principal",
            "No fue posible abrir Productos.",
            "Verifique que el módulo Productos esté disponible.",
            this);
    }

    private void BtnClientes_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Clientes"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ClientesPage()),
            "Menú Principal",
            "No fue posible abrir Clientes.",
            "Verifique que el módulo Clientes esté disponible.",
            this);
    }

    private void BtnProveedores_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Proveedores"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new ProveedoresPage()),
            "Menú Principal",
            "No fue posible abrir Proveedores.",
            "Verifique que el módulo Proveedores esté disponible.",
            this);
    }

    private void BtnRolPermisos_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new RolPermisosPage()),
            "Menú Principal",
            "No fue posible abrir Rol-Permisos.",
            "Verifique que el módulo Rol-Permisos esté disponible.",
            this);
    }

    private void BtnUsuarioRoles_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new UsuarioRolesPage()),
            "Menú Principal",
            "No fue posible abrir Usuario-Roles.",
            "Verifique que el módulo Usuario-Roles esté disponible.",
            this);
    }

    /// <summary>
    /// Cash history is gated by the Caja module rather than by a module of its own.
    /// </summary>
    private void BtnHistorial_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Caja"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new CajaHistorialPage()),
            "Caja",
            "No fue posible abrir el historial de caja.",
            "Verifique que la página Historial de Caja esté disponible.",
            this);
    }

    /// <summary>
    /// Disposes the network page and creates the login window through the sign-out workflow. The
    /// login window becomes the application's main window before this one closes.
    /// </summary>
    private void BtnCerrarSesion_Click(object sender, RoutedEventArgs e)
    {
        _networkManagerPage?.Dispose();
        var login = _signOutWorkflow.CreateLoginAfterSignOut();
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>
    /// Ends the whole application rather than just closing this window.
    /// </summary>
    private void BtnSalir_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void BtnNetworkManager_Click(object sender, RoutedEventArgs e)
    {
        // The generation is captured before the check, so the page opened here is tied to the
        // session current at click time.
        _networkManagerGeneration = SessionService.Generation;
        SafeActionService.Ejecutar(
            () =>
            {
                if (!CanAccessNetworkManager())
                {
                    // On denial, an existing page is told to re-evaluate its host authorization.
                    _networkManagerPage?.RefreshHostAuthorization();
                    SelnoliaMessageBox.Show("Acceso denegado", "La administracion de red requiere una sesion de administrador vigente.", SelnoliaMessageType.Warning, this);
                    return;
                }
                // Reuses an existing page. A new page receives CanAccessNetworkManager and a
                // factory that builds a new SqlConnection from the configured connection string on
                // each call.
                _networkManagerPage ??= new NetworkManagerPage(
                    CanAccessNetworkManager,
                    () => (DbConnection)new SqlConnection(DatabaseService.ObtenerConnectionStringConfigurado()));
                MainFrame.Navigate(_networkManagerPage);
            },
            "SELNOLIA Network Manager",
            "No fue posible abrir la administracion de red.",
            "Compruebe la sesion y los permisos de SELNOLIA.",
            this);
    }
    private void BtnAuditoria_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Auditoria"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new AuditoriaPage()),
            "Menú Principal",
            "No fue posible abrir Auditoría.",
            "Verifique el módulo.",
            this);
    }

    /// <summary>
    /// Kardex and inventory alerts share the Inventario permission.
    /// </summary>
    private void BtnKardex_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Inventario"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new KardexPage()),
            "Menú Principal",
            "No fue posible abrir Kardex.",
            "Verifique que la página Kardex esté disponible.",
            this);
    }

    private void BtnAlertasInventario_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAbrirModulo("Inventario"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new InventarioAlertasPage()),
            "Menú Principal",
            "No fue posible abrir las alertas de inventario.",
            "Verifique que el módulo esté disponible.",
            this);
    }

    private void BtnSeguridad_Click(object sender, RoutedEventArgs e)
    {
        if (!PuedeAdministrarSeguridad())
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new SeguridadPage()),
            "Menú Principal",
            "No fue posible abrir el Centro de Seguridad.",
            "Verifique los módulos de usuarios, roles y permisos.",
            this);
    }

    /// <summary>
    /// Checks administrator status directly instead of going through PuedeAbrirModulo, so the
    /// OperationsAuthorized test there is not applied here.
    /// </summary>
    private void BtnSmartVideo_Click(object sender, RoutedEventArgs e)
    {
        if (!_permissionService.EsAdministradorSistema(_sessionView.UserId))
        {
            SelnoliaMessageBox.Show(
                "Acceso denegado",
                "Smart Video POS solo está disponible para administradores.",
                SelnoliaMessageType.Warning,
                this);
            return;
        }

        SafeActionService.Ejecutar(
            () => MainFrame.Navigate(new SmartVideoPosPage()),
            "Smart Video POS",
            "No fue posible abrir Smart Video POS.",
            "Verifique que el módulo esté disponible.",
            this);
    }

    /// <summary>
    /// Runs after each navigation of the frame, including navigations started by pages themselves.
    /// It attaches responsive layout, applies translations, updates the active sidebar button and
    /// sets the help topic from the page's type name.
    /// </summary>
    private void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        if (e.Content is Page page)
        {
            ResponsivePageService.Attach(page);
            _localizationService.ApplyTo(page);
            MarcarModuloActivo(page);
            HelpAccess.TopicKey = new HelpCenterService().TopicForPage(page.GetType().Name);
        }
    }

    /// <summary>
    /// Prints the current page scaled to fit the printable area, then restores its transform and
    /// on-screen layout.
    /// </summary>
    private void BtnImprimirVista_Click(object sender, RoutedEventArgs e)
    {
        if (MainFrame.Content is not FrameworkElement view)
        {
            return;
        }

        PrintDialog printDialog = new();
        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        double originalWidth = view.ActualWidth;
        double originalHeight = view.ActualHeight;
        // A page not yet laid out has zero size, and dividing by zero would give an infinite
        // scale.
        if (originalWidth <= 0 || originalHeight <= 0)
        {
            return;
        }

        // Uses one uniform scale that fits both dimensions. Example: a 1200 by 800 view on an 816
        // by 1056 printable area gives min(0.68, 1.32) = 0.68.
        double scale = Math.Min(
            printDialog.PrintableAreaWidth / originalWidth,
            printDialog.PrintableAreaHeight / originalHeight);
        Transform oldTransform = view.LayoutTransform;
        view.LayoutTransform = new ScaleTransform(scale, scale);
        // Measuring with the printable size divided by the scale lets the layout fill the whole
        // page after scaling. In the example that is about 1200 by 1553 before the 0.68 transform.
        view.Measure(new Size(
            printDialog.PrintableAreaWidth / scale,
            printDialog.PrintableAreaHeight / scale));
        view.Arrange(new Rect(new Point(0, 0), view.DesiredSize));
        printDialog.PrintVisual(view, "SELNOLIA - " + view.GetType().Name);
        // Puts back the original transform and lays the view out again at its on-screen size.
        view.LayoutTransform = oldTransform;
        view.Measure(new Size(originalWidth, originalHeight));
        view.Arrange(new Rect(0, 0, originalWidth, originalHeight));
    }

    private bool PuedeAdministrarSeguridad()
    {
        return PuedeAbrirModulo("Seguridad");
    }

    /// <summary>
    /// Returns false without a message when operations are not authorized. Dashboard needs system
    /// administrator status, and every other module goes through TieneAccesoModulo. A check that
    /// throws is logged and treated as a denial, and every denial shows a warning naming the
    /// module.
    /// </summary>
    private bool PuedeAbrirModulo(string modulo)
    {
        if (!AppStateService.OperationsAuthorized)
        {
            return false;
        }
        try
        {
            if (modulo.Equals("Dashboard", StringComparison.OrdinalIgnoreCase))
            {
                if (_permissionService.EsAdministradorSistema(_sessionView.UserId))
                {
                    return true;
                }
                SelnoliaMessageBox.Show(
                    "Acceso denegado",
                    "El Dashboard contiene información gerencial y solo está disponible para administradores.",
                    SelnoliaMessageType.Warning,
                    this);
                return false;
            }
            if (_permissionService.TieneAccesoModulo(_sessionView.UserId, modulo))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            new SystemLogService().Error(
                "Seguridad",
                "No fue posible validar permisos para el módulo " + modulo + ".",
                ex);
        }
        SelnoliaMessageBox.Show(
            "Acceso denegado",
            "Su usuario no tiene permisos para abrir el módulo " + modulo + ".",
            SelnoliaMessageType.Warning,
            this);
        return false;
    }

    /// <summary>
    /// Runs on each license timer tick and ignores ticks while a check runs, after close or while
    /// the client workspace is locked. The timer is stopped during the check and restarted only
    /// when the result is Continue. Exit shuts down the application, and any other result leaves
    /// the timer stopped.
    /// </summary>
    private async void VerificarLicenciaEnEjecucion()
    {
        if (_accessCheckInProgress || _windowClosed || (_clientWorkspace?.IsLocked ?? false))
        {
            return;
        }

        _accessCheckInProgress = true;
        _licenseTimer.Stop();
        try
        {
            CancellationToken cancellation = _windowLifetime.Token;
            DesktopAccessResult result = await _accessWorkflow.CheckAsync(this, cancellation);
            // After the await, if the window has closed or the workspace has locked meanwhile, the
            // result is discarded and the timer stays stopped. ResumeClientWorkspace restarts it.
            if (cancellation.IsCancellationRequested || (_clientWorkspace?.IsLocked ?? false))
            {
                return;
            }
            if (result == DesktopAccessResult.Continue)
            {
                _licenseTimer.Start();
                return;
            }

            if (result == DesktopAccessResult.Exit)
            {
                Application.Current.Shutdown();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _accessCheckInProgress = false;
        }
    }

    /// <summary>
    /// Asks the notification service to generate financial alerts. Failures are logged under
    /// Finanzas and do not stop loading.
    /// </summary>
    private void ActualizarAlertasFinancieras()
    {
        try
        {
            new NotificationService().GenerarAlertasFinancieras();
        }
        catch (Exception ex)
        {
            new SystemLogService().Error("Finanzas", "No fue posible generar alertas financieras.", ex);
        }
    }

    /// <summary>
    /// Counts inventory alerts and shows the count after the localized label, e.g. "(3)". It then
    /// reapplies the button style so the orange highlight follows the new count.
    /// </summary>
    private void ActualizarAlertasInventario()
    {
        try
        {
            int total = new InventarioAlertaService().ObtenerAlertas().Count;
            _inventarioAlertasCount = total;

            BtnAlertasInventario.Content = total > 0
                ? $"{_localizationService.T("Main.InventoryAlerts")} ({total})"
                : _localizationService.T("Main.InventoryAlerts");

            AplicarEstadoBoton(BtnAlertasInventario, _activeSidebarKey == "AlertasInventario");
        }
        catch (Exception ex)
        {
            new SystemLogService().Error(
                "Inventario",
                "No fue posible actualizar el indicador de alertas.",
                ex);
        }
    }

    /// <summary>
    /// Maps the page type to a sidebar key, with detail and history pages going to their parent
    /// module, e.g. NuevaCompraPage to "Compras". Unlisted pages give an empty key, which leaves no
    /// button active.
    /// </summary>
    private void MarcarModuloActivo(Page page)
    {
        string active = page switch
        {
            DashboardPage => "Dashboard",
            VentasPage or VentaDetallePage or VentasHistorialPage => "Ventas",
            PreventaMostradorPage => "Preventa",
            ComprasPage or NuevaCompraPage or CompraDetallesPage => "Compras",
            CajaPage or CajaHistorialPage or CajaDetallePage => "Caja",
            InventarioPage => "Inventario",
            KardexPage => "Kardex",
            InventarioAlertasPage => "AlertasInventario",
            FinanzasPage => "Finanzas",
            ProductosPage => "Productos",
            ClientesPage => "Clientes",
            ProveedoresPage => "Proveedores",
            SeguridadPage or UsuariosPage or RolesPage or PermisosPage or RolPermisosPage or UsuarioRolesPage => "Seguridad",
            SmartVideoPosPage => "SmartVideo",
            NetworkManagerPage => "NetworkManager",
            EmpresaPage => "Empresa",
            ConfiguracionPage or LicenciaConfigPage => "Configuracion",
            BackupRestorePage => "Backup",
            RRHHPage or EmpleadosPage or DepartamentosPage or CargosPage or AsistenciasPage or VacacionesPage or ComisionesPage => "RRHH",
            NominaPage or NominaDetallesPage => "Nomina",
            FacturacionElectronicaPage or ComprobantesFiscalesPage => "Facturacion",
            ReportesPage => "Reportes",
            AuditoriaPage => "Auditoria",
            _ => ""
        };

        _activeSidebarKey = active;

        // Restyles every menu button, so only the button matching the key gets the active style.
        foreach (Button button in ObtenerBotonesMenu())
        {
            AplicarEstadoBoton(button, EsBotonActivo(button));
        }
    }

    /// <summary>
    /// Lists the buttons that take part in active styling. BtnCotizaciones is not among them.
    /// </summary>
    private IEnumerable<Button> ObtenerBotonesMenu()
    {
        yield return BtnDashboard;
        yield return BtnVentas;
        yield return BtnPreventa;
        yield return BtnCompras;
        yield return BtnCaja;
        yield return BtnInventario;
        yield return BtnKardex;
        yield return BtnAlertasInventario;
        yield return BtnFinanzas;
        yield return BtnProductos;
        yield return BtnClientes;
        yield return BtnProveedores;
        yield return BtnSeguridad;
        yield return BtnSmartVideo;
        yield return BtnNetworkManager;
        yield return BtnEmpresa;
        yield return BtnConfiguracion;
        yield return BtnBackup;
        yield return BtnRRHH;
        yield return BtnNomina;
        yield return BtnFacturacion;
        yield return BtnReportes;
        yield return BtnAuditoria;
    }

    /// <summary>
    /// Each key corresponds to one button. An empty or unknown key matches none.
    /// </summary>
    private bool EsBotonActivo(Button button)
    {
        return _activeSidebarKey switch
        {
            "Dashboard" => button == BtnDashboard,
            "Ventas" => button == BtnVentas,
            "Preventa" => button == BtnPreventa,
            "Compras" => button == BtnCompras,
            "Caja" => button == BtnCaja,
            "Inventario" => button == BtnInventario,
            "Kardex" => button == BtnKardex,
            "AlertasInventario" => button == BtnAlertasInventario,
            "Finanzas" => button == BtnFinanzas,
            "Productos" => button == BtnProductos,
            "Clientes" => button == BtnClientes,
            "Proveedores" => button == BtnProveedores,
            "Seguridad" => button == BtnSeguridad,
            "SmartVideo" => button == BtnSmartVideo,
            "NetworkManager" => button == BtnNetworkManager,
            "Empresa" => button == BtnEmpresa,
            "Configuracion" => button == BtnConfiguracion,
            "Backup" => button == BtnBackup,
            "RRHH" => button == BtnRRHH,
            "Nomina" => button == BtnNomina,
            "Facturacion" => button == BtnFacturacion,
            "Reportes" => button == BtnReportes,
            "Auditoria" => button == BtnAuditoria,
            _ => false
        };
    }

    /// <summary>
    /// Active buttons get the active style. Inactive buttons get the normal style, and the alerts
    /// button is also painted orange while alerts exist.
    /// </summary>
    private void AplicarEstadoBoton(Button button, bool activo)
    {
        if (activo)
        {
            button.Style = (Style)FindResource("SidebarActiveButtonStyle");
            return;
        }

        button.Style = (Style)FindResource("SidebarNavButtonStyle");

        if (button == BtnAlertasInventario && _inventarioAlertasCount > 0)
        {
            button.Background = Brushes.DarkOrange;
            button.BorderBrush = Brushes.Orange;
            button.Foreground = Brushes.White;
        }
    }

    /// <summary>
    /// Requires an open window, a non-client installation, authorized operations, an unchanged
    /// session generation, the same user as this window's session view, and administrator status.
    /// The network page holds this as a delegate, so it can recheck later with live values.
    /// </summary>
    private bool CanAccessNetworkManager()
    {
        return !_windowClosed
            && InstallationModeService.ReadInstalled() != InstallationMode.Client
            && AppStateService.OperationsAuthorized
            && SessionService.IsCurrent(_networkManagerGeneration)
            && SessionService.UsuarioId == _sessionView.UserId
            && _permissionService.EsAdministradorSistema(_sessionView.UserId);
    }
}
