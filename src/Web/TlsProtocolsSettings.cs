namespace zaldeRia.Setup.Web
{
    using zaldeRia.Setup.Diagnostic;
    using System;
    using System.Net;

    /// <summary>Sets the security protocol(s) used by <see cref="ServicePointManager"/>. This is a workaround for the issue with TLS 1.1 and 1.2 negotiation:
    /// Setup utility in .NET Framework 4.x on Windows 7 does not use more secure TLS 1.1 and 1.2 protocols even though they are supported by Windows.</summary>
    /// <seealso href="https://docs.microsoft.com/en-us/dotnet/framework/network-programming/tls">Transport Layer Security (TLS) best practices with the .NET Framework</seealso>
    public class TlsProtocolsSettings
    {
        #region Constants

        private const int SecurityProtocolTls10 = 192;
        private const int SecurityProtocolTls11 = 768; // This is a hardcoded equivalent of SecurityProtocolType.Tls11 (not supported by .NET Framework 4.0).
        private const int SecurityProtocolTls12 = 3072; // This is a hardcoded equivalent of SecurityProtocolType.Tls12 (not supported by .NET Framework 4.0).
        #endregion
        #region Private

        static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(TlsProtocolsSettings));

        private static bool TrySetSecurityProtocol(int securityProtocol)
        {
            try
            {
                _logger.Info(string.Format("Try set SecurityProtocol: {0}", securityProtocol));

                ServicePointManager.SecurityProtocol = (SecurityProtocolType)securityProtocol;

                _logger.Info(string.Format("SecurityProtocol is set: {0}", securityProtocol));

                return true;
            }
            catch (Exception ex)
            {
                _logger.Info(string.Format("Cannot set SecurityProtocol: {0}", securityProtocol));
                _logger.Info(ex);
            }

            return false;
        }
        #endregion
        #region Public

        public static void SetSupportedTlsProtocols()
        {
            // Try to set TLS 1.2, 1.1 and 1.0 combined first.
            // If these protocols are disabled in Windows settings or are not supported by Windows at all,
            // TLS 1.0 - the default .NET Framework option - still should be available.
            if (!TrySetSecurityProtocol(SecurityProtocolTls12 | SecurityProtocolTls11 | SecurityProtocolTls10))
            {
                TrySetSecurityProtocol(SecurityProtocolTls10);
            }
        }
        #endregion
    }
}
