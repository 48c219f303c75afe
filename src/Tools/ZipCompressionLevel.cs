/*
 * Compression levels with the explicit values 0, 1 and 9. No level lies between Fastest and Ultra.
 */
namespace zaldeRia.Setup.Tools
{
    public enum ZipCompressionLevel
    {
        Store = 0x0,
        Fastest = 0x1,
        Ultra = 0x9
    }
}
