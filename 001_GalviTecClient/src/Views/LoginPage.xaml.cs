/*
 * Code-behind that loads the XAML and binds the injected login view model.
 */
namespace GalviTec.Client.Views;

public partial class LoginPage : ContentPage
{
    public LoginPage(ViewModels.LoginViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
