/*
 * States that setup can report: progress, cancelling, completed, info or error.
 */
namespace zaldeRia.Setup
{
    public enum SetupState
    {
        Progress,

        Cancelling,

        Completed,

        Info,

        Error
    }
}
