/*
 * Code-behind that only loads the page's XAML; no binding context is set here.
 */
namespace GalviTec.Client.Views;

public partial class AdminPage : ContentPage
{
    public AdminPage()
    {
        InitializeComponent();
    }
}
