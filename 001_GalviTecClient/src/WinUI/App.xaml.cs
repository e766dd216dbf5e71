/*
 * WinUI application object that builds the MAUI app through MauiProgram.CreateMauiApp.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace GalviTec.Client.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
