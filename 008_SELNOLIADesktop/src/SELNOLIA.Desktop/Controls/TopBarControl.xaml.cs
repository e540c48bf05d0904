/*
 * A plain user control; construction just builds the tree defined in XAML.
 */
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Controls;

public partial class TopBarControl : UserControl
{
    public TopBarControl()
    {
        InitializeComponent();
    }
}
