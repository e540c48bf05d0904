// Stand-in for the NuGet package Ookii.Dialogs.Wpf (not served here): only the members of
// VistaFolderBrowserDialog that SELNOLIA's SmartVideoPosPage uses, over WPF's own
// Microsoft.Win32.OpenFolderDialog (.NET 8+). Compiled into 008_SELNOLIADesktop.
using System.Windows;

namespace Ookii.Dialogs.Wpf;

public sealed class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;
    public bool UseDescriptionForTitle { get; set; }
    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog(Window? owner)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = UseDescriptionForTitle ? Description : string.Empty,
            InitialDirectory = SelectedPath
        };
        bool? result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
