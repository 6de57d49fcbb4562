using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Welridex
{
    /// <summary>
    /// Logging through System.Diagnostics.Trace, so that the calling program sees every step by
    /// adding a trace listener, and the signer's name from a certificate subject.
    /// </summary>
    static class Utils
    {
        public static void logDebug(string message)
        {
            Trace.WriteLine(message, "DEBUG");
        }

        public static void logWarn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void logError(string message)
        {
            Trace.TraceError(message);
        }

        // значение атрибута CN из строки субъекта сертификата, пустая строка если его нет
        public static string extractCN(string subject)
        {
            X500DistinguishedName name = new X500DistinguishedName(subject);

            foreach (X500RelativeDistinguishedName rdn in name.EnumerateRelativeDistinguishedNames())
            {
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
                {
                    return rdn.GetSingleElementValue() ?? string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
