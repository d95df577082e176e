/*
 * Code-behind for the tools view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DiskGuard.App.Views;

public partial class ToolsView : UserControl
{
    public ToolsView()
    {
        InitializeComponent();
    }
}
