/*
 * A user control with no code logic; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Controls;

public partial class SidebarControl : UserControl
{
    public SidebarControl()
    {
        InitializeComponent();
    }
}
