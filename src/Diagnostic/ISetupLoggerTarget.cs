/*
 * Sink that receives log messages as single strings through Push.
 */
namespace zaldeRia.Setup.Diagnostic
{
    public interface ISetupLoggerTarget
    {
        void Push(string message);
    }
}
