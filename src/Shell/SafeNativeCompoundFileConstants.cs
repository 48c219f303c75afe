/*
 * STGM_READ is zero, so combining it with other STGM flags adds no bits.
 */
namespace zaldeRia.Setup.Shell
{
    public static class SafeNativeCompoundFileConstants
    {
        public const int STGM_READ = 0x00000000;
    }
}
