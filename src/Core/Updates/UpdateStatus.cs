/*
 * Enumerates the possible results of an update check, ending with an error state.
 */
namespace TeamPing.Core.Updates
{
    public enum UpdateStatus
    {
        UpToDate,
        UpdateAvailable,
        MandatoryUpdate,
        Error
    }
}
