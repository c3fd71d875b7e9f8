namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Update types of a contract or request message (AddContractMessage, AddRequestMessage) and the
    /// ActionType of the activity written when a user's roles are replaced by another user's.
    /// eContractsOperationEnums.Updated.ToString() is "Updated".
    /// </summary>
    public enum eContractsOperationEnums
    {
        Updated,
        PermissionUpdated,
        Replace
    }
}
