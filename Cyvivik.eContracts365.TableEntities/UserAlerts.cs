namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Plain record, not a table row: one user who receives an alert for a contract or request
    /// event, and whether it goes as an app notification, an e-mail, or both.
    /// </summary>
    public class UserAlerts
    {
        public UserAlerts()
        {
            UserID = "";
            UserName = "";
            EmailID = "";
            SendAsNotification = false;
            SendAsEmail = false;
        }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string EmailID { get; set; }
        public bool SendAsNotification { get; set; }
        public bool SendAsEmail { get; set; }
    }
}
