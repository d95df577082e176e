/*
 * Code-behind for the history view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DiskGuard.App.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
