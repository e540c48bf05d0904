/*
 * Holds rows for dashboard widgets: purchase suggestions, products without recent sales, daily
 * sales trend points and category shares. The badge and bar colors are stored as hex strings.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class PurchaseRecommendationModel
{
    public string Producto { get; set; } = "";
    public decimal StockActual { get; set; }
    public decimal Venta30Dias { get; set; }
    public decimal CompraSugerida { get; set; }
    public decimal CoberturaDias { get; set; }
    public string Recomendacion { get; set; } = "";
    public string Motivo { get; set; } = "";
    public string BadgeColor { get; set; } = "#22C55E";
}

public sealed class DormantProductModel
{
    public string Producto { get; set; } = "";
    public decimal StockActual { get; set; }
    public string UltimaVentaTexto { get; set; } = "";
    public string EstadoTexto { get; set; } = "";
}

public sealed class SalesTrendPointModel
{
    public string Dia { get; set; } = "";
    public decimal Total { get; set; }
    /// <summary>
    /// A new RegionalProfileService is created on every read and formats Total as currency.
    /// </summary>
    public string TotalTexto => new Services.RegionalProfileService().FormatearMoneda(Total);
    /// <summary>
    /// BarHeight is set by the caller and is not derived from Total here.
    /// </summary>
    public double BarHeight { get; set; }
}

public sealed class CategoryRotationModel
{
    public string Categoria { get; set; } = "";
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Porcentaje is a stored value; it is not computed from Cantidad.
    /// </summary>
    public double Porcentaje { get; set; }
    public string Color { get; set; } = "#38BDF8";
}
