/*
 * The constructor only calls InitializeComponent, so all content comes from XAML.
 */
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Controls;

public partial class StatCardControl : UserControl
{
    public StatCardControl()
    {
        InitializeComponent();
    }
}
