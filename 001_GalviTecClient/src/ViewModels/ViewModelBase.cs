/*
 * Base for the app's view models. A busy flag and an error text are observable through
 * ObservableObject.SetProperty, which raises a notification only when the value actually changes.
 * ToUserMessage turns a caught exception into text a derived model can put in ErrorMessage: server
 * messages are kept, and other failures are mapped by exception type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    private bool isBusy;
    private string? errorMessage;

    public bool IsBusy
    {
        get => isBusy;
        set => SetProperty(ref isBusy, value);
    }

    public string? ErrorMessage
    {
        get => errorMessage;
        set => SetProperty(ref errorMessage, value);
    }

    /// <summary>
    /// Server messages are shown as they are; other failures get a short Russian text.
    /// </summary>
    protected static string ToUserMessage(Exception exception) => exception switch
    {
        ApiException => exception.Message,
        HttpRequestException => "Сервер недоступен. Проверьте подключение к сети.",
        TaskCanceledException or TimeoutException => "Сервер не ответил вовремя. Попробуйте ещё раз.",
        _ => "Что-то пошло не так. Попробуйте ещё раз.",
    };
}
