/*
 * Describes one downloadable file in the manifest: its relative URI, hash, size and platform as
 * XML attributes and elements, plus the list of paths it is installed to.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace zaldeRia.Setup.Metadata
{
   public class ManifestEntry
    {
        [XmlAttribute("Hash")] public string Hash;
        [XmlAttribute("Platform")] public ManifestEntryPlatform Platform;
        [XmlElement("Uri", Order = 0)] public string RelativeUri;
        [XmlAttribute("Size")] public int Size;
        [XmlArray("Targets", Order = 1),
         XmlArrayItem("Path")] public List<string> Targets;

        public ManifestEntry() : this(string.Empty, string.Empty, 0, ManifestEntryPlatform.Any)
        {
        }

        public ManifestEntry(string relativeUri, string hash, int size, ManifestEntryPlatform platform)
        {
            RelativeUri = relativeUri;
            Hash = hash;
            Size = size;
            Platform = platform;
            Targets = new List<string>();
        }

        /// <summary>
        /// Indexes the first target, so it throws ArgumentOutOfRangeException when Targets is
        /// empty, as it is for newly constructed entries.
        /// </summary>
        public string DefaultTarget => Targets[0];
    }
}
