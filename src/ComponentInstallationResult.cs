/*
 * Outcome of installing one component. Unknown is the default value zero.
 */
namespace zaldeRia.Setup
{
    public enum ComponentInstallationResult
    {
        Unknown,

        Success,

        RestartRequired,

        Cancelled,

        Error
    }
}
