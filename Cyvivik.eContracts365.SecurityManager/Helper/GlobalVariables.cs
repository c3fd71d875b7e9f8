namespace Cyvivik.eContracts365.SecurityManager.Helper
{
    /// <summary>
    /// Holder of the security manager's shared values, brought in by the web application with
    /// "using static". Its one caller (SettingsController.TemplatesAndDocumentTypes.cs) names none of its members, so it
    /// holds none.
    /// </summary>
    public static class GlobalVariables
    {
    }
}
