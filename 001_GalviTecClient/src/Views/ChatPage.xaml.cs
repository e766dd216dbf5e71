/*
 * Ties the chat page's lifecycle to its view model: query parameters set the chat id and title,
 * appearing activates and loads, and disappearing deactivates.
 */
using GalviTec.Client.ViewModels;

namespace GalviTec.Client.Views;

public partial class ChatPage : IQueryAttributable
{
    private readonly ChatPageViewModel viewModel;

    public ChatPage(ChatPageViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
        this.viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.Activate();

        // Skipped unless that resource is a MessageBubbleStyleSelector.
        if (Resources["MessageTemplateSelector"] is MessageBubbleStyleSelector selector)
        {
            selector.CurrentUserId = viewModel.CurrentUserId;
        }

        // Loading starts after activation and after the selector has the current user id.
        if (viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }

    protected override void OnDisappearing()
    {
        viewModel.DeactivateAsync();
        base.OnDisappearing();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing or non-numeric chatId, such as "abc", leaves ChatId unchanged.
        if (query.TryGetValue("chatId", out var chatIdValue)
            && long.TryParse(chatIdValue?.ToString(), out var chatId))
        {
            viewModel.ChatId = chatId;
        }

        if (query.TryGetValue("title", out var titleValue))
        {
            // A null value gives the default title; otherwise "My%20chat" becomes "My chat".
            viewModel.Title = Uri.UnescapeDataString(titleValue?.ToString() ?? "Чат");
        }
    }
}
