/*
 * Reports progress for one action in tick increments and must be disposed.
 */
using System;

namespace zaldeRia.Setup.Progress
{
    public interface IActionProgress : IDisposable
    {
        void StepWithIncrement(int incrementTicks);
        void CompleteIfNeeded();
        void SetIndeterminate(bool isIndeterminate);
    }
}
