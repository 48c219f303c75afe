using System;

namespace zaldeRia.Setup.Shell
{
    [Flags]
    public enum SLR_FLAGS
    {
        SLR_NONE = 0,

        // Do not display a dialog box if the link cannot be resolved. When SLR_NO_UI is set,
        // the high-order word of fFlags can be set to a time-out value that specifies the
        // maximum amount of time to be spent resolving the link. The function returns if the
        // link cannot be resolved within the time-out duration.
        // If the high-order word is set to zero, the time-out duration will be set to the default
        // value of 3,000 milliseconds (3 seconds). To specify a value, set the high word of fFlags to
        // the desired time-out duration, in milliseconds.
        SLR_NO_UI = 0x1,

        // Obsolete and no longer used
        SLR_ANY_MATCH = 0x2,

        // Do not update the link information
        SLR_NOUPDATE = 0x8,

        // Do not execute the search heuristics.
        SLR_NOSEARCH = 0x10,

        // Do not use distributed link tracking.
        SLR_NOTRACK = 0x20,

        // Disable distributed link tracking. By default, distributed link tracking tracks
        // removable media across multiple devices based on the volume name. It also uses the
        // Universal Naming Convention (UNC) path to track remote file systems whose drive letter
        // has changed. Setting SLR_NOLINKINFO disables both types of tracking.
        SLR_NOLINKINFO = 0x40,

        // Call the Microsoft Windows Installer.
        SLR_INVOKE_MSI = 0x80
    }
}
