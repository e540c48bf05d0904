/*
 * An image control that shows a mascot picture chosen by its Mood dependency property. All
 * pictures are loaded once into a static frame table. Each Mood change swaps the image source and
 * the accessible name. When client-area animation is enabled in Windows, the control bobs up and
 * down while it is loaded. The static Resolve helper maps free text to a mood by keyword, so
 * callers can set Mood from a message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SELNOLIA.Desktop.Controls;

public sealed class MiniSelnoliaMascot : Image
{
    /// <summary>
    /// Builds 18 frames in order: four frames from each of the four atlases (16 in total), then the
    /// whole birthday and network-error images. RefreshFrame indexes this array by (int)Mood, so
    /// the enum values must follow this order.
    /// </summary>
    private static readonly BitmapSource[] Frames = new[] { "base", "security", "operations", "ai" }
        .SelectMany<string, BitmapSource>(name =>
        {
            var atlas = LoadAtlas(name);
            return Enumerable.Range(0, 4).Select(index =>
            {
                // Each atlas is read as a 2×2 grid. For a 512×512 atlas, index 3 gives x = 3 % 2 *
                // 256 = 256 and y = 3 / 2 * 256 = 256, which is the bottom-right quadrant. With
                // odd sizes, integer division drops the last row or column.
                int width = atlas.PixelWidth / 2, height = atlas.PixelHeight / 2;
                var frame = new CroppedBitmap(atlas, new Int32Rect(index % 2 * width, index / 2 * height, width, height));
                frame.Freeze();
                return frame;
            });
        })
        .Append(LoadAtlas("birthday")).Append(LoadAtlas("network-error")).ToArray();

    public static readonly DependencyProperty MoodProperty = DependencyProperty.Register(
        nameof(Mood), typeof(MiniSelnoliaMood), typeof(MiniSelnoliaMascot),
        new PropertyMetadata(MiniSelnoliaMood.Info, (sender, _) => ((MiniSelnoliaMascot)sender).RefreshFrame()));

    public MiniSelnoliaMood Mood
    {
        get => (MiniSelnoliaMood)GetValue(MoodProperty);
        set => SetValue(MoodProperty, value);
    }

    public MiniSelnoliaMascot()
    {
        Stretch = Stretch.Uniform;
        IsHitTestVisible = false;
        RenderTransform = new TranslateTransform();
        // Runs once here so the default Info mood is shown before any value is set.
        RefreshFrame();
        Loaded += (_, _) =>
        {
            // Respects the system setting: with animation turned off, the mascot stays still.
            if (!SystemParameters.ClientAreaAnimation) return;
            RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -3, TimeSpan.FromSeconds(1.8))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        };
        // Passing null removes the endless animation, so an unloaded control does not keep
        // animating.
        Unloaded += (_, _) => RenderTransform.BeginAnimation(TranslateTransform.YProperty, null);
    }

    private void RefreshFrame()
    {
        Source = Frames[(int)Mood];
        AutomationProperties.SetName(this, "Mini SELNOLIA - " + Mood);
    }

    private static BitmapImage LoadAtlas(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image at EndInit. Freeze then makes the shared static bitmap
        // usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri("pack://application:,,,/SELNOLIA.Desktop;component/Assets/MiniSelnolia/" + name + ".png");
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, "borrar contraseña" gives
    /// Critical, not Password. Matching is a case-insensitive substring test, so stems such as
    /// "elimin" also match longer words. Null or unmatched text returns fallback.
    /// </summary>
    public static MiniSelnoliaMood Resolve(string? text, MiniSelnoliaMood fallback)
    {
        bool has(params string[] words) => words.Any(word => text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true);
        if (has("elimin", "borrar", "irreversible")) return MiniSelnoliaMood.Critical;
        if (has("cumplea", "birthday")) return MiniSelnoliaMood.Birthday;
        if (has("contraseña", "contrasena", "password", "primer acceso")) return MiniSelnoliaMood.Password;
        if (has("seguridad", "administrador", "permiso", "autorización", "autorizacion")) return MiniSelnoliaMood.Security;
        if (has("actualiza", "versión", "version", "setup")) return MiniSelnoliaMood.Update;
        if (has("licencia", "activaci")) return MiniSelnoliaMood.Activation;
        if (has("respaldo", "backup", "restaur")) return MiniSelnoliaMood.Backup;
        if (has("recupera", "soporte offline")) return MiniSelnoliaMood.Recovery;
        if (has("sql", "base de datos", "diagnóstico", "diagnostico", "incidente")) return MiniSelnoliaMood.Technical;
        return fallback;
    }
}
