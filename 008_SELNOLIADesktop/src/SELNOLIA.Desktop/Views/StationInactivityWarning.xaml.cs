/*
 * Shows an inactivity countdown and raises ContinueRequested when the user chooses to stay signed
 * in. Only CloseControlled really closes the window. Any other close attempt is cancelled and,
 * unless a renewal is in progress, treated as a continue request.
 */
using System.ComponentModel;
using System.Windows;

namespace SELNOLIA.Desktop.Views;

/// <summary>Shows the final owned inactivity countdown and requests renewal.</summary>
public partial class StationInactivityWarning : Window
{
    private bool controlledClose;
    public event EventHandler? ContinueRequested;
    public StationInactivityWarning() => InitializeComponent();
    public void SetRemaining(TimeSpan remaining)
    {
        // Rounds up and clamps, so 4.2 seconds shows 5 and a negative remainder shows 0.
        var seconds = Math.Clamp((int)Math.Ceiling(remaining.TotalSeconds), 0, 60);
        Countdown.Text = $"En {seconds} segundos se cerrará la sesión por inactividad.";
    }
    public void SetRenewing(bool renewing)
    {
        ContinueButton.IsEnabled = DismissButton.IsEnabled = !renewing;
        ContinueButton.Content = renewing ? "Verificando..." : "OK";
    }
    public void CloseControlled() { controlledClose = true; Close(); }
    private void Continue_Click(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke(this, EventArgs.Empty);
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!controlledClose)
        {
            e.Cancel = true;
            if (ContinueButton.IsEnabled) Dispatcher.BeginInvoke(() => ContinueRequested?.Invoke(this, EventArgs.Empty));
        }
        base.OnClosing(e);
    }
}
