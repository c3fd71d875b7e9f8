using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.SPWeb.Services
{
    public class ListItemEvent : IRemoteEventService
    {
        /// <summary>
        /// Handles events that occur before an action occurs, such as when a user adds or deletes a list item.
        /// </summary>
        /// <param name="properties">Holds information about the remote event.</param>
        /// <returns>Holds information returned from the remote event.</returns>
        public SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties)
        {
            SPRemoteEventResult result = new SPRemoteEventResult();

            switch (properties.EventType)
            {
                case SPRemoteEventType.ItemAdding:
                    // Changes a property of the list item being added in the list.
                    result.ChangedItemProperties.Add("Title", ChangeTitle(properties.ItemEventProperties));
                    break;
                case SPRemoteEventType.ItemUpdating:
                    // Changes a property of the list item being updated in the list.
                    result.ChangedItemProperties.Add("Title", ChangeTitle(properties.ItemEventProperties));
                    break;
            }
            return result;
        }

        /// <summary>
        /// Handles events that occur after an action occurs, such as after a user adds an item to a list or deletes an item from a list.
        /// </summary>
        /// <param name="properties">Holds information about the remote event.</param>
        public void ProcessOneWayEvent(SPRemoteEventProperties properties)
        {            
            switch (properties.EventType)
            {
                case SPRemoteEventType.ItemAdded:
                    var requestProperties = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
                    var contextTokenString = requestProperties.Headers["X-SP-ContextToken"];
                    if (contextTokenString != null)
                    {

                        var SharePointContextToken = TokenHelper.ReadAndValidateContextToken(contextTokenString, requestProperties.Headers[HttpRequestHeader.Host]);
                        var webUri = new Uri(properties.ItemEventProperties.WebUrl);        
                        var accessToken = TokenHelper.GetAccessToken(SharePointContextToken, webUri.Authority).AccessToken;
                    }
                    break;
                case SPRemoteEventType.ItemUpdated:
                    break;
            }
        }

        private static string ChangeTitle(SPRemoteItemEventProperties properties)
        {
            return "Item: " + properties.ListItemId;
        }
    }
}
