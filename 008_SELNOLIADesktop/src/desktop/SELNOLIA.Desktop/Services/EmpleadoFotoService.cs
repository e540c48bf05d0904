/*
 * Turns an uploaded employee photo into a small stored JPEG and decodes stored bytes back into an
 * image. The file is capped at 5 MB and must decode as a real JPEG or PNG within the pixel limits.
 * The first frame is scaled so its longer side is at most 512 pixels, drawn on white and
 * re-encoded as JPEG at quality 85. The result must fit in 256 KB. Mostrar turns the stored bytes
 * into a frozen image for display.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SELNOLIA.Desktop.Services;

public static class EmpleadoFotoService
{
    public const int MaxArchivoBytes = 5 * 1024 * 1024;
    public const int MaxFotoBytes = 256 * 1024;
    public static byte[] CargarArchivo(string path)
    {
        using FileStream source = File.OpenRead(path);
        // The length is checked before copying, so a file over 5 MB is never read into memory.
        if (source.Length > MaxArchivoBytes)
            throw new InvalidOperationException("La foto no puede superar 5 MB.");
        using MemoryStream candidate = new();
        source.CopyTo(candidate);
        return Normalizar(candidate.ToArray());
    }
    public static byte[] Normalizar(byte[] data)
    {
        // Normalizar repeats the size check so callers that pass bytes directly are also limited.
        // Empty input is rejected here.
        if (data.Length == 0 || data.Length > MaxArchivoBytes)
            throw new InvalidOperationException(
                "La foto debe ser JPG o PNG y no superar 5 MB.");
        try
        {
            using MemoryStream input = new(data, writable: false);
            BitmapDecoder decoder = BitmapDecoder.Create(
                input,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            // The decoder is chosen from the image content, so a file with the wrong extension is
            // still judged by its actual format.
            if (decoder is not JpegBitmapDecoder && decoder is not PngBitmapDecoder)
                throw new InvalidOperationException(
                    "Seleccione una imagen JPG o PNG real.");
            BitmapFrame first = decoder.Frames[0];
            // The product is computed as long so large sides cannot overflow int. A 6000x6000
            // image stays within the side limit but is 36 megapixels, so it is rejected.
            if (first.PixelWidth > 6000 || first.PixelHeight > 6000
                || (long)first.PixelWidth * first.PixelHeight > 20_000_000)
                throw new InvalidOperationException(
                    "La imagen es demasiado grande: maximo 6000 pixeles por lado y 20 megapixeles.");
            // Example: a 2000x1000 image gives a scale of 0.256 and renders at 512x256. A 300x200
            // image keeps a scale of 1 and is not enlarged.
            double scale = Math.Min(1.0, 512.0 / Math.Max(first.PixelWidth, first.PixelHeight));
            int renderWidth = Math.Max(1, (int)(first.PixelWidth * scale));
            int renderHeight = Math.Max(1, (int)(first.PixelHeight * scale));
            DrawingVisual visual = new();
            using (DrawingContext context = visual.RenderOpen())
            {
                // The white fill is drawn first so transparent PNG areas become white in the JPEG,
                // which has no alpha channel.
                context.DrawRectangle(
                    System.Windows.Media.Brushes.White,
                    null,
                    new System.Windows.Rect(0, 0, renderWidth, renderHeight));
                context.DrawImage(
                    first,
                    new System.Windows.Rect(0, 0, renderWidth, renderHeight));
            }
            RenderTargetBitmap bitmap = new(
                renderWidth,
                renderHeight,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            JpegBitmapEncoder encoder = new() { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using MemoryStream output = new();
            encoder.Save(output);
            if (output.Length > MaxFotoBytes)
                throw new InvalidOperationException("La foto procesada supera el limite permitido.");
            return output.ToArray();
        }
        catch (Exception ex)
            when (ex is NotSupportedException or FileFormatException or ArgumentException)
        {
            // Only decoding and argument errors are wrapped into this message. The limit checks
            // above already throw InvalidOperationException and are not caught here.
            throw new InvalidOperationException(
                "La imagen no es valida o esta danada. Seleccione otro JPG o PNG.", ex);
        }
    }
    public static BitmapSource Mostrar(byte[] data)
    {
        using MemoryStream stream = new(data, false);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns. Freeze makes the image read-only and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
