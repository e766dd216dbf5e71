/*
 * Loads the page's markup, then makes the view model passed to the constructor the source for its
 * bindings.
 */
namespace GalviTec.Client.Views;

public partial class RegisterPage : ContentPage
{
    public RegisterPage(ViewModels.RegisterViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
