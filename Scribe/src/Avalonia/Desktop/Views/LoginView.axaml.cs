using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views;

/// <summary>
/// Sign in and sign up, with the warnings and the version.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
