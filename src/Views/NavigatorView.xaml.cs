/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace TELROTIA.Views;

public partial class NavigatorView : UserControl
{
    public NavigatorView()
    {
        InitializeComponent();
    }
}
