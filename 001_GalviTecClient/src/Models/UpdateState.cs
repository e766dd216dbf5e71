/*
 * Holds a pending mandatory update. SetRequired throws ArgumentException for any other status, and
 * Clear removes the stored update.
 */
namespace GalviTec.Client.Models;

public sealed class UpdateState
{
    public UpdateCheckResult? RequiredUpdate { get; private set; }

    public void SetRequired(UpdateCheckResult update)
    {
        if (update.Status != UpdateCheckStatus.Mandatory)
        {
            throw new ArgumentException("The update is not mandatory.", nameof(update));
        }

        RequiredUpdate = update;
    }

    public void Clear()
    {
        RequiredUpdate = null;
    }
}
