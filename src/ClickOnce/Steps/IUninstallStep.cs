/*
 * One uninstall action. ClickOnceUninstaller calls Execute on each step in list order.
 */
namespace zaldeRia.Setup.ClickOnce.Steps
{
    interface IUninstallStep
    {
        void Execute();
    }
}
