/*
 * Binds the update-required view model and calls its RefreshBindings each time the page appears,
 * after the base OnAppearing.
 */
using GalviTec.Client.ViewModels;

namespace GalviTec.Client.Views;

public partial class UpdateRequiredPage : ContentPage
{
    private readonly UpdateRequiredViewModel viewModel;

    public UpdateRequiredPage(UpdateRequiredViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        this.viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.RefreshBindings();
    }
}
