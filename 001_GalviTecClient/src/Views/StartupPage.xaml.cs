/*
 * Binds the page to its view model and runs the start command once, on the first Loaded event.
 */
using GalviTec.Client.ViewModels;
using Microsoft.Maui.Controls;

namespace GalviTec.Client.Views;

public partial class StartupPage : ContentPage
{
	private readonly StartupViewModel viewModel;
	private bool hasStarted;

	public StartupPage(StartupViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
		this.viewModel = viewModel;
		Loaded += OnLoaded;
	}

	private async void OnLoaded(object? sender, EventArgs eventArgs)
	{
		// Loaded can fire again, so the flag stops a second start.
		if (hasStarted)
		{
			return;
		}

		hasStarted = true;
		// Yields so the Loaded handler returns before the command runs.
		await Task.Yield();
		await viewModel.StartCommand.ExecuteAsync(null);
	}
}
