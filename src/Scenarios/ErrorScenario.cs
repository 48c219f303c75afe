/*
 * Represents a failed setup as a scenario: it keeps the given SetupError, does nothing in Prepare,
 * and throws it wrapped in a SetupException when Run is called.
 */
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Errors;

namespace zaldeRia.Setup.Scenarios
{
    public class ErrorScenario : SetupScenarioBase
    {
        private readonly SetupError _error;

        public ErrorScenario(SetupError error, ISetupContext setupContext, ISetupEngine setupEngine)
            : base(setupContext, setupEngine)
        {
            _error = error;
        }

        public override void Prepare()
        {
        }

        public override void Run()
        {
            throw new SetupException(_error);
        }
    }
}
