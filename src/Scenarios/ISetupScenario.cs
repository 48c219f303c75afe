/*
 * A setup scenario split into two separate calls, Prepare and Run.
 */
namespace zaldeRia.Setup.Scenarios
{
    public interface ISetupScenario
    {
        void Prepare();
        void Run();
    }
}
