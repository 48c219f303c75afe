/*
 * Drives setup through text streams. A background thread reads input lines for the whole run and
 * cancels through the shared token, while each cancel-state change and all progress are written to
 * the output as lines the caller can follow. Launch calls do nothing here.
 */
using System;
using System.IO;
using System.Threading;
using zaldeRia.Setup.Progress;

namespace zaldeRia.Setup.Engines
{
    /// <summary>
    /// Runs setup without a window: progress goes to the output as ACTION lines, and a CANCEL line
    /// on the input cancels setup while cancel is enabled.
    /// </summary>
    public class SilentSetupEngine : SetupEngineBase
    {
        private readonly TextWriter _output;
        private readonly TextReader _input;
        /// <summary>
        /// Volatile because the scenario thread writes it and the input thread reads it.
        /// </summary>
        private volatile bool _isCancelEnabled;

        public SilentSetupEngine(ISetupContext context, TextWriter output, TextReader input)
            : base(context)
        {
            _output = output;
            _input = input;

            // Started in the constructor so cancel lines are heard during the whole run; as a
            // background thread it does not keep the process alive after Main returns.
            new Thread(ReadInput) { IsBackground = true, Name = "SilentSetupInput" }.Start();
        }

        public override bool IsSilent => true;

        public override IActionProgress CreateProgress(string actionTitle, StepTitleFormatter stepTitleFormatter = null, int totalTicks = 0)
        {
            return new SilentActionProgress(actionTitle, totalTicks, stepTitleFormatter, _output, CancellationToken);
        }

        public override void EnableCancel()
        {
            _isCancelEnabled = true;
            // Announcing the change on the output tells the caller when a cancel line will be
            // honoured.
            _output.WriteLine(SilentSetupConstants.CancelEnabled);
        }

        public override void DisableCancel()
        {
            _isCancelEnabled = false;
            _output.WriteLine(SilentSetupConstants.CancelDisabled);
        }

        public override void EnableLaunch(string title, string description, Action launchAction)
        {
        }

        public override void DisableLaunch()
        {
        }

        private void ReadInput()
        {
            try
            {
                string line;
                // ReadLine returns null at end of input, which ends the thread.
                while ((line = _input.ReadLine()) != null)
                {
                    // Surrounding whitespace is ignored; a cancel line that arrives while cancel
                    // is disabled is dropped, not remembered for later.
                    if (line.Trim() == SilentSetupConstants.Cancel && _isCancelEnabled)
                    {
                        Logger.Info("Cancel requested");
                        CancellationTokenSource.Cancel();
                    }
                }
            }
            catch (Exception exception)
            {
                // After a read error the thread ends, so later cancel lines go unread.
                Logger.Warn(exception, "Stopped reading the input");
            }
        }
    }
}
