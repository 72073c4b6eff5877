/*
 * Update states and check modes; unset values default to UpToDate and Manual.
 */
namespace VelsaNia.Engine.Update;

public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Unknown
}

public enum UpdateMode
{
    Manual,
    Daily,
    Weekly,
    Monthly
}
