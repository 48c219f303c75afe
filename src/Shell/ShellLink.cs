using System.Runtime.InteropServices;

namespace zaldeRia.Setup.Shell
{
    /// <summary>The shell link coclass (CLSID_ShellLink). Needs the Windows shell.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink
    {
    }
}
