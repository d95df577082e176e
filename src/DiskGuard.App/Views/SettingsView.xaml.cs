/*
 * Code-behind for the settings view. Besides loading its XAML it hands the API key typed into the
 * password box to the view model, since a PasswordBox offers its text to no binding, and clears the
 * box afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using DiskGuard.App.ViewModels;

namespace DiskGuard.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void OnSaveApiKey(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.SetApiKey(ApiKeyBox.Password);
            ApiKeyBox.Clear();
        }
    }
}
