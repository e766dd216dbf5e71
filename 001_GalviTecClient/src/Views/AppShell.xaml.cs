/*
 * Code-behind that only builds the shell from its XAML.
 */
using GalviTec.Client.Views;

namespace GalviTec.Client;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
