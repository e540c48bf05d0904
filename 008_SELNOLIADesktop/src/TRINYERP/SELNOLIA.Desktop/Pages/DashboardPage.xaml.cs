/*
 * Fills the dashboard page with localized labels, a branch selector and sales, margin, cash and
 * alert figures, plus several lists, all from service calls. The constructor runs in a fixed
 * order: labels first, then the branch list, then the dashboard data. The branch list has to exist
 * before the data load so that the selected branch can filter the queries. Each load and button
 * action runs through SafeActionService.Ejecutar, which gets a module name, an error title, a user
 * message and the owner window. A branch id of 0 stands for all branches and reaches the services
 * as null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// Each page instance creates its own service objects, so nothing here is shared with other
        /// pages.
        /// </summary>
        private readonly DashboardService _dashboardService = new();
        private readonly BranchService _branchService = new();
        private readonly NotificationService _notificationService = new();
        private readonly RegionalProfileService _regionalProfileService = new();
        private readonly LocalizationService _localizationService = new();
        /// <summary>
        /// Stays false until CmbSucursal has been filled. Setting ItemsSource and SelectedValue can
        /// raise SelectionChanged, and this flag keeps that event from starting an extra dashboard
        /// load before the constructor's own call. If CargarSucursales fails, the flag stays false
        /// and later branch changes never reload the dashboard.
        /// </summary>
        private bool _sucursalesCargadas;

        public DashboardPage()
        {
            // Must run before anything else so that the named controls used below exist.
            InitializeComponent();
            AplicarIdioma();
            // Loads the branches before CargarDashboard, because ObtenerSucursalSeleccionada reads
            // the combo box selection.
            CargarSucursales();
            CargarDashboard();
        }

        private void AplicarIdioma()
        {
            // Labels are set only here, at construction, so they show the language that was active
            // when the page was created.
            TxtDashboardTitulo.Text = _localizationService.T("Dashboard.Title");
            TxtDashboardSubtitulo.Text = _localizationService.T("Dashboard.Subtitle");
            TxtUltimos30Dias.Text = _localizationService.T("Dashboard.Last30Days");
            BtnActualizar.Content = _localizationService.T("Dashboard.Update");
            BtnAsistenteIa.Content = _localizationService.T("Dashboard.AIAssistant");
            BtnRevisionGeneral.Content = _localizationService.T("Dashboard.GeneralReview");
            TxtEstadoGerencialLabel.Text = _localizationService.T("Dashboard.ManagementStatus");
            TxtVentasHoyLabel.Text = _localizationService.T("Dashboard.TodaySales");
            TxtUtilidadHoyLabel.Text = _localizationService.T("Dashboard.TodayProfit");
            TxtCalculadaCosto.Text = _localizationService.T("Dashboard.CalculatedByCost");
            TxtSemanaActualLabel.Text = _localizationService.T("Dashboard.CurrentWeek");
            TxtModoMultisucursal.Text = _localizationService.T("Dashboard.MultiBranch");
            TxtVentasMesLabel.Text = _localizationService.T("Dashboard.MonthSales");
            TxtProductosVendidosLabel.Text = _localizationService.T("Dashboard.ProductsSold");
            TxtTicketPromedioLabel.Text = _localizationService.T("Dashboard.AverageTicket");
            TxtMargenEstimadoLabel.Text = _localizationService.T("Dashboard.EstimatedMargin");
            TxtProductosMasVendidos.Text = _localizationService.T("Dashboard.TopProducts");
            TxtCantidadIngresos.Text = _localizationService.T("Dashboard.QuantityIncome");
            TxtRecomendacionCompra.Text = _localizationService.T("Dashboard.PurchaseRecommendation");
            TxtAccionHeader.Text = _localizationService.T("Dashboard.Action");
            TxtProductosDormidos.Text = _localizationService.T("Dashboard.SleepingProducts");
            TxtTendenciaVentas.Text = _localizationService.T("Dashboard.SalesTrend30");
            TxtRotacionCategoria.Text = _localizationService.T("Dashboard.CategoryRotation");
            TxtUnidades.Text = _localizationService.T("Dashboard.Units");
            TxtResumenEjecutivo.Text = _localizationService.T("Dashboard.ExecutiveSummary");
        }

        private void CargarSucursales()
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // An extra entry with id 0 is placed first. It becomes the "all branches"
                    // choice, and the index-0 fallback below lands on it.
                    var sucursales = new List<BranchModel>
                    {
                        new()
                        {
                            SucursalId = 0,
                            Nombre = _localizationService.T("Dashboard.AllBranches"),
                            Activo = true
                        }
                    };

                    sucursales.AddRange(_branchService.ObtenerSucursalesActivas());

                    CmbSucursal.ItemsSource = sucursales;
                    // Selects the session's branch when its id is positive, otherwise 0 (all
                    // branches).
                    CmbSucursal.SelectedValue = SessionService.SucursalId > 0 ? SessionService.SucursalId : 0;

                    // No item matches when the session branch is not among the active branches
                    // returned. Then SelectedItem stays null and the first entry (all branches) is
                    // chosen.
                    if (CmbSucursal.SelectedItem == null)
                    {
                        CmbSucursal.SelectedIndex = 0;
                    }

                    _sucursalesCargadas = true;
                },
                modulo: "Dashboard",
                tituloError: "No fue posible cargar las sucursales.",
                mensajeUsuario: "Verifique que la base de datos tenga una sucursal activa.",
                owner: Window.GetWindow(this));
        }

        private void CargarDashboard()
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // null means no branch filter: all branches.
                    int? sucursalId = ObtenerSucursalSeleccionada();
                    var resumen = _dashboardService.ObtenerResumen(sucursalId);

                    // Shows the selected entry's name, which is the "all branches" text when id 0
                    // is selected.
                    TxtSucursalActiva.Text = CmbSucursal.SelectedItem is BranchModel sucursal
                        ? sucursal.Nombre
                        : _localizationService.T("Dashboard.AllBranches");

                    TxtEstadoGerencial.Text = resumen.EstadoGerencial;
                    // The service gives the color as a string that BrushConverter parses. A string
                    // it cannot parse makes the conversion throw inside the action.
                    BoxEstadoGerencial.Background = (Brush)new BrushConverter().ConvertFromString(resumen.EstadoGerencialColor)!;

                    TxtVentasHoy.Text = FormatoMoneda(resumen.VentasHoy);
                    // "0.##" drops trailing zeros, so 3 shows as "3" and 2.5 as "2.5", using the
                    // current culture's decimal separator.
                    TxtCantidadVentasHoy.Text = _localizationService.Format("Dashboard.Transactions", resumen.CantidadVentasHoy.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
                    TxtUtilidadHoy.Text = FormatoMoneda(resumen.UtilidadEstimadaHoy);

                    TxtVentasSemana.Text = FormatoMoneda(resumen.VentasSemanaActual);
                    PintarDelta(TxtVentasSemanaDelta, resumen.VentasSemanaActual, resumen.VentasSemanaAnterior, _localizationService.T("Dashboard.PreviousWeek"));

                    TxtVentasMes.Text = FormatoMoneda(resumen.VentasMes);
                    PintarDelta(TxtVentasMesDelta, resumen.VentasMes, resumen.VentasMesAnterior, _localizationService.T("Dashboard.PreviousMonth"));

                    TxtProductosVendidosMes.Text = resumen.ProductosVendidosMes.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                    PintarDelta(TxtProductosVendidosDelta, resumen.ProductosVendidosMes, resumen.ProductosVendidosMesAnterior, _localizationService.T("Dashboard.PreviousMonth"));

                    TxtTicketPromedio.Text = FormatoMoneda(resumen.TicketPromedioMes);
                    PintarDelta(TxtTicketPromedioDelta, resumen.TicketPromedioMes, resumen.TicketPromedioMesAnterior, _localizationService.T("Dashboard.PreviousMonth"));

                    // "N1" rounds to one decimal with group separators, so 23.456 shows as
                    // "23.5%".
                    TxtMargenEstimado.Text = resumen.MargenEstimadoMes.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + "%";
                    PintarDelta(TxtMargenDelta, resumen.MargenEstimadoMes, resumen.MargenEstimadoMesAnterior, _localizationService.T("Dashboard.PreviousMonth"));

                    // This summary is built from fixed Spanish text, not from
                    // _localizationService. Inventory uses InvariantCulture while the other counts
                    // use CurrentCulture. "Cuentas vencidas" adds overdue receivables and overdue
                    // payables into one count.
                    TxtResumen.Text =
                        $"Hoy se han registrado {resumen.CantidadVentasHoy} ventas por {FormatoMoneda(resumen.VentasHoy)} " +
                        $"con utilidad estimada de {FormatoMoneda(resumen.UtilidadEstimadaHoy)}. " +
                        $"y el mes acumula {FormatoMoneda(resumen.VentasMes)}. " +
                        $"Semana actual: {FormatoMoneda(resumen.VentasSemanaActual)}. " +
                        $"Caja actual: {FormatoMoneda(resumen.CajaActual)}; cajas abiertas: {resumen.CajasAbiertas}. " +
                        $"Inventario total: {resumen.ExistenciaInventario.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} unidades. " +
                        $"CxC pendiente: {FormatoMoneda(resumen.CuentasPorCobrarPendientes)}. " +
                        $"CxP pendiente: {FormatoMoneda(resumen.CuentasPorPagarPendientes)}. " +
                        $"Cuentas vencidas: {resumen.CuentasPorCobrarVencidas + resumen.CuentasPorPagarVencidas}. " +
                        $"Alertas no leidas: {resumen.AlertasNoLeidas}, criticas: {resumen.AlertasCriticas}.";

                    // The branch summary and the executive alerts are fetched without sucursalId.
                    // The lists after them are filtered by the selected branch.
                    ItemsResumenSucursales.ItemsSource = _dashboardService.ObtenerResumenSucursales();
                    ItemsAlertasEjecutivas.ItemsSource = _dashboardService.ObtenerAlertasEjecutivas();
                    ItemsMasVendidos.ItemsSource = _dashboardService.ObtenerProductosVendidos(soloMasVendidos: true, sucursalId: sucursalId);
                    ItemsRecomendacionesCompra.ItemsSource = _dashboardService.ObtenerRecomendacionesCompra(sucursalId);
                    ItemsProductosDormidos.ItemsSource = _dashboardService.ObtenerProductosDormidos(sucursalId);
                    ItemsTendenciaVentas.ItemsSource = _dashboardService.ObtenerTendenciaVentas30Dias(sucursalId);
                    var rotacionCategorias = _dashboardService.ObtenerRotacionCategorias(sucursalId);
                    ItemsRotacionCategorias.ItemsSource = rotacionCategorias;
                    // The total is the sum of Cantidad over all categories shown, and 0 when the
                    // list is empty.
                    TxtCategoriasTotal.Text = rotacionCategorias.Sum(x => x.Cantidad).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                },
                modulo: "Dashboard",
                tituloError: "No fue posible cargar el dashboard.",
                mensajeUsuario: "Verifique la conexión con la base de datos.",
                owner: Window.GetWindow(this));
        }

        private int? ObtenerSucursalSeleccionada()
        {
            // Returns a branch id only when SelectedValue is a boxed int above 0. The id 0 entry,
            // a missing selection or a value of another type all give null.
            if (CmbSucursal.SelectedValue is int sucursalId && sucursalId > 0)
            {
                return sucursalId;
            }

            return null;
        }

        private string FormatoMoneda(decimal valor)
        {
            return _regionalProfileService.FormatearMoneda(valor);
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            // Reloads everything with the current branch filter, with no caching.
            CargarDashboard();
        }

        private void CmbSucursal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while the combo box is first being filled.
            if (_sucursalesCargadas)
            {
                CargarDashboard();
            }
        }

        private void BtnRevisionGeneral_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // The review runs before the reload so that the dashboard shows the alerts it
                    // just created. The returned count also chooses the message type: Warning when
                    // it is above 0, Info when it is 0.
                    var alertas = _notificationService.GenerarRevisionCompleta();
                    CargarDashboard();
                    SelnoliaMessageBox.Show(
                        "Revisión general completada",
                        $"SELNOLIA revisó inventario, finanzas, nómina, licencia y comprobantes fiscales. Alertas activas: {alertas}.",
                        alertas > 0 ? SelnoliaMessageType.Warning : SelnoliaMessageType.Info,
                        Window.GetWindow(this));
                },
                modulo: "Dashboard",
                tituloError: "No fue posible ejecutar la revisión general.",
                mensajeUsuario: "Verifique conexión SQL Server y el estado del sistema.",
                owner: Window.GetWindow(this));
        }

        private void BtnAsistenteIa_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Passes the current branch filter, null for all branches, to the assistant
                    // window and makes this page's window its owner.
                    var ventana = new AsistenteGerencialWindow(ObtenerSucursalSeleccionada())
                    {
                        Owner = Window.GetWindow(this)
                    };

                    // ShowDialog blocks until the assistant window is closed, and the dashboard is
                    // not reloaded afterward.
                    ventana.ShowDialog();
                },
                modulo: "Asistente Gerencial",
                tituloError: "No fue posible abrir el asistente gerencial.",
                mensajeUsuario: "Verifique que el Dashboard esté disponible.",
                owner: Window.GetWindow(this));
        }

        private static void PintarDelta(TextBlock textBlock, decimal actual, decimal anterior, string periodo)
        {
            // Gives the percentage change against the previous period. For example, anterior 200
            // and actual 250 give (50/200)*100 = 25, shown as "+25.0% vs …". When anterior is 0,
            // any positive actual counts as 100 and an actual of 0 or below counts as 0, which
            // avoids dividing by zero.
            var variacion = anterior == 0
                ? (actual > 0 ? 100 : 0)
                : ((actual - anterior) / anterior) * 100;

            // The format has three sections, for positive, negative and zero values, so 0 shows as
            // "0.0" with no sign. InvariantCulture makes the decimal point always a period.
            textBlock.Text = $"{variacion.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture)}% vs {periodo}";
            // A change of 0 or more is painted green and a negative change red, so an unchanged
            // value shows green.
            textBlock.Foreground = variacion >= 0
                ? new SolidColorBrush(Color.FromRgb(134, 239, 172))
                : new SolidColorBrush(Color.FromRgb(252, 165, 165));
        }
    }
}
