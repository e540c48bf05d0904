/*
 * Shows a help button that opens a drop-down menu beneath it, and each menu entry opens a modal
 * window through the shared Show helper. Window creation, ownership and display all run inside
 * SafeActionService.Ejecutar, passed with Spanish title and message texts and the hosting window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Controls;

public partial class HelpMenuButton : UserControl
{
    public string? TopicKey { get; set; }
    public HelpMenuButton() => InitializeComponent();
    private void OpenMenu_Click(object sender, RoutedEventArgs e)
    {
        HelpMenu.PlacementTarget = HelpButton;
        HelpMenu.Placement = PlacementMode.Bottom;
        HelpMenu.IsOpen = true;
    }
    /// <summary>
    /// Closes the menu before the dialog opens. The factory is called inside Ejecutar, so a failing
    /// window constructor goes through the same call as a failing ShowDialog. Focus returns to the
    /// button once the modal dialog has closed.
    /// </summary>
    private void Show(Func<Window> create)
    {
        HelpMenu.IsOpen = false;
        SafeActionService.Ejecutar(() =>
        {
            var window = create();
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
        }, "Ayuda y soporte", "No fue posible abrir la ayuda.", "Conserve el mensaje y solicite soporte si persiste.", Window.GetWindow(this));
        HelpButton.Focus();
    }
    /// <summary>
    /// TopicKey is read at click time, so a value set after construction is still passed to the
    /// help window.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e) => Show(() => new HelpCenterWindow(TopicKey));
    private void Support_Click(object sender, RoutedEventArgs e) => Show(() => new HelpSupportWindow());
    private void Peripheral_Click(object sender, RoutedEventArgs e) => Show(() => new PeripheralTestWindow());
}
