/*
 * States of a root URL check. Indeterminate comes first, so it is the default value.
 */
namespace zaldeRia.Setup.Web
{
    internal enum RootUrlState
    {
        Indeterminate,
        Checking,
        Bad,
        Good
    }
}
