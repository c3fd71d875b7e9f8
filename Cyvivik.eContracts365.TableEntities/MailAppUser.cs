/*
 * Stores a mail app user's profile, API key, host URL, user type, OCR setting and date format as a
 * Table storage row. Every property is a string that starts empty, so a stored row missing a
 * column reads it back as "".
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Cyvivik – InViewDoc365 – MailApp User Entity
    /// Entity is used to store MailApp User details in table storage
    /// </summary>
    public class MailAppUser : TableEntity
    {
        public MailAppUser()
        {
            UserName = "";
            BusinessArea = "";
            Designation = "";
            O365EmailID = "";
            ApiKey = "";
            HostURL = "";
            UserType = "";
            OCRFeature = "";
            DateFormat = "";
        }
        public string UserName { get; set; }
        public string BusinessArea { get; set; }
        public string Designation { get; set; }
        public string O365EmailID { get; set; }
        public string ApiKey { get; set; }
        public string HostURL { get; set; }
        public string UserType { get; set; }
        public string OCRFeature { get; set; }
        public string DateFormat { get; set; }
    }

}
