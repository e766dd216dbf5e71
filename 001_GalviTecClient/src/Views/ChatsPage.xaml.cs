/*
 * Ties the chats page to its view model. Appearing activates the model, then runs a load only if
 * the command currently allows it. Disappearing deactivates the model before the base handler
 * runs.
 */
using GalviTec.Client.ViewModels;

namespace GalviTec.Client.Views;

public partial class ChatsPage : ContentPage
{
    private readonly ChatsViewModel viewModel;

    public ChatsPage(ChatsViewModel viewModel)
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
