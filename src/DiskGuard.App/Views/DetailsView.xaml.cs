/*
 * Code-behind for the details view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DiskGuard.App.Views;

public partial class DetailsView : UserControl
{
    public DetailsView()
    {
        InitializeComponent();
    }
}
