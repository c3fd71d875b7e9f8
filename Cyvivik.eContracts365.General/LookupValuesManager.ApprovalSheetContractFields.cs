/*
 * Builds the list of contract fields that an account can place on an approval sheet.
 * GetContractFieldsforApprovalSheet reads the account's stored custom fields from the
 * ContractFields table. It adds each public property of ContractsEntity whose name is not already
 * stored, assigns field types from fixed name lists, drops excluded and counterparty-named fields,
 * then appends fixed Counterparty and Counterparty Type entries. SplitCamelCase turns reflected
 * property names into display names. The table storage handler and the error log are created
 * lazily and kept in the members objTableStorage and objErrorLog for later calls on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using System.Configuration;
using System.IO;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ContractManager;
using Microsoft.WindowsAzure;
using System.Web;
using Cyvivik.eContracts365.ErrorLogManager;
namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Selecting Fields for From Fields Tab Configure
        /// <summary>
        /// Returns the merged list sorted by display name, or an empty list when the account has no
        /// stored fields. After a logged exception it returns whatever allfields held at that
        /// point: null if the failure came before the stored fields were mapped, otherwise a partly
        /// built sequence.
        /// </summary>
        public IEnumerable<ApprovalSheetField> GetContractFieldsforApprovalSheet(string accountID)
        {
            IEnumerable<ContractFieldsEntity> contractFields = null;
            IEnumerable<ApprovalSheetField> allfields = null;
            try
            {
                #region Getting Account related Contract Fields
                // The handler is created only when missing, so later calls on this instance reuse
                // it.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                CloudStorageAccount storageAccount = objTableStorage.GetCloudStorageAccount();
                CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                CloudTable contractFieldsTable = tableClient.GetTableReference("ContractFields");
                // Makes sure the table exists before the query below runs against it.
                contractFieldsTable.CreateIfNotExists();
                // The account ID is the partition key, so only rows stored under this account are
                // read.
                TableQuery<ContractFieldsEntity> getContractFieldsQuery = new TableQuery<ContractFieldsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                contractFields = contractFieldsTable.ExecuteQuery(getContractFieldsQuery).OrderBy(a => a.FieldDisplayName);
               #endregion
               // With no custom fields for the account, the method returns an empty list, and it
               // adds neither the reflected properties nor the counterparty fields.
               if(contractFields.Count()>0)
                {

                #region Mapping the fields to approval sheet model
                // Stored fields keep their own type and choice values, while description, field
                // help and help text all reuse the internal field name.
                allfields = contractFields.Select(r => new ApprovalSheetField
                                    {
                                        FieldName = r.FieldName,
                                        FieldType = r.FieldType,
                                        FieldDisplayName = r.FieldDisplayName,
                                        FieldRelatedTo = "Contract",
                                        ChoiceValues = r.ChoiceValues,
                                        Description = r.FieldName,
                                        FieldGroup = "Contract Information",
                                        FieldHelp = r.FieldName,
                                        HelpText = r.FieldName
                                    }).ToList();



                #endregion
                #region Getting Form fields from Contract Entity


                // GetProperties returns the type's public properties, and each one is a candidate
                // field unless a stored field already has its name.
                Type type = typeof(ContractsEntity);
                PropertyInfo[] stringProperties = type.GetProperties();

                // These names are removed at the very end, whether the field came from storage or
                // from reflection. Matching is exact and case-sensitive.
                List<string> NotRequiredFields = new List<string>() {"RelationshipType",
                    "ContractTemplateName",
                    "AutoRenew",
                    "OriginatingPartyType",
                    "PaymentTypes",
                    "ContractTermChoices",
                    "NextTermEndDate",
                    "AutoContractRenewTermCount",
                    "ResendRequiresAuth",
                    "RenewalConfirmParticipantsXML",
                    "InitialTermEndDate",
                    "NextTermStartDate",
                    "BaseContractValueCurrency",
                    "RenewalConfirmOverall",
                    "ContractConfirmSendDateNextCC",
"CounterpartyNoticesRenewalDate",
"CounterpartyNoticesCancelDate",
"CounterpartyType",
"ID",
"Stage",
                    "Tags",
                    "RelatedContractID",
                    "NeedApprovalForRenewal",
                    "PreviousStatus",
                    "NeedApprovalForExtension",
"NeedApprovalForAmendment",
                    "InRecycleBin",
                    "DraftDocumentsUrl",      @"StatusChangedAlert",
                    "RenewalRemaining", @"CustomPermission",
     @"ReadOnlyPermissions",
     @"ReadWritePermissions",
     @"RelatedRequests",
     @"FullControlPermissions",
     @"IsPublic", @"RenewalNotes",
     @"RenewalChecklist",
     @"RenewalChecklistAmendments",
     @"ApprovalWorkflow",
     @"RenewWorkflow",
     @"BusinessAreaPath",
     @"ContractDocumentsUrl",
     @"AmendmentDocumentsUrl",
     @"ProjectTask",
     @"RelatedRequestID",
     @"AutoIncrmentNumber",
     @"LicenceType",
     @"LastActivityBy",
     @"LastActivity",
     @"StatusNew",
     @"StatusAwaitingApp",
     @"StatusApproved",
     @"StatusAwaitingReview",
     @"StatusReview",
     @"StatusInNegotiation",
     @"StatusNegotiationComp",
     @"StatusAwaitingSign", @"StatusSigned",
"Modified","ModifiedBy","StatusDateChangedOn","RowKey",
"Timestamp",
"PartitionKey",
"ETag",
"Tag","RelatedContract",
"SummeryBlobURL",
"CustomDateFields",
"CustomDateFieldsInByte","Permission","FinalizedDocumentsUrl",
                     "IsDraft",                    "ReviewWorkflow",
                    "SignatureWorkflow",
                    "IsStandard",                    "IsFinalized",
                    "CloseOut",                    "ShareWorkflow",
                    "IsActive","ContractRoleUsers","AutoLabels","AlertsEnabled"};


                // This and the four lists after it map names to a type: Custom Lookup here, then
                // Yes/No, User, Standard Lookup and Choice. They are used both to type reflected
                // properties and to retype stored fields.
                List<string> ChoicesPredefined = new List<string>() {"DocumentTypes "
, "UserRoleSetting"
, "TermCategories"
,"Counterparty"
, "ContractArea"
, "BusinessArea"
, "ContractType"
, "Status"
, "ContractCurrency"
, "TransactionType"
, "OriginatingParty"
, "CompanyProfile"
, "AutoLabels"
,  "Project"
, "Labels"
, "RelatedContracts"  };
                List<string> YesNoFields = new List<string>() { "IsAmended"
, "IsPublic"
, "InRecycleBin"
, "IsDraft"
, "IsStandard"
, "IsFinalized"
, "AlertsEnabled"
, "RequiresAuth"
, };
                List<string> UserFields = new List<string>() { "RenewedBy"
, "ReviewedBy"
, "ApprovedBy"
, "BusinessOwners"
, "ContractManagers"
, "Reviewers"
, "Approvers"
, "Signees"
, "SignedBy"
, "ExternalSignees"
, "ExternalSignedBy "
, "SharedWith"
, "BusinessUsers"
, "Created"
, "FinalizedBy"
, "CancelledBy"
, "ProjectManager"
, "ContractAreaAdministrators"
, "NeedApprovalForExtension"
,"ModifiedBy"
, "SendRenewReminderTo"
, "RenewalConfirmParticipants"
, "RenewalConfirmParticipantsCC"
, "LastActivityBy"
, "Requestor"
, "PrimaryAuthors"
, "PrimaryNegotiators"
, "SharedwithInternal"
, "RequestSubmittedby"
, "LegalNoticetoUser"


};
                List<string> StandardLookUp = new List<string>() { "UnitTypes"
, "SendNoticesfor"
, "RemediesorDamages"
,"ProcurementCategory"
, "PaymentType"
, "ObligationTypes"
, "MilestoneTypes"
, "LicenceTypes"
, "CounterpartyType"
, "CounterpartyTypes"
, "ContractPricingType"
, "BillingFrequency"
, "AreasofModification"
,  "AmendmentTypes"
, };
                List<string> ChoiceLookup = new List<string>() { "SignatureStatus"
,"TransactionType"
,"ContractClass"
,"ContractTermType"
,    };
                // File Upload fields are dropped before the name comparison below, so a property
                // that shares its name with a stored File Upload field comes back as a reflected
                // field.
                allfields = allfields.Where(r => r.FieldType.Trim() != "File Upload").ToList();

                var ContractFieldsTb = allfields.Select(x => x.FieldName).ToList().OrderBy(x => x);
                var fields = stringProperties.Select(x => x.Name).ToList().OrderBy(x => x);

                // A property is added only when no stored field has the same name, so a stored
                // definition takes precedence over the reflected one.
                List<string> req = fields.Where(x => !ContractFieldsTb.Contains(x)).ToList();
                var formfield = stringProperties.Where(x => req.Contains(x.Name));
                var ProperField = new List<ApprovalSheetField>();
                var Counterparty = new List<ApprovalSheetField>();
                foreach (PropertyInfo pi in formfield)
                {
                    ApprovalSheetField CField = new ApprovalSheetField();
                    CField.FieldName = pi.Name;
                    // Example: RelatedContractID becomes "Related Contract ID".
                    CField.FieldDisplayName = SplitCamelCase(CField.FieldName) ;
                    CField.FieldRelatedTo = "Contract";
                    CField.FieldGroup = "Contract Information";
                    // The checks run in order and the first match wins: the fixed names, then the
                    // property type's full name (System.DateTime contains Date, Nullable of Int32
                    // contains Int), then the name lists. A UserFields property whose type is a
                    // date or a number therefore gets Date or Number, not User. Anything unmatched
                    // is Single Line Text.
                    CField.FieldType = pi.Name == "BusinessArea" ? "Taxonomy" : (pi.Name == "TransactionType" || pi.Name == "ContractClass" || pi.Name=="ContractTermType") ? "Choice" : pi.PropertyType.ToString().Contains("Date") ? "Date" : pi.PropertyType.ToString().Contains("Int") ? "Number" : pi.PropertyType.ToString().Contains("Double") ? "Number" : UserFields.Contains(pi.Name) ? "User" : YesNoFields.Contains(pi.Name) ? "Yes/No" : ChoicesPredefined.Contains(pi.Name) ? "Custom Lookup" : StandardLookUp.Contains(pi.Name) ? "Standard Lookup" : "Single Line Text";
                    ProperField.Add(CField);
                }

                // These queries are deferred, so the FieldType change inside each Select happens
                // only when the ToList calls further down enumerate them. Their source is the list
                // built after the File Upload filter.
                var lookUp = allfields.Where(c => StandardLookUp.Contains(c.FieldName)).Select(c => { c.FieldType = "Standard Lookup"; return c; });
                var Yesno = allfields.Where(c => YesNoFields.Contains(c.FieldName)).Select(c => { c.FieldType = "Yes/No"; return c; });
                var Choices = allfields.Where(c => ChoicesPredefined.Contains(c.FieldName)).Select(c => { c.FieldType = "Custom Lookup"; return c; });
                var Users = allfields.Where(c => UserFields.Contains(c.FieldName)).Select(c => { c.FieldType = "User"; return c; });
                var Choice = allfields.Where(c => ChoiceLookup.Contains(c.FieldName)).Select(c => { c.FieldType = "Choice"; return c; });


                // Stored fields whose names are in any list are removed here and added back by the
                // Concat calls, now carrying their list's type.
                allfields = allfields.Where(c => !StandardLookUp.Contains(c.FieldName));
                allfields = allfields.Where(c => !ChoicesPredefined.Contains(c.FieldName));
                allfields = allfields.Where(c => !UserFields.Contains(c.FieldName));
                allfields = allfields.Where(c => !ChoiceLookup.Contains(c.FieldName));
                allfields = allfields.Where(c => !YesNoFields.Contains(c.FieldName));

                // A stored name that appears in two lists, such as TransactionType in the Custom
                // Lookup and Choice lists, gets concatenated twice. The GroupBy below keeps one of
                // those entries.
                allfields = allfields.Concat(lookUp);
                allfields = allfields.Concat(Yesno);
                allfields = allfields.Concat(Choices);
                allfields = allfields.Concat(Users);
                allfields = allfields.Concat(Choice);
                allfields = allfields.Concat(ProperField);

                // Exclusion runs after the merge, so it covers stored, retyped and reflected
                // fields alike. The case-insensitive filter then clears every name containing
                // counterparty before the two fixed entries are added.
                allfields = allfields.Where(e => !NotRequiredFields.Contains(e.FieldName));
                allfields = allfields.Where(e => !e.FieldName.ToLower().Contains("counterparty"));
                allfields = allfields.OrderBy(x => x.FieldDisplayName);
                // Each display name doubles as a field name once its spaces are removed.
                // Counterparty Type becomes CounterpartyType with type Standard Lookup, and
                // Counterparty becomes a Custom Lookup.
                var Counterparties = new List<string>() { "Counterparty", "Counterparty Type" };
                foreach (string CF in Counterparties)
                {
                    ApprovalSheetField CField = new ApprovalSheetField();
                    CField.FieldName = CF.Replace(" ", "");
                    CField.FieldDisplayName = CF;
                    CField.FieldRelatedTo = "Contract";
                    CField.FieldGroup = "Contract Information";
                    CField.FieldType = CField.FieldName == "Counterparty" ? "Custom Lookup" : "Standard Lookup";
                    Counterparty.Add(CField);

                }



                // This ToList is where the deferred type changes from the Select calls above
                // actually run.
                allfields = allfields.Concat(Counterparty).ToList();
                     // Keeps the first entry for each field name in concatenation order, dropping
                     // the duplicates that the overlapping lists produce.
                     allfields =allfields.GroupBy(x => x.FieldName).Select(g => g.First()).ToList();
                // Sorting again is needed because the counterparty entries were appended after the
                // earlier ordering.
                allfields = allfields.OrderBy(x => x.FieldDisplayName).ToList();

                #endregion
              }
               else
                    allfields = new List<ApprovalSheetField>();
            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown, so callers receive a null or partly built
                // result instead of an error.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsforApprovalSheet", accountID, LogPriority.High.ToString(),ModuleType.Configuration.ToString(), LogType.Error.ToString());
            }
            return allfields;

        }
        /// <summary>
        /// Inserts spaces at word boundaries in two passes. The first pass splits a non-lowercase
        /// character from a following capital-plus-lowercase pair, which separates an acronym from
        /// the next word. The second pass splits a lowercase letter from any non-lowercase
        /// character after it. Trace for ContractIDNumber: the first pass gives "ContractID Number"
        /// and the second gives "Contract ID Number". Digits count as non-lowercase, so Field1
        /// becomes "Field 1".
        /// </summary>
        public string SplitCamelCase(string str)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(
                    str,
                    @"(\P{Ll})(\P{Ll}\p{Ll})",
                    "$1 $2"
                ),
                @"(\p{Ll})(\P{Ll})",
                "$1 $2"
            );
        }

        #endregion

    }
}
