// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): a list's
// remote event receiver registrations (kept; RemoteEventHostStandIn, an example, calls the ItemAdded ones) and the WCF contract and
// data types of Microsoft.SharePoint.Client.EventReceivers that a remote event receiver service implements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Microsoft.SharePoint.Client
{
    public enum EventReceiverType
    {
        InvalidReceiver = -1, ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5,
        ItemUncheckingOut = 6, ItemAttachmentAdding = 7, ItemAttachmentDeleting = 8, ItemFileMoving = 9, ItemVersionDeleting = 11,
        ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005,
        ItemUncheckedOut = 10006, ItemAttachmentAdded = 10007, ItemAttachmentDeleted = 10008, ItemFileMoved = 10009,
        ItemFileConverted = 10010, ItemVersionDeleted = 10011
    }

    public enum EventReceiverSynchronization { DefaultSynchronization = 0, Synchronous = 1, Asynchronous = 2 }

    public class EventReceiverDefinitionCreationInformation
    {
        public EventReceiverType EventType { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverUrl { get; set; }
        public int SequenceNumber { get; set; }
        public EventReceiverSynchronization Synchronization { get; set; }
    }

    public class EventReceiverDefinition : ClientObject
    {
        private readonly List owner;

        internal EventReceiverDefinition(List owner, EventReceiverDefinitionCreationInformation info)
        {
            this.owner = owner;
            EventType = info.EventType;
            ReceiverName = info.ReceiverName;
            ReceiverUrl = info.ReceiverUrl;
            SequenceNumber = info.SequenceNumber;
            Synchronization = info.Synchronization;
        }

        public EventReceiverType EventType { get; private set; }
        public string ReceiverName { get; private set; }
        public string ReceiverUrl { get; private set; }
        public int SequenceNumber { get; private set; }
        public EventReceiverSynchronization Synchronization { get; private set; }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            // The registration leaves the list's store at once, whereas CSOM's DeleteObject only
            // queues the deletion until the next ExecuteQuery.
            lock (SharePointStandIn.Sync) { owner.EventReceiverStore.Remove(this); }
            RemoveFromParentCollection();
        }
    }

    public class EventReceiverDefinitionCollection : ClientObjectCollection<EventReceiverDefinition>
    {
        private readonly List owner;

        internal EventReceiverDefinitionCollection(List owner) : base(() => owner.EventReceiverStore.ToList()) { this.owner = owner; }

        public EventReceiverDefinition Add(EventReceiverDefinitionCreationInformation eventReceiverCreationInformation)
        {
            EventReceiverDefinition definition = new EventReceiverDefinition(owner, eventReceiverCreationInformation);
            if (FailIfMissing()) return With(definition);
            // The registration is stored at once, whereas CSOM sends it to the server only at the
            // next ExecuteQuery.
            lock (SharePointStandIn.Sync) { owner.EventReceiverStore.Add(definition); }
            Refresh();
            return With(definition);
        }
    }
}

namespace Microsoft.SharePoint.Client.EventReceivers
{
    public enum SPRemoteEventType
    {
        None = 0, ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5, ItemUncheckingOut = 6,
        ItemAttachmentAdding = 7, ItemAttachmentDeleting = 8, ItemFileMoving = 9, ItemVersionDeleting = 11,
        ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005,
        ItemUncheckedOut = 10006, ItemAttachmentAdded = 10007, ItemAttachmentDeleted = 10008, ItemFileMoved = 10009,
        ItemFileConverted = 10010, ItemVersionDeleted = 10011, AppInstalled = 10601, AppUpgraded = 10602, AppUninstalling = 10603
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/remoteapp/")]
    public class SPRemoteItemEventProperties
    {
        [DataMember] public string WebUrl { get; set; }
        [DataMember] public string ListTitle { get; set; }
        [DataMember] public int ListItemId { get; set; }
        [DataMember] public string UserDisplayName { get; set; }
        [DataMember] public string BeforeUrl { get; set; }
        [DataMember] public string AfterUrl { get; set; }
        [DataMember] public Dictionary<string, object> BeforeProperties { get; set; }
        [DataMember] public Dictionary<string, object> AfterProperties { get; set; }
    }

    /// <summary>
    /// This stub carries only the event type and the item properties; the SDK's class has more
    /// members, such as the context token.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/remoteapp/")]
    public class SPRemoteEventProperties
    {
        [DataMember] public SPRemoteEventType EventType { get; set; }
        [DataMember] public SPRemoteItemEventProperties ItemEventProperties { get; set; }
    }

    /// <summary>
    /// This stub carries only ChangedItemProperties; the SDK's result also has a status and an
    /// error message.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/remoteapp/")]
    public class SPRemoteEventResult
    {
        public SPRemoteEventResult()
        {
            ChangedItemProperties = new Dictionary<string, object>();
        }

        [DataMember] public Dictionary<string, object> ChangedItemProperties { get; set; }
    }

    [ServiceContract(Namespace = "http://schemas.microsoft.com/sharepoint/remoteapp/")]
    public interface IRemoteEventService
    {
        [OperationContract]
        SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties);

        [OperationContract(IsOneWay = true)]
        void ProcessOneWayEvent(SPRemoteEventProperties properties);
    }
}
