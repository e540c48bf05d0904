using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

// Prueba de periféricos: no guarda ventas ni cambia inventario.
public partial class PeripheralTestWindow : Window
{
    public PeripheralTestWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ProductScanInput.Focus(TxtCodigo);
    }

    // Los lectores USB tipo teclado terminan el código con Enter o Tab (como ProductScanInput).
    private void TxtCodigo_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key != Key.Enter && e.Key != Key.Tab) || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;
        var codigo = TxtCodigo.Text.Trim();
        TxtLectura.Text = codigo.Length == 0
            ? $"Se recibió {e.Key} sin código."
            : $"Código recibido: {codigo} ({codigo.Length} caracteres) · Terminación: {e.Key}";
        TxtCodigo.Clear();
    }

    private void BtnImprimir_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;

            var document = new FlowDocument
            {
                PagePadding = new Thickness(10),
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                FontSize = 12
            };
            document.Blocks.Add(new Paragraph(new Bold(new Run("SELNOLIA Enterprise"))));
            document.Blocks.Add(new Paragraph(new Run("Página de prueba de impresora")));
            document.Blocks.Add(new Paragraph(new Run($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} · {Environment.MachineName}")));
            document.Blocks.Add(new Paragraph(new Run("No es un comprobante. No registra ventas ni mueve inventario.")));
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Prueba de impresora SELNOLIA");
            TxtImpresion.Text = $"Prueba enviada a la cola de {dialog.PrintQueue?.FullName}. Confirme si el papel salió correctamente.";
        },
        "Ayuda y soporte",
        "No fue posible enviar la impresión de prueba.",
        "Revise cola, papel y controlador de la impresora.",
        this);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
