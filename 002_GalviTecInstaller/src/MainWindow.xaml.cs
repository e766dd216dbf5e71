/*
 * Runs the interactive install. When the window loads, it calls InstallAsync with a status
 * callback, a downgrade prompt and a cancellation token. It then shows the result with launch and
 * close buttons, or an error message. Closing the window cancels the token, which stops any
 * pending certificate wait or deployment.
 */
using System.Windows;
using System.Windows.Media;

namespace GalviTec.Installer;

public partial class MainWindow : Window
{
    private readonly InstallerService _installerService;
    /// <summary>
    /// One token covers the whole install run; it is cancelled and disposed when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public MainWindow(InstallerService installerService)
    {
        InitializeComponent();
        _installerService = installerService;
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Progress captures the UI synchronization context when it is created, so status text
        // posted from background continuations is set on the UI thread.
        var progress = new Progress<string>(status => StatusText.Text = status);

        try
        {
            var result = await _installerService.InstallAsync(
                ConfirmDowngrade,
                progress,
                _cancellationTokenSource.Token);
            // Null means the downgrade was declined, so the window closes quietly.
            if (result is null)
            {
                Close();
                return;
            }

            StatusText.Text = result.InstalledNow
                ? $"GalviTec {result.PackageVersion} установлен."
                : $"GalviTec {result.PackageVersion} уже установлен.";
            ShowCompletionButtons(canLaunch: true);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    private bool ConfirmDowngrade(Version? installedVersion, Version embeddedVersion)
    {
        var message = "Установлена более новая версия GalviTec " +
            $"{installedVersion}.\n" +
            $"Setup содержит версию {embeddedVersion}.\n\n" +
            "Установить более раннюю версию?";

        // No is the default button, so pressing Enter keeps the newer version that is already
        // installed.
        return MessageBox.Show(
            this,
            message,
            "Подтверждение версии",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private async void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while launching to block repeated clicks, and re-enabled on both failure paths.
        LaunchButton.IsEnabled = false;

        try
        {
            var launched = await _installerService.LaunchAsync();
            if (!launched)
            {
                MessageBox.Show(
                    this,
                    "Не удалось запустить GalviTec. Запустите приложение из меню Пуск.",
                    "GalviTec",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                LaunchButton.IsEnabled = true;
                return;
            }

            Close();
        }
        catch
        {
            MessageBox.Show(
                this,
                "Не удалось запустить GalviTec. Запустите приложение из меню Пуск.",
                "GalviTec",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            LaunchButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Cancel comes before Dispose so that awaits still in flight see the cancellation.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }

    private void ShowError(string message)
    {
        StatusText.Text = "Не удалось установить GalviTec\n\n" + message;
        StatusText.Foreground = Brushes.Firebrick;
        ShowCompletionButtons(canLaunch: false);
    }

    /// <summary>
    /// Hides the progress bar. The launch button appears only after a successful or already-present
    /// install.
    /// </summary>
    private void ShowCompletionButtons(bool canLaunch)
    {
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Visibility = Visibility.Collapsed;
        LaunchButton.Visibility = canLaunch ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;
    }
}
