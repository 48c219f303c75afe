/*
 * Holds the setup manifest, the XML document listing the product's identity, download locations,
 * sizes and the files to install. It converts this document to and from XML with one shared
 * serializer. The copy used at run time is read from an embedded resource in the executing
 * assembly, and Write produces the same shape on a stream the caller supplies. Element names and
 * Order values define the document layout.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace zaldeRia.Setup.Metadata
{
    [XmlRoot("Manifest")]
    public class Manifest
    {
        public const string FileName = "manifest.xml";

        [XmlElement("Version", Order = 0)] public string Version;
        [XmlElement("BaseUri", Order = 1)] public string BaseUri;
        [XmlElement("EntriesRelativeUri", Order = 2)] public string EntriesRelativeUri;
        [XmlElement("UrlPrefix", Order = 3)] public string UrlPrefix;
        [XmlElement("InstallerDownloadUrl", Order = 4)] public string InstallerDownloadUrl;
        [XmlElement("SourceX64", Order = 6)] public ManifestEntry SourceX64;
        [XmlElement("SourceX86", Order = 8)] public ManifestEntry SourceX86;
        [XmlElement("BrokerName", Order = 10)] public string BrokerName;
        [XmlElement("ImmutableSimplifiedBrokerName", Order = 11)] public string ImmutableSimplifiedBrokerName;
        /// <summary>
        /// The XML element is named ImmutableSimplifiedNameHash, unlike the field, so manifest
        /// files must use that element name.
        /// </summary>
        [XmlElement("ImmutableSimplifiedNameHash", Order = 12)] public string ImmutableSimplifiedBrokerNameHash;
        [XmlElement("ProductName", Order = 20)] public string ProductName;
        [XmlElement("ProductSimplifiedName", Order = 21)] public string ProductSimplifiedName;
        [XmlElement("ProductFolderName", Order = 22)] public string ProductFolderName;
        [XmlElement("TotalAppSize", Order = 30)] public int TotalAppSize;
        [XmlElement("TotalEntrySize", Order = 31)] public int TotalEntrySize;
        [XmlElement("ImmutableSimplifiedApplicationName", Order = 32)] public string ImmutableSimplifiedApplicationName;
        [XmlElement("ClickOnceAssemblyName", Order = 39)] public string ClickOnceAssemblyName;
        [XmlElement("WebView2Url", Order = 90)] public string WebView2Url;
        [XmlArray("Entries", Order = 100),
         XmlArrayItem("Entry")] public ManifestEntry[] Entries;

        /// <summary>
        /// Created once per type and reused, since constructing an XmlSerializer generates
        /// serialization code, which is costly.
        /// </summary>
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(Manifest));

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It sets every string to empty, both
        /// sizes to zero, both sources to blank entries and Entries to an empty array, so elements
        /// missing from a file keep these values instead of null.
        /// </summary>
        public Manifest()
            : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0, 0,
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                string.Empty, new ManifestEntry(), new ManifestEntry(), new ManifestEntry[0])
        {
        }

        /// <summary>
        /// Parameter order differs from field order: totalEntrySize precedes totalAppSize and
        /// sourceX86 precedes sourceX64, so positional callers must follow this list.
        /// </summary>
        public Manifest(
            string version,
            string baseUri,
            string productFolderName,
            string productName,
            string productSimplifiedName,
            string clickOnceAssemblyName,
            int totalEntrySize,
            int totalAppSize,
            string immutableSimplifiedBrokerName,
            string immutableSimplifiedBrokerNameHash,
            string webView2Url,
            string urlPrefix,
            string brokerName,
            string immutableSimplifiedApplicationName,
            string entriesRelativeUri,
            string installerDownloadUrl,
            ManifestEntry sourceX86,
            ManifestEntry sourceX64,
            ManifestEntry[] entries)
        {
            Version = version;
            BaseUri = baseUri;
            ProductFolderName = productFolderName;
            ProductName = productName;
            ProductSimplifiedName = productSimplifiedName;
            TotalEntrySize = totalEntrySize;
            TotalAppSize = totalAppSize;
            ClickOnceAssemblyName = clickOnceAssemblyName;
            Entries = entries;
            ImmutableSimplifiedBrokerName = immutableSimplifiedBrokerName;
            ImmutableSimplifiedBrokerNameHash = immutableSimplifiedBrokerNameHash;
            WebView2Url = webView2Url;
            UrlPrefix = urlPrefix;
            BrokerName = brokerName;
            ImmutableSimplifiedApplicationName = immutableSimplifiedApplicationName;
            EntriesRelativeUri = entriesRelativeUri;
            InstallerDownloadUrl = installerDownloadUrl;
            SourceX86 = sourceX86;
            SourceX64 = sourceX64;
        }

        /// <summary>
        /// Version.Parse throws when the string is empty or not a valid version, as it is after the
        /// parameterless constructor.
        /// </summary>
        public System.Version GetVersion() => System.Version.Parse(Version);

        /// <summary>
        /// CloseOutput is false so the caller's stream stays open after writing; disposing the
        /// writer flushes the UTF-8 output.
        /// </summary>
        public void Write(Stream stream)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true,
                CloseOutput = false
            }))
            {
                _serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// CloseInput is false so the stream stays with its owner, which disposes it in
        /// GetFromExecutingAssembly.
        /// </summary>
        static Manifest Read(Stream stream)
        {
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                CloseInput = false
            }))
            {
                return _serializer.Deserialize(reader) as Manifest;
            }
        }

        /// <summary>
        /// A missing embedded resource and a null deserialization result both end in
        /// InvalidOperationException, and the resource stream is disposed either way.
        /// </summary>
        public static Manifest GetFromExecutingAssembly()
        {
            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("zaldeRia.Setup.DynamicResources.manifest.xml"))
            {
                return stream == null 
                    ? throw new InvalidOperationException("Unable to read manifest data.") 
                    : Read(stream) ?? throw new InvalidOperationException();
            }
        }
    }
}
