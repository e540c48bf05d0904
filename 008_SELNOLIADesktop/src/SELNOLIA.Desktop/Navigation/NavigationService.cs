/*
 * Declares an empty internal navigation class that has no members and no behavior.
 */
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Navigation;

internal class NavigationService
{
}
