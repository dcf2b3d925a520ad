/*
 * Code-behind for a dashboard view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SchoolBell.Windows.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
