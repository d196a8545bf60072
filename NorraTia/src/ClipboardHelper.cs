using System;
using System.Text;
using System.Windows;

namespace NorraTia
{
    public static class ClipboardHelper
    {
        /// <summary>
        /// The CF_HTML description block. Each offset is written as ten digits, so the header
        /// length does not depend on the values.
        /// </summary>
        const string HEADER =
            "Version:0.9\r\n" +
            "StartHTML:{0:D10}\r\n" +
            "EndHTML:{1:D10}\r\n" +
            "StartFragment:{2:D10}\r\n" +
            "EndFragment:{3:D10}\r\n";
        const string PREFIX = "<html><body>\r\n<!--StartFragment-->";
        const string SUFFIX = "<!--EndFragment-->\r\n</body></html>";

        /// <summary>
        /// html is an HTML fragment (the register table); spreadsheets paste it as cells. text is
        /// the plain version for everything else.
        /// </summary>
        public static void CopyToClipboard(string html, string text)
        {
            DataObject data = new DataObject();
            data.SetData(DataFormats.Html, BuildHtmlFormat(html));
            data.SetData(DataFormats.Text, text);
            data.SetData(DataFormats.UnicodeText, text);
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Offsets count UTF-8 bytes from the start of the header, which is how CF_HTML readers
        /// interpret them.
        /// </summary>
        private static string BuildHtmlFormat(string html)
        {
            Encoding utf8 = Encoding.UTF8;
            int headerLength = utf8.GetByteCount(String.Format(HEADER, 0, 0, 0, 0));
            int startHtml = headerLength;
            int startFragment = startHtml + utf8.GetByteCount(PREFIX);
            int endFragment = startFragment + utf8.GetByteCount(html);
            int endHtml = endFragment + utf8.GetByteCount(SUFFIX);
            return String.Format(HEADER, startHtml, endHtml, startFragment, endFragment) + PREFIX + html + SUFFIX;
        }
    }
}
