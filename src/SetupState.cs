/*
 * States that setup can report: progress, cancelling, completed, info or error.
 */
using zaldeRia.Setup.Engines;
using zaldeRia.Setup.Progress;
using System;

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
