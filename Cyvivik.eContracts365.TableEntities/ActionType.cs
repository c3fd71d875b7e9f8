namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// The kinds of change a UserActivityEntity records in its ActionType text ("Create", "Update").
    /// </summary>
    public static class ActionType
    {
        public const string Create = "Create";
        public const string Update = "Update";
    }
}
