/*
 * Answers SharePoint remote events without acting on them: synchronous events get a default result
 * and one-way events do nothing. A per-instance flag is switched off and on by the two toggle
 * methods.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;

namespace Cyvivik.eContracts365.oAuthManager
{
    public class EventFiring : Microsoft.SharePoint.Client.EventReceivers.IRemoteEventService
    {
        /// <summary>
        /// Starts true, so a new instance counts as enabled until DisableHandleEventFiring is
        /// called.
        /// </summary>
        private bool eventFiringEnabled = true;

        public SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties)
        {
            SPRemoteEventResult remoteResult = new SPRemoteEventResult();
            return remoteResult;
        }

        public void ProcessOneWayEvent(SPRemoteEventProperties properties)
        {
            
        }

        public void DisableHandleEventFiring()
        {
            this.eventFiringEnabled = false;
        }

        public void EnableHandleEventFiring()
        {
            this.eventFiringEnabled = true;
        }
    }  
}
