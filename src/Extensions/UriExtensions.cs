/*
 * Joins a base URI and a relative path with exactly one slash between them.
 */
using System;

namespace zaldeRia.Setup.Extensions
{
    public static class UriExtensions
    {
        public static Uri Combine(this Uri baseUri, string relativeUri)
        {
            return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/" + relativeUri.TrimStart('/'));
        }
    }
}
