/*
 * Prints product labels. One Code 128 barcode image is rendered from the code and repeated on each
 * label, alongside the product name, the code text and the formatted price. The laid-out labels go
 * to the printer chosen in the print dialog, and nothing prints if the dialog is cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace SELNOLIA.Desktop.Services
{
    public class BarcodePrinterService
    {
        public void ImprimirEtiquetaProducto(
            string nombre,
            string codigoBarra,
            decimal precio,
            int cantidad = 1)
        {
            // Quantity is kept between 1 and 200, so 0 prints one label and 500 prints 200.
            cantidad = Math.Clamp(cantidad, 1, 200);

            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = 360,
                    Height = 90,
                    Margin = 4,
                    PureBarcode = true
                }
            };

            // PureBarcode leaves the readable text out of the image; the code is printed as a
            // separate text line instead.
            var pixelData = writer.Write(codigoBarra);

            // Pixels are 32-bit BGRA, so each row is Width × 4 bytes; at 96 DPI one pixel equals
            // one device-independent unit.
            var bitmap = BitmapSource.Create(
                pixelData.Width,
                pixelData.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixelData.Pixels,
                pixelData.Width * 4);

            // Each label is 220 wide plus 6 of margin on each side, 232 in total, so the 720-wide
            // panel fits three labels per row before wrapping.
            var inner = new WrapPanel
            {
                Width = 720,
                Margin = new Thickness(8)
            };
            for (var i = 0; i < cantidad; i++)
                inner.Children.Add(CrearEtiquetaVisual(nombre, codigoBarra, precio, bitmap));

            var dialogo = new System.Windows.Controls.PrintDialog();

            // The job name uses the singular form for one label and adds the count otherwise, for
            // example x3.
            if (dialogo.ShowDialog() == true)
                dialogo.PrintVisual(inner, cantidad == 1 ? "Etiqueta " + codigoBarra : $"Etiquetas {codigoBarra} x{cantidad}");
        }

        private static StackPanel CrearEtiquetaVisual(
            string nombre,
            string codigoBarra,
            decimal precio,
            BitmapSource bitmap)
        {
            var panel = new StackPanel
            {
                Width = 220,
                Height = 150,
                Margin = new Thickness(6),
                Background = Brushes.White
            };

            panel.Children.Add(new TextBlock
            {
                Text = nombre,
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brushes.Black,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Height = 34,
                Margin = new Thickness(4, 4, 4, 0)
            });

            panel.Children.Add(new Image
            {
                Source = bitmap,
                Height = 58,
                Stretch = System.Windows.Media.Stretch.Fill,
                Margin = new Thickness(6, 4, 6, 2)
            });

            panel.Children.Add(new TextBlock
            {
                Text = codigoBarra,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 10,
                Foreground = Brushes.Black,
                TextAlignment = System.Windows.TextAlignment.Center
            });

            // A new RegionalProfileService formats the price on every label.
            panel.Children.Add(new TextBlock
            {
                Text = new RegionalProfileService().FormatearMoneda(precio),
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brushes.Black,
                TextAlignment = System.Windows.TextAlignment.Center
            });

            return panel;
        }
    }
}
