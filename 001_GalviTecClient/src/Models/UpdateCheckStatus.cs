/*
 * Outcome of an update check: unavailable, current, or an optional or mandatory update.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Models;

public enum UpdateCheckStatus
{
    Unavailable,
    UpToDate,
    Optional,
    Mandatory
}
