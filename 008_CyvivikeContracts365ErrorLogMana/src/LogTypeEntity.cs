namespace Cyvivik.eContracts365.ErrorLogManager
{
    /// <summary>
    /// Values are stored as their numbers in ErrorCode, so changing a number breaks matching
    /// against older rows.
    /// </summary>
    public enum ModuleType
    {
        Contracts = 101,
        Documents = 102,
        CounterParty = 103,
        Requests = 104,
        Workflow = 105,
        RequestType = 106,
        ContractType = 107,
        CounterPartyType = 108,
        Storage = 109,
        Accounts = 110,
        Reports = 111,
        Activities = 112,
        Amendments = 113,
        Terms = 114,
        Metrics = 115,
        Milestones = 116,
        Obligations = 117,
        BusinessAreas = 118,
        Clause = 119,
        Correspondence = 120,
        Todos = 121,
        Notifications = 122,
        Notes = 123,
        Issues = 124,
        Project = 125,
        MailService = 126
    }


    /// <summary>
    /// Stored numerically in ErrorPriority and matched as text by GetFilterErrorLogs. The numbers
    /// are not in priority order.
    /// </summary>
    public enum LogPriority
    {
        Critical = 1001, //P1
        Error = 1002,     //P2
        Warnings = 1004, //P3
        Information = 1   //p4
    }

    /// <summary>
    /// Stored as the leading number of the LogType column.
    /// </summary>
    public enum LogType
    {
        Application = 201,
        UserAudit =202,
        System = 203,
        Account = 204
    }
}
