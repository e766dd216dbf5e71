// Stand-in for the client's Windows head and its screen: starts the MAUI app as the WinUI head does
// and lets a person (or a test) read the current page and use it through text commands.
using System.Collections;
using System.Text;
using GalviTec.Client.Services;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace GalviTec.Client.Host;

public sealed class ClientHost
{
    public const string Help = "Команды: show, type <AutomationId|placeholder> <текст>, tap <AutomationId|текст кнопки>, pick <AutomationId списка> <n>, tab <route>, back, background, foreground, yes, no, quit";

    private readonly TextWriter output;
    private readonly HostDispatcher dispatcher;
    private TaskCompletionSource<bool>? dialog;
    private string? dialogText;

    public ClientHost(TextWriter output)
    {
        this.output = TextWriter.Synchronized(output);
        dispatcher = new HostDispatcher(exception => this.output.WriteLine($"Ошибка: {exception}"));
    }

    public MauiApp App { get; private set; } = null!;

    public Window Window { get; private set; } = null!;

    public bool HasQuit { get; private set; }

    public Task StartAsync(string storageFolder, Action<IServiceCollection>? configureServices = null) => InvokeAsync(() =>
    {
        DispatcherProvider.SetCurrent(dispatcher);
        App = MauiProgram.CreateMauiApp(services =>
        {
            services.AddSingleton<ISecureStorage>(new FileSecureStorage(storageFolder));
            services.AddSingleton<IAppUpdateInstaller>(new HostAppUpdateInstaller(output));
            services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => ShowDialogAsync);
            configureServices?.Invoke(services);
        });

        var context = new MauiContext(App.Services);
        var application = App.Services.GetRequiredService<IApplication>();
        Attach(application, new HostApplicationHandler(() => HasQuit = true), context);
        Window = (Window)application.CreateWindow(null);
        Window.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(Window.Page))
            {
                OnRootPageChanged(context);
            }
        };
        Attach(Window, new HostWindowHandler(), context);
        OnRootPageChanged(context);
        ((IWindow)Window).Activated();
        return Task.FromResult(true);
    });

    /// <summary>
    /// Runs one command on the UI thread and returns what it printed.
    /// </summary>
    public Task<string> RunAsync(string commandLine) => InvokeAsync(async () =>
    {
        var parts = commandLine.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var command = parts.ElementAtOrDefault(0) ?? string.Empty;
        var argument = parts.ElementAtOrDefault(1) ?? string.Empty;
        var text = command switch
        {
            "show" => Show(),
            "type" => Type(argument),
            "tap" => Tap(argument),
            "pick" => Pick(argument),
            "tab" => await GoAsync("//" + argument),
            "back" => await GoAsync(".."),
            "background" => SetForeground(false),
            "foreground" => SetForeground(true),
            "yes" or "no" => Answer(command == "yes"),
            "quit" => Quit(),
            "" => string.Empty,
            _ => Help,
        };
        if (text.Length > 0)
        {
            output.WriteLine(text);
        }

        return text;
    });

    public Task<T> InvokeAsync<T>(Func<Task<T>> function) => dispatcher.InvokeAsync(function);

    public Task<T> InvokeAsync<T>(Func<T> function) => dispatcher.InvokeAsync(() => Task.FromResult(function()));

    private static void Attach(IElement element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
        if (handler.VirtualView != element)
        {
            handler.SetVirtualView(element);
        }
    }

    private void OnRootPageChanged(IMauiContext context)
    {
        if (Window.Page is { Handler: null } page)
        {
            Attach(page, new HostViewHandler(), context);
        }

        if (Window.Page is Shell shell)
        {
            shell.Navigated -= OnShellNavigated;
            shell.Navigated += OnShellNavigated;
            CreateShellContent(shell);
        }
    }

    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e) => CreateShellContent((Shell)sender!);

    /// <summary>
    /// A renderer creates the page of the shown tab; Shell then sends its Appearing itself.
    /// </summary>
    private static void CreateShellContent(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
        {
            content.GetOrCreateContent();
        }
    }

    public Page? CurrentPage => Window.Page switch
    {
        Shell shell => shell.CurrentPage,
        NavigationPage navigation => navigation.CurrentPage,
        var page => page,
    };

    private string Show()
    {
        if (dialogText is not null)
        {
            return dialogText;
        }

        var text = new StringBuilder();
        var page = CurrentPage;
        text.AppendLine($"== {page?.Title}");
        if (Window.Page is Shell shell)
        {
            text.AppendLine("Вкладки: " + string.Join(", ", shell.Items.SelectMany(item => item.Items).SelectMany(section => section.Items).Select(content => content.Route)));
        }

        if (page is not null)
        {
            Describe(page, text);
        }

        return text.ToString().TrimEnd();
    }

    private static void Describe(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false })
        {
            return;
        }

        switch (element)
        {
            case Label label when !string.IsNullOrWhiteSpace(label.Text):
                text.AppendLine(label.Text);
                break;
            case Entry entry:
                text.AppendLine($"[{entry.AutomationId}] {entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}");
                break;
            case Button button:
                text.AppendLine($"({button.AutomationId}) {button.Text}");
                break;
            case ItemsView list:
                text.AppendLine($"{list.AutomationId}:");
                var number = 0;
                foreach (var item in Items(list))
                {
                    var labels = new StringBuilder();
                    Describe(CreateItemView(list, item), labels);
                    text.AppendLine($"  {++number}. " + labels.ToString().TrimEnd().ReplaceLineEndings(" | "));
                }

                return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            Describe(child, text);
        }
    }

    private static IEnumerable<object> Items(ItemsView list) => (list.ItemsSource as IEnumerable)?.Cast<object>() ?? [];

    private static Element CreateItemView(ItemsView list, object item)
    {
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var view = (Element)template.CreateContent();
        view.Parent = list;
        view.BindingContext = item;
        return view;
    }

    private string Type(string argument)
    {
        var parts = argument.Split(' ', 2);
        var entry = Find<Entry>(entry => entry.AutomationId == parts[0] || entry.Placeholder == parts[0]);
        if (entry is null)
        {
            return $"Поле «{parts[0]}» не найдено.";
        }

        entry.Text = parts.ElementAtOrDefault(1) ?? string.Empty;
        return string.Empty;
    }

    private string Tap(string argument)
    {
        var button = Find<Button>(button => button.AutomationId == argument || button.Text == argument);
        // A disabled button is reported as not found, whereas a screen would show it and ignore
        // the tap.
        if (button is null || !button.IsEnabled)
        {
            return $"Кнопка «{argument}» не найдена.";
        }

        ((IButtonController)button).SendClicked();
        return string.Empty;
    }

    /// <summary>
    /// Does what tapping the list's item n does: its tap gesture's command.
    /// </summary>
    private string Pick(string argument)
    {
        var parts = argument.Split(' ', 2);
        var list = Find<ItemsView>(list => list.AutomationId == parts[0]);
        if (list is null || !int.TryParse(parts.ElementAtOrDefault(1), out var number) || Items(list).ElementAtOrDefault(number - 1) is not { } item)
        {
            return $"Элемент {parts.ElementAtOrDefault(1)} списка «{parts[0]}» не найден.";
        }

        var view = CreateItemView(list, item);
        var tap = Descendants(view).SelectMany(element => (element as View)?.GestureRecognizers ?? []).OfType<TapGestureRecognizer>().FirstOrDefault();
        if (tap?.Command?.CanExecute(tap.CommandParameter) == true)
        {
            tap.Command.Execute(tap.CommandParameter);
        }

        return string.Empty;
    }

    private async Task<string> GoAsync(string route)
    {
        if (Window.Page is Shell shell)
        {
            await shell.GoToAsync(route);
            CreateShellContent(shell);
        }
        else if (Window.Page is NavigationPage navigation && route == "..")
        {
            await navigation.PopAsync();
        }

        return string.Empty;
    }

    private string SetForeground(bool isForeground)
    {
        if (isForeground)
        {
            ((IWindow)Window).Activated();
        }
        else
        {
            ((IWindow)Window).Deactivated();
        }

        return string.Empty;
    }

    private Task<bool> ShowDialogAsync(Page page, AlertArguments alert)
    {
        dialog = new TaskCompletionSource<bool>();
        dialogText = $"== Диалог: {alert.Title}\n{alert.Message}\n" +
            (alert.Accept is null ? $"no: {alert.Cancel}" : $"yes: {alert.Accept}, no: {alert.Cancel}");
        output.WriteLine(dialogText);
        return dialog.Task;
    }

    private string Answer(bool accept)
    {
        if (dialog is not { } pending)
        {
            return "Диалога нет.";
        }

        dialog = null;
        dialogText = null;
        pending.SetResult(accept);
        return string.Empty;
    }

    private string Quit()
    {
        Microsoft.Maui.Controls.Application.Current?.Quit();
        return string.Empty;
    }

    private T? Find<T>(Func<T, bool> match)
        where T : Element =>
        CurrentPage is { } page
            ? Descendants(page).OfType<T>().FirstOrDefault(element => element is not VisualElement { IsVisible: false } && match(element))
            : null;

    private static IEnumerable<Element> Descendants(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Descendants).Prepend(element);
}
