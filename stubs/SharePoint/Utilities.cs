// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): the one
// member of Microsoft.SharePoint.Client.Utilities that the code uses, the PrincipalType of users and groups.
namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
}
