/*
 * Tracks the open chat and whether the app is in the foreground. One lock guards both, so
 * IsActiveAndForeground reads them as a consistent pair. ForegroundChanged fires only on a real
 * change.
 */
namespace GalviTec.Client.Models;

public sealed class ActiveChatState
{
    private readonly object gate = new();

    public long? ActiveChatId { get; private set; }

    public bool IsAppForeground { get; private set; } = true;

    public event EventHandler<bool>? ForegroundChanged;

    public void SetActiveChat(long chatId)
    {
        // Non-positive ids are ignored, and the current active chat is kept.
        if (chatId <= 0)
        {
            return;
        }

        lock (gate)
        {
            ActiveChatId = chatId;
        }
    }

    public void ClearActiveChat(long chatId)
    {
        lock (gate)
        {
            // Clears only if this chat is still active, so closing chat 5 after opening 7 keeps 7.
            if (ActiveChatId == chatId)
            {
                ActiveChatId = null;
            }
        }
    }

    public void SetForeground(bool isForeground)
    {
        lock (gate)
        {
            if (IsAppForeground == isForeground)
            {
                return;
            }

            IsAppForeground = isForeground;
        }

        // Raised after the lock is released, and only when the flag changed.
        ForegroundChanged?.Invoke(this, isForeground);
    }

    public bool IsActiveAndForeground(long chatId)
    {
        lock (gate)
        {
            return IsAppForeground && ActiveChatId == chatId;
        }
    }
}
