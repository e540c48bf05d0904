/*
 * Shows the history of returns. Filters from a search box, a type combo and two date pickers go to
 * DevolucionService, and the results fill an ObservableCollection bound to the upper grid.
 * Selecting a return loads its line items into a second bound collection and writes a localized
 * title with the return's id and formatted total. For the selected return, the page can print an
 * 88 mm ticket, print an A4 receipt, or export the A4 receipt to a PDF path picked in a save
 * dialog. The back button goes to purchases or sales, depending on the module name given to the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class DevolucionesHistorialPage : Page
{
    private readonly DevolucionService _devolucionService = new();
    private readonly ReceiptPrintService _receiptPrintService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    /// <summary>
    /// Both collections are bound once in the constructor and are afterwards only cleared and
    /// refilled, so neither grid gets a new ItemsSource.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<DevolucionModel> _devoluciones = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<DevolucionDetalleModel> _detalles = new();
    /// <summary>
    /// Only "Compras", in any letter case, sends the back button to ComprasPage. Any other value,
    /// including the default "Ventas", goes to VentasPage.
    /// </summary>
    private readonly string _moduloRetorno;
    private readonly LocalizationService _localizationService = new();

    public DevolucionesHistorialPage(string moduloRetorno = "Ventas")
    {
        InitializeComponent();
    // Localization is applied right after InitializeComponent, before the first load writes the
    // detail title.
    _localizationService.ApplyTo(this);
        _moduloRetorno = moduloRetorno;
        DgDevoluciones.ItemsSource = _devoluciones;
        DgDetalles.ItemsSource = _detalles;
        CargarDevoluciones();
    }

    /// <summary>
    /// Reads every filter on each call. Empty date pickers pass null dates as they are.
    /// </summary>
    private void CargarDevoluciones()
    {
        var texto = TxtBuscar.Text.Trim();
        var tipo = ObtenerTipoFiltro();
        var desde = DpDesde.SelectedDate;
        var hasta = DpHasta.SelectedDate;

        _devoluciones.Clear();
        foreach (var devolucion in _devolucionService.ObtenerDevoluciones(texto, tipo, desde, hasta))
        {
            _devoluciones.Add(devolucion);
        }

        // Selecting the first row lets DgDevoluciones_SelectionChanged load that row's detail.
        // When there are no rows, the detail is cleared here instead.
        if (_devoluciones.Count > 0)
        {
            DgDevoluciones.SelectedIndex = 0;
        }
        else
        {
            LimpiarDetalle();
        }
    }

    private void CargarDetalle(DevolucionModel devolucion)
    {
        _detalles.Clear();
        foreach (var item in _devolucionService.ObtenerDetalleDevolucion(devolucion.DevolucionId))
        {
            _detalles.Add(item);
        }

        // The title key is blanked before the formatted text is set. LimpiarDetalle, in contrast,
        // stores Ui.SelectReturn as the key along with its text.
        UiText.SetKey(TxtDetalleTitulo, "");
        // Ui.ReturnDetail receives the return id and the total as formatted by the regional
        // profile service.
        TxtDetalleTitulo.Text = _localizationService.Format("Ui.ReturnDetail", devolucion.DevolucionId, _regionalProfileService.FormatearMoneda(devolucion.Total));
    }

    private void LimpiarDetalle()
    {
        _detalles.Clear();
        UiText.SetKey(TxtDetalleTitulo, "Ui.SelectReturn");
        TxtDetalleTitulo.Text = _localizationService.T("Ui.SelectReturn");
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            CargarDevoluciones,
            "Devoluciones",
            "No fue posible buscar devoluciones.",
            "Verifique el criterio de búsqueda e intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                TxtBuscar.Text = "";
                CmbTipo.SelectedIndex = 0;
                DpDesde.SelectedDate = null;
                DpHasta.SelectedDate = null;
                CargarDevoluciones();
            },
            "Devoluciones",
            "No fue posible refrescar devoluciones.",
            "Intente nuevamente.", Window.GetWindow(this));
    }

    private void DgDevoluciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as after the collection is cleared, clears the detail without
        // going through SafeActionService.
        if (DgDevoluciones.SelectedItem is not DevolucionModel devolucion)
        {
            LimpiarDetalle();
            return;
        }

        SafeActionService.Ejecutar(
            () => CargarDetalle(devolucion),
            "Devoluciones",
            "No fue posible cargar el detalle de la devolución.",
            "Seleccione una devolución válida e intente nuevamente.", Window.GetWindow(this));
    }

    /// <summary>
    /// Used by all three output buttons. When nothing is selected, it shows the warning itself and
    /// returns null, so the callers simply return.
    /// </summary>
    private DevolucionModel? ObtenerDevolucionSeleccionada()
    {
        if (DgDevoluciones.SelectedItem is DevolucionModel devolucion)
        {
            return devolucion;
        }

        SelnoliaMessageBox.Show(
            "Seleccione devolución",
            "Debe seleccionar una devolución para imprimir el comprobante.",
            SelnoliaMessageType.Warning, Window.GetWindow(this));

        return null;
    }

    private void BtnImprimir88_Click(object sender, RoutedEventArgs e)
    {
        // The selection check runs before SafeActionService.Ejecutar, so a missing selection shows
        // the warning and not the printing failure message.
        var devolucion = ObtenerDevolucionSeleccionada();
        if (devolucion is null)
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => _receiptPrintService.ImprimirDevolucion88Mm(devolucion.DevolucionId, Window.GetWindow(this)),
            "Devoluciones",
            "No fue posible imprimir el ticket 88 mm de la devolución.",
            "Verifique impresora, permisos y que la devolución tenga detalle.", Window.GetWindow(this));
    }

    private void BtnImprimirA4_Click(object sender, RoutedEventArgs e)
    {
        var devolucion = ObtenerDevolucionSeleccionada();
        if (devolucion is null)
        {
            return;
        }

        SafeActionService.Ejecutar(
            () => _receiptPrintService.ImprimirDevolucionA4(devolucion.DevolucionId, Window.GetWindow(this)),
            "Devoluciones",
            "No fue posible imprimir el comprobante A4 de la devolución.",
            "Verifique impresora, permisos y que la devolución tenga detalle.", Window.GetWindow(this));
    }

    private void BtnGuardarPdf_Click(object sender, RoutedEventArgs e)
    {
        var devolucion = ObtenerDevolucionSeleccionada();
        if (devolucion is null)
        {
            return;
        }

        // The suggested name joins the return id with the current time in yyyyMMdd_HHmm form.
        // Exporting return 15 twice within the same minute therefore proposes the same name.
        var dialog = new SaveFileDialog
        {
            Filter = "PDF A4 (*.pdf)|*.pdf",
            FileName = $"Devolucion_A4_SELNOLIA_{devolucion.DevolucionId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
        };

        // ShowDialog returns bool?. Cancelling gives false and a null result is also possible;
        // both stop before any export.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        SafeActionService.Ejecutar(
            () =>
            {
                // The success message appears only after the export call returns without throwing.
                _receiptPrintService.ExportarDevolucionA4Pdf(devolucion.DevolucionId, dialog.FileName);
                SelnoliaMessageBox.Show(
                    "PDF generado",
                    "El comprobante de devolución fue guardado correctamente.",
                    SelnoliaMessageType.Success, Window.GetWindow(this));
            },
            "Devoluciones",
            "No fue posible guardar el comprobante PDF de la devolución.",
            "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
    }

    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        if (_moduloRetorno.Equals("Compras", StringComparison.OrdinalIgnoreCase))
        {
            NavigationService?.Navigate(new ComprasPage());
            return;
        }

        NavigationService?.Navigate(new VentasPage());
    }

    private string ObtenerTipoFiltro()
    {
        // Needs a ComboBoxItem whose Tag is a string. Any other item, or no selection, yields
        // "Todas".
        return CmbTipo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string tag
            ? tag
            : "Todas";
    }
}
