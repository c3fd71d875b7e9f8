namespace Cyvivik.eContracts365.SPWeb.Utilities
{
    /// <summary>
    /// Holder of the web application's Azure AD (ADAL) helpers, brought in by SettingsController.MasterData.cs with
    /// "using static". That caller names none of its members, so it holds none.
    /// </summary>
    public static class ActiveDirectoryADAL
    {
    }
}
