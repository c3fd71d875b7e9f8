using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// Input restriction of the public API (used by ApplicationAuthenticationHandler): tells whether a request body or
    /// query value may be taken in. Plain input may carry no markup at all; a message (correspondence, amendments)
    /// may carry HTML, but nothing that runs script.
    /// </summary>
    public class eContractsHtmlSanitizer
    {
        private static readonly Regex MarkupTag = new Regex(@"<\s*[a-zA-Z!/?]", RegexOptions.Compiled);
        private static readonly Regex ScriptUrl = new Regex(@"(javascript|vbscript)\s*:|expression\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DangerousTag = new Regex(@"<\s*/?\s*(script|iframe|frame|frameset|object|embed|applet|form|meta|link|style|base)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex EventAttribute = new Regex(@"<[^>]*\s(on\w+)\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Plain input (a field value, a JSON body): valid when, decoded, it holds no markup tag and no script URL.
        /// </summary>
        public bool IsValidInput(string input)
        {
            if (string.IsNullOrEmpty(input))
                return true;
            string decoded = Decode(input);
            return !MarkupTag.IsMatch(decoded) && !ScriptUrl.IsMatch(decoded);
        }

        /// <summary>
        /// A message that may hold HTML: valid when, decoded, it holds no script-bearing tag, event attribute or script URL.
        /// </summary>
        public bool IsValidInputMsg(string input)
        {
            if (string.IsNullOrEmpty(input))
                return true;
            string decoded = Decode(input);
            return !DangerousTag.IsMatch(decoded) && !EventAttribute.IsMatch(decoded) && !ScriptUrl.IsMatch(decoded);
        }

        // Undoes the encodings that can hide markup: JSON's \u003c/\u003e escapes, URL and HTML entity encoding.
        private static string Decode(string input)
        {
            string decoded = Regex.Replace(input, @"\\u003c", "<", RegexOptions.IgnoreCase);
            decoded = Regex.Replace(decoded, @"\\u003e", ">", RegexOptions.IgnoreCase);
            try
            {
                decoded = HttpUtility.UrlDecode(decoded);
            }
            catch (Exception)
            {
            }
            return HttpUtility.HtmlDecode(decoded);
        }
    }
}
