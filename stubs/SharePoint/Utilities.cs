// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here):
// PrincipalType, and Utility.SendEmail, which here only records the mail (SharePointStandIn.SentMails): SharePoint's
// mail service is not here.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public class EmailProperties
    {
        public EmailProperties()
        {
            To = new List<string>();
            CC = new List<string>();
            BCC = new List<string>();
        }

        public string From { get; set; }
        public IEnumerable<string> To { get; set; }
        public IEnumerable<string> CC { get; set; }
        public IEnumerable<string> BCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public static class Utility
    {
        public static void SendEmail(ClientRuntimeContext context, EmailProperties properties)
        {
            SharePointStandIn.RecordMail(properties);
        }
    }
}
