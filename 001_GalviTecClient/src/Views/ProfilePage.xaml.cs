/*
 * Binds the profile view model and runs its load command every time the page appears, without the
 * CanExecute check the chats page makes.
 */
using GalviTec.Client.ViewModels;

namespace GalviTec.Client.Views;

public partial class ProfilePage : ContentPage
{
    private readonly ProfileViewModel viewModel;

    public ProfilePage(ProfileViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        this.viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.LoadCommand.Execute(null);
    }
}
