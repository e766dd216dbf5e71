using GalviTec.Client.Dtos;

namespace GalviTec.Client.Views;

/// <summary>
/// Own messages get the outgoing bubble, everyone else's the incoming one.
/// </summary>
public sealed class MessageBubbleStyleSelector : DataTemplateSelector
{
    public DataTemplate? IncomingTemplate { get; set; }

    public DataTemplate? OutgoingTemplate { get; set; }

    public int CurrentUserId { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
        (item is MessageResponse message && message.SenderUserId == CurrentUserId ? OutgoingTemplate : IncomingTemplate)!;
}
