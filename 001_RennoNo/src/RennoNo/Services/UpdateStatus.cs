/*
 * One enum holds every result an update attempt can report.
 */
namespace RennoNo.Services;

public enum UpdateStatus
{
    /// <summary>
    /// Value zero, so default(UpdateStatus) reads as up to date.
    /// </summary>
    UpToDate,
    UpdateLaunched,
    CheckFailed,
    DownloadFailed,
    ShaMismatch,
    ReplaceFailed,
    VersionSkipped,
}
