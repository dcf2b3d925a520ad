/*
 * Code-behind for the login view that forwards password edits to its view model.
 */
using System.Windows;
using System.Windows.Controls;
using SchoolBell.Windows.ViewModels;

namespace SchoolBell.Windows.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each edit is copied here to a LoginViewModel
    /// DataContext.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordInput.Password;
    }
}
