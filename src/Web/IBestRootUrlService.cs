/*
 * Runs a consumer with a root URL string, either as an async Task or synchronously with a returned
 * value.
 */
using System;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Web
{
    public interface IBestRootUrlService
    {
        int RootUrlsCount { get; }

        Task ExecuteWithBestRootUrl(Func<string, Task> rootUrlConsumer);
        T ExecuteWithBestRootUrl<T>(Func<string, T> rootUrlConsumer);
    }
}
