/*
 * Shows the lines of one sale in one of two modes chosen by the constructor. The remote
 * constructor requires a positive id and a StationBusinessClient, disables reprinting, shows
 * paging controls and fetches pages of 500 lines on Loaded, mapping each SaleReadLine to
 * VentaDetalleModel. The local constructor loads rows at once through VentaDetalleService. The
 * _detalleService property throws when a remote client is set, and Back returns to VentasPage in
 * the matching mode.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Core.Accounting;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Pages
{
    public partial class VentaDetallePage : Page
    {
        /// <summary>
        /// Null in local mode; handlers test it to decide which mode they are in.
        /// </summary>
        private readonly StationBusinessClient? _remoteClient;
        /// <summary>
        /// Source for the remote request in flight; replaced on each load and cancelled when the
        /// page unloads.
        /// </summary>
        private CancellationTokenSource? _remoteQuery;
        /// <summary>
        /// Current 1-based page, taken from the server's response rather than from the number
        /// requested.
        /// </summary>
        private int _remotePage = 1;
        private bool _remoteHasMore;

        /// <summary>
        /// Starts null and is created on first use by _detalleService.
        /// </summary>
        private VentaDetalleService _localDetalleService = null!;
        private readonly long _ventaId;

        /// <summary>
        /// VentaId comes from the page's _ventaId; every other field is copied from the line.
        /// </summary>
        private VentaDetalleModel ToDetalleModel(SaleReadLine line) =>
            new VentaDetalleModel
            {
                VentaDetalleId = line.LineId,
                VentaId = _ventaId,
                ProductoId = line.ProductId,
                Producto = line.ProductName,
                Cantidad = line.Quantity,
                Precio = line.UnitPrice,
                Descuento = line.Discount,
                Impuesto = line.Tax,
                TotalLinea = line.Total,
            };

        /// <summary>
        /// Arguments are checked before InitializeComponent, so an invalid id or null client builds
        /// no controls.
        /// </summary>
        public VentaDetallePage(long ventaId, StationBusinessClient remoteClient)
        {
            if (ventaId <= 0) throw new ArgumentOutOfRangeException(nameof(ventaId));
            ArgumentNullException.ThrowIfNull(remoteClient);

            _ventaId = ventaId;
            _remoteClient = remoteClient;

            InitializeComponent();
            TxtTitulo.Text = $"Detalle Venta #{_ventaId}";

            // El detalle remoto no imprime ni interactúa con el modelo local.
            BtnReimprimir.IsEnabled = false;
            BtnReimprimir.ToolTip = "La reimpresion remota todavia no esta integrada al servicio.";
            RemotePaging.Visibility = Visibility.Visible;

            // Loading waits for Loaded; since WPF can raise Loaded again when the page is shown
            // again, that reloads the current page.
            Loaded += async (_, _) => await LoadRemoteDetailAsync(_remotePage);
            Unloaded += (_, _) => _remoteQuery?.Cancel();
        }

        private async Task LoadRemoteDetailAsync(int page)
        {
            // Cancelling the previous source lets an older request stop before it fills the grid;
            // the resulting OperationCanceledException is swallowed below.
            _remoteQuery?.Cancel();
            _remoteQuery = new CancellationTokenSource();
            var client = _remoteClient ?? throw new InvalidOperationException();
            // Both buttons stay disabled during the request and are re-enabled only after a
            // successful response.
            RemotePrevious.IsEnabled = RemoteNext.IsEnabled = false;
            try
            {
                // Requests 500 lines per page.
                var result = await client.GetSaleAsync(_ventaId, page, 500, _remoteQuery.Token);
                if (!result.Success || result.Data is null) return;
                _remotePage = result.Data.Page;
                _remoteHasMore = result.Data.HasMore;
                RemotePageLabel.Text = $"Página {_remotePage}";
                RemotePrevious.IsEnabled = _remotePage > 1;
                RemoteNext.IsEnabled = _remoteHasMore;
                DgDetalle.ItemsSource = result.Data.Records.Select(ToDetalleModel).ToList();
            }
            catch (OperationCanceledException) { }
        }

        private async void RemotePrevious_Click(object sender, RoutedEventArgs e)
        {
            if (_remotePage > 1) await LoadRemoteDetailAsync(_remotePage - 1);
        }

        private async void RemoteNext_Click(object sender, RoutedEventArgs e)
        {
            // Stops at page 1,000,000 even if the server keeps reporting HasMore.
            if (_remoteHasMore && _remotePage < 1000000) await LoadRemoteDetailAsync(_remotePage + 1);
        }

        private VentaDetalleService _detalleService
        {
            get
            {
                if (_remoteClient is not null)
                    throw new InvalidOperationException("El detalle remoto no permite SQL local.");
                return _localDetalleService ??= new VentaDetalleService();
            }
        }

        /// <summary>
        /// The local constructor sets no remote client, so _detalleService works and the grid loads
        /// right away.
        /// </summary>
        public VentaDetallePage(long ventaId)
        {
            InitializeComponent();

            _ventaId = ventaId;

            TxtTitulo.Text = $"Detalle Venta #{_ventaId}";

            CargarDetalle();
        }

        private void CargarDetalle()
        {
            DgDetalle.ItemsSource =
                _detalleService.ObtenerDetalles(_ventaId);
        }

        private void BtnReimprimir_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Reprinting is local only; in remote mode the button is also disabled.
            if (_remoteClient is not null) return;

            var service = new ReceiptPrintService();
            service.ImprimirVenta88Mm(_ventaId, Window.GetWindow(this));
        }

        private void BtnRegresar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Passing the client back keeps VentasPage in remote mode.
            NavigationService?.Navigate(
                _remoteClient is null
                    ? new VentasPage()
                    : new VentasPage(_remoteClient));
        }
    }
}
