/*
 * Code-behind for the dashboard view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DiskGuard.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
