using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class LegacyReturnReviewWindow : Window
{
    private readonly long _saleId;
    private readonly ReturnWorkflowService _service;

    public ReturnSaleView? ReviewedSale { get; private set; }

    public LegacyReturnReviewWindow(ReturnSaleView sale, ReturnWorkflowService? service = null)
    {
        InitializeComponent();
        _saleId = sale.SaleId;
        _service = service ?? new ReturnWorkflowService();
        Invoice.Text = $"Factura #{sale.SaleId} · Compra: {sale.Date:dd/MM/yyyy}";
        DialogViewportService.FitToWorkArea(this);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
