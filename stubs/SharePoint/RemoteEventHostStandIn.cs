// Stand-in for SharePoint Online's side of remote events (the host program; an example, not part of CSOM): a user adds
// a file to a library, and SharePoint calls every remote event receiver that the add-in registered on the library for
// ItemAdded (EventReceiverDefinition.ReceiverUrl, e.g. the add-in's Services/LibraryEvent.svc) over HTTP, as a SOAP call
// of IRemoteEventService.ProcessOneWayEvent (one-way: the call returns when the message is taken, not when it is done).
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.SharePoint.Client.EventReceivers;

namespace Microsoft.SharePoint.Client
{
    public static class RemoteEventHostStandIn
    {
        /// <summary>
        /// Adds the file to the root of the site's library as the user, then sends ItemAdded to the library's ItemAdded
        /// receivers. Gives back the event's properties (the new item's id, its web-relative URL "Library/name").
        /// </summary>
        public static SPRemoteEventProperties AddFile(string siteUrl, string libraryTitle, string fileName, byte[] content, string userDisplayName)
        {
            SPRemoteEventProperties properties;
            List<string> receiverUrls;
            using (ClientContext context = new ClientContext(siteUrl))
            {
                List library = context.Web.Lists.GetByTitle(libraryTitle);
                File file = context.Web.GetFolderByServerRelativeUrl(libraryTitle).Files.Add(new FileCreationInformation { Url = fileName, Content = content, Overwrite = true });
                ListItem item = file.ListItemAllFields;
                EventReceiverDefinitionCollection receivers = library.EventReceivers;
                context.Load(item);
                context.Load(receivers);
                context.ExecuteQuery();
                receiverUrls = receivers.Where(r => r.EventType == EventReceiverType.ItemAdded).Select(r => r.ReceiverUrl).ToList();
                properties = new SPRemoteEventProperties
                {
                    EventType = SPRemoteEventType.ItemAdded,
                    ItemEventProperties = new SPRemoteItemEventProperties
                    {
                        WebUrl = siteUrl.TrimEnd('/'), ListTitle = libraryTitle, ListItemId = item.Id, UserDisplayName = userDisplayName,
                        BeforeUrl = string.Empty, AfterUrl = libraryTitle + "/" + fileName,
                        BeforeProperties = new Dictionary<string, object>(), AfterProperties = new Dictionary<string, object>()
                    }
                };
            }

            foreach (string receiverUrl in receiverUrls)
            {
                ChannelFactory<IRemoteEventService> factory = new ChannelFactory<IRemoteEventService>(new BasicHttpBinding(), receiverUrl);
                try
                {
                    IRemoteEventService service = factory.CreateChannel();
                    service.ProcessOneWayEvent(properties);
                    ((IClientChannel)service).Close();
                    factory.Close();
                }
                catch
                {
                    factory.Abort();
                    throw;
                }
            }
            return properties;
        }
    }
}
