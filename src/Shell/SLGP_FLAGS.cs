using System;

namespace zaldeRia.Setup.Shell
{
    [Flags]
    public enum SLGP_FLAGS
    {
        SLGP_NONE = 0,

        // Retrieve the target path using the "short DOS name" (standard 8.3 format).
        SLGP_SHORTPATH = 0x1,

        // Retrieve the target path using the Universal Naming Convention (UNC).
        SLGP_UNCPRIORITY = 0x2,

        // Retrieve the unprocessed target path.
        SLGP_RAWPATH = 0x4,

        // If the link has a relative path, retrieve the target path using the specified direction.
        SLGP_RELATIVEPRIORITY = 0x8
    }
}
