/*
 * Keeps the PasswordBox and LoginInput.Password in step by hand: the constructor copies the stored
 * password into the box, and every change in the box is copied back.
 */
using System.Windows;
using VELVERO.Admin.ViewModels;

namespace VELVERO.Admin.Views;

/// <summary>
/// 登录窗口（程序外壳）
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // If the DataContext is not a LoginWindowViewModel at this point, the box simply starts
        // empty.
        if (DataContext is LoginWindowViewModel viewModel)
        {
            PasswordBox.Password = viewModel.LoginInput.Password;
        }
    }

    /// <summary>
    /// PasswordBox 不能绑定，密码变化时写回登录输入
    /// </summary>
    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginWindowViewModel viewModel)
        {
            viewModel.LoginInput.Password = PasswordBox.Password;
        }
    }
}
