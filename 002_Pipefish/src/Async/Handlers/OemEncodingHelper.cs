using System;
using System.Globalization;
using System.Text;

namespace Pipefish.Async.Handlers
{
    /// <summary>
    /// Gives the encoding that console programs on this system write.
    /// </summary>
    public static class OemEncodingHelper
    {
        private static readonly Lazy<Encoding> oem = new Lazy<Encoding>(CreateOem);

        /// <summary>
        /// Gets the OEM code page where the system has one, else UTF-8.
        /// </summary>
        public static Encoding Oem
        {
            get { return oem.Value; }
        }

        private static Encoding CreateOem()
        {
            if (!OperatingSystem.IsWindows())
                return new UTF8Encoding(false);

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
    }
}
