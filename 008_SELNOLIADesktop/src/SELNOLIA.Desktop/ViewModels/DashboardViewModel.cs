/*
 * Holds dashboard figures: three decimal amounts and five integer counts. Each setter goes through
 * SetProperty, so bound views refresh only when a value actually changes.
 */
namespace SELNOLIA.Desktop.ViewModels;

public class DashboardViewModel : BaseViewModel
{
    private decimal _ventasHoy;
    private decimal _comprasHoy;
    private decimal _cajaActual;
    private int _inventarioBajo;
    private int _productosVencidos;
    private int _cuentasPorCobrar;
    private int _cuentasPorPagar;
    private int _empleadosActivos;

    public decimal VentasHoy
    {
        get => _ventasHoy;
        set => SetProperty(ref _ventasHoy, value);
    }

    public decimal ComprasHoy
    {
        get => _comprasHoy;
        set => SetProperty(ref _comprasHoy, value);
    }

    public decimal CajaActual
    {
        get => _cajaActual;
        set => SetProperty(ref _cajaActual, value);
    }

    public int InventarioBajo
    {
        get => _inventarioBajo;
        set => SetProperty(ref _inventarioBajo, value);
    }

    public int ProductosVencidos
    {
        get => _productosVencidos;
        set => SetProperty(ref _productosVencidos, value);
    }

    public int CuentasPorCobrar
    {
        get => _cuentasPorCobrar;
        set => SetProperty(ref _cuentasPorCobrar, value);
    }

    public int CuentasPorPagar
    {
        get => _cuentasPorPagar;
        set => SetProperty(ref _cuentasPorPagar, value);
    }

    public int EmpleadosActivos
    {
        get => _empleadosActivos;
        set => SetProperty(ref _empleadosActivos, value);
    }

    /// <summary>
    /// Every backing field already defaults to zero, so each assignment here finds an equal value.
    /// SetProperty then returns false and raises no PropertyChanged event. The values stay zero
    /// until another caller sets them.
    /// </summary>
    public DashboardViewModel()
    {
        VentasHoy = 0;
        ComprasHoy = 0;
        CajaActual = 0;
        InventarioBajo = 0;
        ProductosVencidos = 0;
        CuentasPorCobrar = 0;
        CuentasPorPagar = 0;
        EmpleadosActivos = 0;
    }
}
