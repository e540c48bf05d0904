/*
 * Holds no logic beyond loading its XAML markup in the constructor.
 */
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Controls;

public partial class StatusBarControl : UserControl
{
    public StatusBarControl()
    {
        InitializeComponent();
    }
}
