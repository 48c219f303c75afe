/*
 * Represents a version record kept as two text lines, the version string and then the broker name
 * hash. TryParse builds an instance from that text and ToString writes the same two-line form
 * back, so the two round-trip.
 */
using System;

namespace zaldeRia.Setup.Shared
{
    public class ZaldeRiaVersion
    {
        public ZaldeRiaVersion(string versionString, string immutableSimplifiedBrokerNameHash)
        {
            VersionString = versionString;
            ImmutableSimplifiedBrokerNameHash = immutableSimplifiedBrokerNameHash;

            // An empty or unparsable string leaves Version null, which makes IsCorrect false.
            if (!string.IsNullOrWhiteSpace(versionString) && Version.TryParse(versionString, out Version ver))
            {
                Version = ver;
            }
        }

        public string VersionString { get; }

        public Version Version { get; }

        public string ImmutableSimplifiedBrokerNameHash { get; }

        public bool IsCorrect =>
            Version != null && !string.IsNullOrWhiteSpace(VersionString) &&
            !string.IsNullOrWhiteSpace(ImmutableSimplifiedBrokerNameHash);

        public static bool TryParse(string fileContent, out ZaldeRiaVersion zaldeRiaVersion)
        {
            // A failed parse still hands back a non-null instance whose IsCorrect is false.
            zaldeRiaVersion = new ZaldeRiaVersion(null, null);
            if (string.IsNullOrWhiteSpace(fileContent))
            {
                return false;
            }

            // Splits on each newline character and drops empty entries, so with a CRLF newline
            // "1.2\r\nab\r\n" yields "1.2" and "ab", and blank lines don't count toward the two
            // parts.
            var split = fileContent.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (split.Length != 2)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(split[0]) || string.IsNullOrWhiteSpace(split[1]))
            {
                return false;
            }

            // True here does not promise IsCorrect, because a first line that Version.TryParse
            // rejects still gets through.
            zaldeRiaVersion = new ZaldeRiaVersion(split[0], split[1]);
            return true;
        }

        public override string ToString()
        {
            return $"{VersionString}{Environment.NewLine}{ImmutableSimplifiedBrokerNameHash}";
        }
    }
}
