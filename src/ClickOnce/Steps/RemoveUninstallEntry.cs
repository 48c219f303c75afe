/*
 * Final uninstall step: deletes the product's uninstall registration through the section's own
 * Remove method. It is placed last in the list, after the steps that read the section.
 */
using zaldeRia.Setup.Registry;

namespace zaldeRia.Setup.ClickOnce.Steps
{
    class RemoveUninstallEntry : IUninstallStep
    {
        private readonly IUninstallSection _uninstallSection;

        public RemoveUninstallEntry(IUninstallSection uninstallSection)
        {
            _uninstallSection = uninstallSection;
        }

        public void Execute()
        {
            _uninstallSection.Remove();
        }
    }
}
