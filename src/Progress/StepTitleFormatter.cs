/*
 * Builds a step title from the current tick count and the total.
 */
namespace zaldeRia.Setup.Progress
{
    public delegate string StepTitleFormatter(int currentTicks, int totalTicks);
}
