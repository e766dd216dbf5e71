/*
 * Binds the users page to its view model, activating it and starting a load each time the page
 * appears, and deactivating it when the page goes away.
 */
using GalviTec.Client.ViewModels;

namespace GalviTec.Client.Views;

public partial class UsersPage : ContentPage
{
    private readonly UsersViewModel viewModel;

    public UsersPage(UsersViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        this.viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.Activate();
        if (viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }

    protected override void OnDisappearing()
    {
        viewModel.Deactivate();
        base.OnDisappearing();
    }
}
