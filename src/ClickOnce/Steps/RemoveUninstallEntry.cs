/*
 * Final uninstall step: deletes the product's uninstall registration through the section's own
 * Remove method. It is placed last in the list, after the steps that read the section.
 */
using zaldeRia.Setup.Registry;

namespace zaldeRia.Setup.ClickOnce.Steps
{
    class RemoveUninstallEntry : IUninstallStep
    {
        private readonly IUninstallSection _uninstallInfo;

        public RemoveUninstallEntry(IUninstallSection uninstallInfo)
        {
            _uninstallInfo = uninstallInfo;
        }

        public void Execute()
        {
            _uninstallInfo.Remove();
        }
    }
}
