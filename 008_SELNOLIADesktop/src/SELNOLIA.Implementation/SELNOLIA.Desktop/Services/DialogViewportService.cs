/*
 * Shrinks a dialog's size limits and size to fit the screen work area less a 24-pixel margin,
 * then, once loaded, moves it to lie fully inside that area. Example: a 1366-wide work area caps
 * MaxWidth at 1342.
 */
using System;
using System.Windows;

namespace SELNOLIA.Desktop.Services;

public static class DialogViewportService
{
    public static void FitToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.MaxWidth = Math.Min(window.MaxWidth, Math.Max(1, area.Width - 24));
        window.MaxHeight = Math.Min(window.MaxHeight, Math.Max(1, area.Height - 24));

        window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
        window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
        window.Width = Math.Min(window.Width, window.MaxWidth);
        window.Height = Math.Min(window.Height, window.MaxHeight);

        window.Loaded += (_, _) =>
        {
            window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - window.ActualWidth));
            window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - window.ActualHeight));
        };
    }
}
