namespace Cyvivik.eContracts365.SPWeb.Models
{
    /// <summary>
    /// The answer of the settings JSON actions: Response ("success", "Error" ...), the message, the data (ID)
    /// and a status text handed back to the page.
    /// </summary>
    public class SimpleJSONResponse
    {
        public string Response { get; set; }
        public string ErrorMessage { get; set; }
        public object ID { get; set; }
        public string StatusMessage { get; set; }
    }
}
