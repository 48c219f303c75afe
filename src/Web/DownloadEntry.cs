/*
 * Pairs a manifest entry with how many times a download of it has been tried, so retries can stop
 * at a limit.
 */
using zaldeRia.Setup.Metadata;

namespace zaldeRia.Setup.Web
{
    internal class DownloadEntry
    {
        public DownloadEntry(ManifestEntry manifestEntry)
        {
            ManifestEntry = manifestEntry;
        }

        public ManifestEntry ManifestEntry { get; }
        public int CurrentAttempt { get; private set; }

        public void IncreaseAttempt()
        {
            CurrentAttempt++;
        }
    }
}
