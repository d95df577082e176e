/*
 * Code-behind for the about view that only loads its XAML layout.
 */
using System.Windows.Controls;
using DiskGuard.App.ViewModels;
using DiskGuard.App.Services;
using DiskGuard.App.Localization;

namespace DiskGuard.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
