/*
 * Builds contract data for one account from Azure table and queue storage through instance fields
 * of the ContractManager partial class: objUtilityManager for entity lookups, objTableStorage and
 * objQueueStorage for raw storage access, and objErrorLog for logging. GenerateContractTitle turns
 * the account's title format into ordered title parts, reading settings, contract types, areas,
 * legal entities and earlier contract numbers along the way. GetInactiveContractNumberEntities
 * finds stale contract-number rows, AddContractMessage queues an XML message, and
 * GetUserFromGroupAndUser expands a recipient list of placeholders, roles and names into user
 * emails. Each method logs exceptions raised in its try block, creating objErrorLog when needed,
 * and returns what it had built.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Blob;
using LinqKit;


namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Returns the title parts in format order rather than one string. Each key is the running
        /// position followed by the part name (for example "0Contract Type", "1separetor1", "2Auto
        /// Increment Number"), so repeated parts stay distinct and OrderedDictionary.Add never
        /// meets a duplicate key. The value is the text for that part. A placeholder whose lookup
        /// finds nothing adds no entry and does not advance the counter, so key numbers stay
        /// consecutive. A failure inside the try leaves the dictionary as far as it got.
        /// </summary>
        public OrderedDictionary GenerateContractTitle(string accountID, string userName, string businessAreaAndContractArea, string contractType)
        {
            string strGeneratedTitle = string.Empty;
            // The combined argument carries the business area before '~' and the contract area
            // after it. This split runs before the try block, so a null argument throws to the
            // caller, while an argument without '~' only fails later, inside the try, when a part
            // needs index 1.
            string[] arrBusinessAreaAndContractArea = businessAreaAndContractArea.Split('~');
            BusinessAreasEntity objBusinessArea = null;
            ContractTypesEntity objContractType = null;
            string strSeparetorData = null;

            OrderedDictionary orderDictionary = new OrderedDictionary();
            // Counter used as the key prefix; it rises by one for each entry actually added.
            int iStartCollectionIndex = 0;
            try
            {
                if (string.IsNullOrEmpty(strGeneratedTitle))
                {
                    int iFound = -1;
                    string strFinalGeneratedTitle = string.Empty;
                    // The account's settings row holds the title format; with no row the method
                    // returns an empty dictionary.
                    SettingsEntity objSetting = objUtilityManager.GetSingleEntityByAccountID<SettingsEntity>(accountID, TableNames.Settings.ToString());
                    if (objSetting != null)
                    {
                       // Example format used in the notes below: "{Contract Type}-{Auto Increment
                       // Number~0001}-{Created Year}". A null format makes the Split below throw,
                       // which is logged and returns an empty dictionary.
                       string strFormatTitle = objSetting.ContractTitleFormat;
                        
                        strFinalGeneratedTitle = strFormatTitle;

                        // Splitting on '}' leaves each placeholder without its closing brace and
                        // with any text before it still attached: the example gives "{Contract
                        // Type", "-{Auto Increment Number~0001", "-{Created Year" and a trailing
                        // empty string.
                        string[] arrFormatTitle = strFormatTitle.Split('}');
                        // One separator is chosen for the whole title by the first match in the
                        // order '-', ':', '|', falling back to '/'. Only a separator written
                        // directly after a closing brace counts, and the chosen character is used
                        // for every separator entry even if the format mixes several.
                        if (strFormatTitle.IndexOf("}-") > -1)
                        {
                            strSeparetorData = "-";
                        }
                        else if (strFormatTitle.IndexOf("}:") > -1)
                        {
                            strSeparetorData = ":";
                        }
                        else if (strFormatTitle.IndexOf("}|") > -1)
                        {
                            strSeparetorData = "|";
                        }
                        else
                        {
                            strSeparetorData = "/";
                        }


                        if (arrFormatTitle != null)
                        {
                            foreach (string strText in arrFormatTitle)
                            {
                                // Empty pieces, such as the one after the final '}', are skipped,
                                // which also keeps Substring(0, 1) below from running on an empty
                                // string.
                                if (strText != null && strText != "")
                                {
                                    // Parts containing '~' carry a parameter after it: the width
                                    // and seed for Auto Increment Number, or the literal text for
                                    // User Entry.
                                    if (strText.Contains('~'))
                                    {
                                        // A part not starting with '{' had text before its
                                        // placeholder, taken to be a separator; an entry holding
                                        // the chosen separator is recorded ahead of the
                                        // placeholder's own entry, whatever the actual text was.
                                        if (strText.Substring(0, 1) != "{")
                                        {
                                            orderDictionary.Add(iStartCollectionIndex.ToString() + "separetor" + iStartCollectionIndex.ToString(), strSeparetorData);
                                            iStartCollectionIndex += 1;
                                        }
                                        // For "-{Auto Increment Number~0001" this gives the name
                                        // "-{Auto Increment Number" and strLength "0001", so
                                        // iLength is 4, the digit width. Removing the separator
                                        // from the name leaves "{Auto Increment Number" to compare
                                        // against.
                                        string[] strPartDocumentTitle = strText.Split('~');
                                        string strLength = strPartDocumentTitle[1].Replace("}", "");
                                        int iLength = strLength.Length;
                                        strPartDocumentTitle[0] = strPartDocumentTitle[0].Replace(strSeparetorData, "");

                                        if (strPartDocumentTitle[0] != null && strPartDocumentTitle[0] != "")
                                        {

                                            if (strPartDocumentTitle[0] == "{Auto Increment Number")
                                            {
                                                iFound = Array.IndexOf(arrFormatTitle, strText);
                                                if (iFound > -1)
                                                {
                                                    // The seed digits become the starting number, so
                                                    // "0001" gives 1. A non-numeric seed throws a
                                                    // FormatException here, which is logged and ends the
                                                    // method with the entries added so far.
                                                    long autoIncrementNumber = Convert.ToInt64(strLength);

                                                    // Only contracts that have a contract number take
                                                    // part, ordered oldest to newest by Created, so the
                                                    // walk below starts from the newest.
                                                    IEnumerable<ContractsEntity> objContracts = GetContracts(accountID).Where(c => !string.IsNullOrEmpty(c.ContractNumber)).OrderBy(c => c.Created);
                                                    int n = objContracts.Count() - 1;
                                                    // Walks back from the newest contract. Each
                                                    // non-empty AutoIncrmentNumber is parsed into
                                                    // autoIncrementNumber (TryParse writes 0 when it
                                                    // fails), and the walk stops at the first stored
                                                    // number whose successor no contract holds. Example:
                                                    // the newest stores 3 and the one before stores 4; 4
                                                    // is taken, so the walk goes on, 5 is free, so it
                                                    // stops holding 4. With no stored values the seed
                                                    // stays; if the walk never stops, the last value
                                                    // parsed remains.
                                                    while (n >= 0)
                                                    {
                                                        var objContract = objContracts.ElementAt(n);
                                                        string partAutoIncrement = objContract.AutoIncrmentNumber;

                                                        if (partAutoIncrement != "" && partAutoIncrement != null)
                                                        {
                                                            if (long.TryParse(partAutoIncrement, out autoIncrementNumber))
                                                            {
                                                                long autoIncrementPartFinal = 0;
                                                                long.TryParse(partAutoIncrement, out autoIncrementPartFinal);
                                                                autoIncrementPartFinal += Convert.ToInt64(1);

                                                                // Checks every counted contract for a numeric
                                                                // AutoIncrmentNumber equal to the candidate
                                                                // successor; comparing parsed values treats "0005"
                                                                // and "5" as the same number.
                                                                if (objContracts.Where(c => { long storedNumber; return long.TryParse(c.AutoIncrmentNumber, out storedNumber) && storedNumber == autoIncrementPartFinal; }).ToList().Count == 0)
                                                                {
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        n--;
                                                    }


                                                    // Continuing the example, 4 becomes 5, the number
                                                    // proposed for the new contract.
                                                    autoIncrementNumber += 1;

                                                    // Only a number above the seed is formatted here;
                                                    // otherwise the seed itself is used. With seed
                                                    // "0001" and next number 5, the value is zero-padded
                                                    // to the seed's width, giving "0005"; a number with
                                                    // more digits than the width, such as 10000 for
                                                    // width 4, is written in full.
                                                    if (autoIncrementNumber > Convert.ToInt64(strLength))
                                                    {
                                                        if (autoIncrementNumber.ToString().Length > iLength)
                                                        {
                                                            // Replaces the whole placeholder, braces and seed
                                                            // included, in the working title text.
                                                            strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", autoIncrementNumber.ToString());
                                                            orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", autoIncrementNumber.ToString().Trim());
                                                            iStartCollectionIndex += 1;
                                                        }
                                                        else
                                                        {
                                                            string strAutoIncrementNumber = autoIncrementNumber.ToString();
                                                            // Prefixes zeros until the text reaches the seed
                                                            // width: "5" becomes "0005".
                                                            if (strAutoIncrementNumber.Length != iLength)
                                                            {
                                                                do
                                                                {
                                                                    strAutoIncrementNumber = "0" + strAutoIncrementNumber;
                                                                } while (strAutoIncrementNumber.Length < iLength);
                                                            }
                                                            strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", strAutoIncrementNumber.Trim());
                                                            orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", strAutoIncrementNumber.Trim());
                                                            iStartCollectionIndex += 1;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The next number does not exceed the seed, e.g.
                                                        // seed "0100" after a stored 5 gives 6: the seed
                                                        // text "0100" is used as written, since iLength is
                                                        // its own length.
                                                        if (strLength.Length == iLength)
                                                        {
                                                            strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", strLength.Trim());
                                                            orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", strLength.Trim());
                                                            iStartCollectionIndex += 1;
                                                        }
                                                        else
                                                        {
                                                            string strAutoInc = strLength;

                                                            do
                                                            {
                                                                strAutoInc = "0" + strAutoInc;
                                                            } while (strAutoInc.Length < iLength);

                                                            strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", strAutoInc.Trim());
                                                            orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", strAutoInc.Trim());
                                                            iStartCollectionIndex += 1;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (strLength.Length == iLength)
                                                    {
                                                        strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", strLength.Trim());
                                                        orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", strLength.Trim());
                                                        iStartCollectionIndex += 1;
                                                    }
                                                    else
                                                    {
                                                        string strAutoInc = strLength;

                                                        do
                                                        {
                                                            strAutoInc = "0" + strAutoInc;
                                                        } while (strAutoInc.Length < iLength);

                                                        strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Auto Increment Number~" + strLength + "}", strAutoInc.Trim());
                                                        orderDictionary.Add(iStartCollectionIndex.ToString() + "Auto Increment Number", strAutoInc.Trim());
                                                        iStartCollectionIndex += 1;
                                                    }

                                                }

                                            }
                                            else if (strPartDocumentTitle[0] == "{User Entry")
                                            {
                                                // The text after '~' becomes the part's value
                                                // unchanged: "{User Entry~ABC}" gives "ABC".
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{User Entry~" + strLength + "}", strLength);
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "User Entry", strLength);
                                                iStartCollectionIndex += 1;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Parts without '~' are plain placeholders. The same
                                        // separator rule applies, then braces and the separator
                                        // are stripped so "-{Created Year" matches "Created Year".
                                        // A name with no case below adds nothing beyond the
                                        // separator entry already recorded.
                                        if (strText.Substring(0, 1) != "{")
                                        {
                                            orderDictionary.Add(iStartCollectionIndex.ToString()  + "separetor" + iStartCollectionIndex.ToString(), strSeparetorData);
                                            iStartCollectionIndex += 1;
                                        }
                                        string strPartDocumentTitle = strText.Replace("{", "");
                                        strPartDocumentTitle = strPartDocumentTitle.Replace("}", "");
                                        switch (strPartDocumentTitle.Replace(strSeparetorData, ""))
                                        {
                                            case "Contract Type":
                                                objContractType = null;

                                                // Looks up the contract type named by the
                                                // contractType argument and uses its Abbreviation;
                                                // an unknown type adds no entry, and a null
                                                // contractType throws on Trim and ends the method
                                                // through the catch.
                                                objContractType = GetContractTypeDetailsByTypeName(accountID, contractType.Trim());

                                                if (objContractType != null)
                                                {
                                                    strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Contract Type}", objContractType.Abbreviation);
                                                    orderDictionary.Add(iStartCollectionIndex.ToString() + "Contract Type", objContractType.Abbreviation);
                                                    iStartCollectionIndex += 1;
                                                }
                                                break;
                                            case "Contract Area":
                                                objBusinessArea = null;

                                                // The contract area name is the part after '~' in
                                                // businessAreaAndContractArea.
                                                objBusinessArea = objUtilityManager.GetContractAreaDetailsByName(accountID, arrBusinessAreaAndContractArea[1].Trim());

                                                if (objBusinessArea != null)
                                                {
                                                    strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Contract Area}", objBusinessArea.Abbreviation);
                                                    orderDictionary.Add(iStartCollectionIndex.ToString() + "Contract Area", objBusinessArea.Abbreviation);
                                                    iStartCollectionIndex += 1;
                                                }
                                                break;
                                            case "Business Area":
                                                objBusinessArea = null;

                                                // The business area lookup takes both names,
                                                // business area first and contract area second.
                                                objBusinessArea = objUtilityManager.GetBusinessAreaDetailsByName(accountID, arrBusinessAreaAndContractArea[0].Trim(), arrBusinessAreaAndContractArea[1].Trim());

                                                if (objBusinessArea != null)
                                                {
                                                    strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Business Area}", objBusinessArea.Abbreviation);
                                                    orderDictionary.Add(iStartCollectionIndex.ToString() + "Business Area", objBusinessArea.Abbreviation);
                                                    iStartCollectionIndex += 1;
                                                }
                                                break;
                                            case "Counterparty":
                                                // Counterparty always yields an empty value, yet it
                                                // still gets its own keyed entry and counter step.
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Counterparty}", "");
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Counterparty", "");
                                                iStartCollectionIndex += 1;
                                                break;
                                            case "Transaction Type":
                                                objContractType = null;
                                                objContractType = GetContractTypeDetailsByTypeName(accountID, contractType.Trim());
                                                if (objContractType != null)
                                                {
                                                    string strTransactionType = null;
                                                    // Maps the contract type's TransactionType to a
                                                    // short label; any value other than the three
                                                    // listed, or a type that was not found, adds no
                                                    // entry.
                                                    switch (objContractType.TransactionType)
                                                    {
                                                        case "Buy-Side":
                                                            strTransactionType = "Buy";
                                                            break;
                                                        case "Sell-Side":
                                                            strTransactionType = "Sell";
                                                            break;
                                                        case "Legal/General Agreement":
                                                            strTransactionType = "Legal";
                                                            break;
                                                    }
                                                    if (strTransactionType != null)
                                                    {
                                                        strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Transaction Type}", strTransactionType);
                                                        orderDictionary.Add(iStartCollectionIndex.ToString() + "Transaction Type", strTransactionType);
                                                        iStartCollectionIndex += 1;
                                                    }
                                                }
                                                break;
                                            case "Legal Entity Name":
                                                objBusinessArea = null;
                                                objBusinessArea = objUtilityManager.GetContractAreaDetailsByName(accountID, arrBusinessAreaAndContractArea[1]);

                                                string strLegalEntityName = "";

                                                // If the contract area is not found, no entry is
                                                // added; if it is found but has no legal entity, or
                                                // none of its names resolve, the entry holds an
                                                // empty string.
                                                if (objBusinessArea != null)
                                                {
                                                    // A null or empty LegalEntity takes the else branch.
                                                    if (!string.IsNullOrEmpty(objBusinessArea.LegalEntity))
                                                    {
                                                        LegalEntity objLegalEntityDetails = null;
                                                        // Several legal entities are stored as one
                                                        // ';'-separated string, with or without a space
                                                        // after each ';'. Each name is looked up in the
                                                        // LegalEntities table and the abbreviations of those
                                                        // found are joined with the title separator: "Alpha;
                                                        // Beta" with '-' gives "AL-BE" when their
                                                        // abbreviations are AL and BE. Unknown names are
                                                        // skipped.
                                                        if (objBusinessArea.LegalEntity.Contains(';'))
                                                        {
                                                            string strLegalEntities = objBusinessArea.LegalEntity.Replace("; ", ";");
                                                            string[] strLegalEntityNames = strLegalEntities.Split(';');
                                                            foreach (string strLegalEntity in strLegalEntityNames)
                                                            {
                                                                objLegalEntityDetails = objUtilityManager.GetSingleEntity<LegalEntity>(accountID, TableNames.LegalEntities.ToString(), TableEntityColumnNames.LegalEntityName.ToString(), strLegalEntity.Trim());

                                                                if (objLegalEntityDetails != null)
                                                                {
                                                                    if (string.IsNullOrEmpty(strLegalEntityName))
                                                                        strLegalEntityName = objLegalEntityDetails.Abbreviation;
                                                                    else
                                                                        strLegalEntityName = strLegalEntityName + strSeparetorData + objLegalEntityDetails.Abbreviation;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            objLegalEntityDetails = objUtilityManager.GetSingleEntity<LegalEntity>(accountID, TableNames.LegalEntities.ToString(), TableEntityColumnNames.LegalEntityName.ToString(), objBusinessArea.LegalEntity.Trim());
                                                            strLegalEntityName = objLegalEntityDetails != null ? objLegalEntityDetails.Abbreviation : "";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        strLegalEntityName = "";
                                                    }
                                                    strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Legal Entity Name}", strLegalEntityName);
                                                    orderDictionary.Add(iStartCollectionIndex.ToString() + "Legal Entity Name", strLegalEntityName);
                                                    iStartCollectionIndex += 1;
                                                }

                                                break;
                                            case "Created Date":


                                                // The date format comes from the account setting row
                                                // and falls back to "MMddyyyy" when the row or its
                                                // DateFormat is missing or empty.
                                                AccountSettingEntity objAccountEntity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, eConTableNames.AccountSetting.ToString());

                                                string strDateFormat = "";
                                                if (objAccountEntity != null)
                                                {

                                                    strDateFormat = (objAccountEntity.DateFormat != null && !string.IsNullOrEmpty(objAccountEntity.DateFormat)) ? objAccountEntity.DateFormat : "MMddyyyy";
                                                }
                                                else
                                                {
                                                    strDateFormat = "MMddyyyy";
                                                }

                                                // Every date part uses UtcNow, so near midnight it
                                                // can differ from the local calendar day.
                                                DateTime dt = DateTime.UtcNow;

                                                // Uppercase DD and YYYY are lowered so they act as
                                                // .NET day and year specifiers, while MM stays
                                                // month. Any '/' left in the formatted text is then
                                                // removed, so the date part carries no slash.
                                                string strCreatedDate = dt.ToString(strDateFormat.Replace("DD", "dd").Replace("YYYY", "yyyy")) ;
                                                strCreatedDate = System.Text.RegularExpressions.Regex.Replace(strCreatedDate, "/", "");
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Created Date}", strCreatedDate);
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Created Date", strCreatedDate);
                                                iStartCollectionIndex += 1;
                                                break;
                                            case "Created Year":
                                                DateTime dtYear = DateTime.UtcNow;
                                                string strCreatedYear = dtYear.ToString("yyyy");
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Created Year}", strCreatedYear);
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Created Year", strCreatedYear);
                                                iStartCollectionIndex += 1;
                                                break;
                                            case "Created Month Name":
                                                DateTime dtMonth = DateTime.UtcNow;
                                                // MMM gives the abbreviated month name of the
                                                // current culture, upper-cased before use.
                                                string strCreatedMonth = dtMonth.ToString("MMM");
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Created Month Name}", strCreatedMonth.ToUpper());
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Created Month Name", strCreatedMonth.ToUpper());
                                                iStartCollectionIndex += 1;
                                                break;
                                            case "Created Month":
                                                DateTime dtCreatedMonth = DateTime.UtcNow;
                                                string strCreatedMonthFinal = dtCreatedMonth.ToString("MM");
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Created Month}", strCreatedMonthFinal);
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Created Month", strCreatedMonthFinal);
                                                iStartCollectionIndex += 1;
                                                break;
                                            case "Created Day":
                                                DateTime dtDay = DateTime.UtcNow;
                                                string strCreatedDay = dtDay.ToString("dd");
                                                strFinalGeneratedTitle = strFinalGeneratedTitle.Replace("{Created Day}", strCreatedDay);
                                                orderDictionary.Add(iStartCollectionIndex.ToString() + "Created Day", strCreatedDay);
                                                iStartCollectionIndex += 1;
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    strGeneratedTitle = strFinalGeneratedTitle;
                }
            }
            catch (Exception ex)
            {
                // The error is logged at Critical priority with all inputs, and the entries added
                // before the failure are still returned.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GenerateContractTitle", accountID, LogPriority.Critical.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString(), userName, businessAreaAndContractArea, contractType);
            }

            return orderDictionary;
        }

        /// <summary>
        /// Returns the account's ContractNumbers rows whose Status is an empty string and whose
        /// Created time is more than five minutes before the call, in UTC. On a failure while
        /// setting up the query it logs and returns null. ExecuteQuery returns a lazily paged
        /// sequence, so storage errors met while the caller enumerates it are not caught here.
        /// </summary>
        public IEnumerable<ContractNumberEntity> GetInactiveContractNumberEntities(string accountId)
        {
            IEnumerable<ContractNumberEntity> objContractNumberEntities = null;

            try
            {
                // The table handler is created on first use and kept in the shared field for later
                // calls.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference(TableNames.ContractNumbers.ToString());
                // Creating the table when absent lets the query run even before any row was
                // written; it costs a storage request on each call.
                table.CreateIfNotExists();

                // Cutoff example: a call at 10:00 UTC matches rows created before 09:55 UTC.
                string filterCreated = TableQuery.GenerateFilterConditionForDate("Created", QueryComparisons.LessThan, DateTime.UtcNow.AddMinutes(-5));
                string filterStatusEmpty = TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "");
                string combineDataFilters = TableQuery.CombineFilters(filterCreated, TableOperators.And, filterStatusEmpty);

                // PartitionKey is the account id, so the three conditions combine into one query
                // limited to that account's partition.
                string filterAccountId = TableQuery.GenerateFilterCondition(TableEntityColumnNames.PartitionKey.ToString(), QueryComparisons.Equal, accountId);
                string combineAccountAndDataFilters = TableQuery.CombineFilters(filterAccountId, TableOperators.And, combineDataFilters);

                TableQuery<ContractNumberEntity> objQuery = new TableQuery<ContractNumberEntity>()
                  .Where(combineAccountAndDataFilters);
                objContractNumberEntities = table.ExecuteQuery(objQuery);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetInactiveContractNumberEntities", accountId, LogPriority.Critical.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString());
            }

            return objContractNumberEntities;
        }

        /// <summary>
        /// Sends the XML text as one queue message through the shared objQueueStorage field, which
        /// this method does not create. Failures are logged with an empty account id and the
        /// message text as detail, and the caller gets no signal that the message was not queued.
        /// </summary>
        public void AddContractMessage(string strMessageInXML)
        {
            try
            {
                objQueueStorage.InsertMessage(strMessageInXML);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : AddContractMessage", "", LogPriority.Critical.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString(), strMessageInXML);
            }
        }

        /// <summary>
        /// Expands a ';'-separated list into a Hashtable from user name to email address. Each
        /// entry is a braced placeholder resolved from the contract's fields, a bracketed role
        /// expanded with GetUsersByRole, or a plain user name. Only users found with IsEnabled
        /// other than "No" are added, and a name already present is not added again, so the first
        /// occurrence wins. An empty list gives an empty table; a failure returns what was
        /// collected so far.
        /// </summary>
        public Hashtable GetUserFromGroupAndUser(string accountID, string contractID, string groupAndUser)
        {
            Hashtable hTable = new Hashtable();
            IEnumerable<UsersEntity> objUsers = null;

            try
            {
                // All users of the account are loaded once, ordered by name, and searched in
                // memory below; only when this yields none does each lookup fall back to a
                // single-row table query.
                objUsers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, TableNames.Users.ToString()).OrderBy(a => a.UserName);
                if (!string.IsNullOrEmpty(groupAndUser))
                {
                    string[] strGroupsAndUsers = groupAndUser.Split(';');
                    List<string> lstPeoples = new List<string>();
                    if (strGroupsAndUsers.Length > 0)
                    {
                        lstPeoples.AddRange(strGroupsAndUsers.ToList());
                        // Empty entries from doubled or trailing ';' are dropped, so "a;;b;"
                        // leaves "a" and "b". Whitespace-only entries survive here but become
                        // empty after the Trim below and match no branch.
                        lstPeoples = lstPeoples.Where(x => !string.IsNullOrEmpty(x)).ToList();
                    }
                    ContractsEntity objContractDetails = null;

                    if (!string.IsNullOrEmpty(contractID))
                    {
                        // The contract is read only when contractID is given. Without it, braced
                        // placeholders fail the check below and, having no '[', are looked up as
                        // plain user names.
                        objContractDetails = GetContractDetails(accountID, "", contractID, "", "");
                    }

                    for (int iFound = 0; iFound < lstPeoples.Count(); iFound++)
                    {
                        string strGroup = lstPeoples[iFound].Trim();
                        string[] strPeoples = null;
                        // Placeholders map to contract fields holding ';'-separated user names.
                        // {Milestone Owner} and {Contract Owner} read ContractManagers, the same
                        // field as {Contract Managers}. An unrecognised placeholder or an empty
                        // field leaves strPeoples null, and nothing is added for that entry.
                        if (strGroup.StartsWith("{") && strGroup.EndsWith("}") && (objContractDetails != null))
                        {
                            if (strGroup == "{Contract Managers}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.ContractManagers)) strPeoples = objContractDetails.ContractManagers.Split(';');
                            }
                            else if (strGroup == "{Business Owners}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.BusinessOwners)) strPeoples = objContractDetails.BusinessOwners.Split(';');
                            }
                            else if (strGroup == "{Approvers}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.Approvers)) strPeoples = objContractDetails.Approvers.Split(';');
                            }
                            else if (strGroup == "{Signees}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.Signees)) strPeoples = objContractDetails.Signees.Split(';');
                            }
                            else if (strGroup == "{Business Users}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.BusinessUsers)) strPeoples = objContractDetails.BusinessUsers.Split(';');
                            }
                            else if (strGroup == "{Project Managers}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.ProjectManager)) strPeoples = objContractDetails.ProjectManager.Split(';');
                            }
                            else if (strGroup == "{Business Area Owner}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.BusinessAreaOwners)) strPeoples = objContractDetails.BusinessAreaOwners.Split(';');
                            }
                            else if (strGroup == "{Contract Area Admin}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.ContractAreaAdministrators)) strPeoples = objContractDetails.ContractAreaAdministrators.Split(';');
                            }
                            else if (strGroup == "{Requestor}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.Requestor)) strPeoples = objContractDetails.Requestor.Split(';');
                            }
                            else if (strGroup == "{Milestone Owner}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.ContractManagers)) strPeoples = objContractDetails.ContractManagers.Split(';');
                            }
                            else if (strGroup == "{Document Creator}")
                            {
                                // {Document Creator} collects CreatedBy from each document of the
                                // contract whose SendReminderTo text contains "{Document
                                // Creator}", appending to the array so several creators can be
                                // returned; repeats are dropped by the key check below.
                                Cyvivik.eContracts365.DocumentManager.DocumentManager objDocumentManager = new Cyvivik.eContracts365.DocumentManager.DocumentManager();
                                IEnumerable<DocumentEntity> objDocuments = objDocumentManager.GetContractDocuments(accountID, contractID);
                                foreach (var objDocument in objDocuments)
                                {
                                    if (!string.IsNullOrEmpty(objDocument.SendReminderTo))
                                    {
                                        string sendReminderTo = objDocument.SendReminderTo;
                                        if (sendReminderTo.Contains("{Document Creator}"))
                                        {
                                            if (strPeoples != null)
                                            { 
                                            strPeoples = strPeoples.Concat(new[] { objDocument.CreatedBy }).ToArray();
                                            }
                                            else
                                            {
                                                strPeoples = new[] { objDocument.CreatedBy };
                                            }
                                        }
                                    }
                                }
                            }
                            else if (strGroup == "{Contract Record Creator}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.CreatedBy)) strPeoples = objContractDetails.CreatedBy.Split(';');
                            }
                            else if (strGroup == "{Contract Owner}")
                            {
                                if (!string.IsNullOrEmpty(objContractDetails.ContractManagers)) strPeoples = objContractDetails.ContractManagers.Split(';');
                            }

                            // The null check sits in the loop condition so an unresolved
                            // placeholder skips the loop. Names are trimmed before the duplicate
                            // check and the lookup, and matching in the preloaded list is an
                            // exact, case-sensitive comparison.
                            for (int a = 0; strPeoples != null && a < strPeoples.Count(); a++)
                            {
                                if (!string.IsNullOrEmpty(strPeoples[a]))
                                {
                                    if (!hTable.ContainsKey(strPeoples[a].Trim()))
                                    {
                                        UsersEntity objUser = null;
                                        if (objUsers != null && objUsers.Count() != 0)
                                        {
                                            objUser = objUsers.FirstOrDefault(x => x.UserName == strPeoples[a].Trim());
                                            // Only the literal "No" disables a user; null or any
                                            // other IsEnabled value counts as enabled.
                                            if (objUser != null && objUser.IsEnabled != "No")
                                            {
                                                hTable.Add(strPeoples[a].Trim(), objUser.EmailID);
                                            }
                                        }
                                        else
                                        {
                                            objUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, TableNames.Users.ToString(), TableEntityColumnNames.UserName.ToString(), strPeoples[a].Trim());
                                            if (objUser != null && objUser.IsEnabled != "No")
                                            {
                                                hTable.Add(strPeoples[a].Trim(), objUser.EmailID);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(strGroup) && strGroup.IndexOf("[") != -1)
                        {
                            string role = strGroup.Replace("[", "");
                            role = role.Replace("]", "");
                            IEnumerable<UsersEntity> objUserRoles = objUtilityManager.GetUsersByRole(accountID, role);
                            foreach (var item in objUserRoles)
                            {
                                if (item != null && item.IsEnabled != "No")
                                {
                                    if (!hTable.ContainsKey(item.UserName))
                                    {
                                        hTable.Add(item.UserName, item.EmailID);
                                    }
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(strGroup))
                        {
                            if (!hTable.ContainsKey(strGroup))
                            {
                                UsersEntity objUser = null;
                                if (objUsers != null && objUsers.Count() != 0)
                                {
                                    objUser = objUsers.FirstOrDefault(x => x.UserName == strGroup);
                                    if (objUser != null && objUser.IsEnabled != "No")
                                    {
                                        hTable.Add(strGroup, objUser.EmailID);
                                    }
                                }
                                else
                                {
                                    objUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, TableNames.Users.ToString(), TableEntityColumnNames.UserName.ToString(), strGroup);
                                    if (objUser != null && objUser.IsEnabled != "No")
                                    {
                                        hTable.Add(strGroup, objUser.EmailID);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged failures return the users gathered before the error, so a partial table
                // is possible.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetUserFromGroupAndUser", accountID, LogPriority.Critical.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString(), contractID, groupAndUser);
            }

            return hTable;
        }
    }
}
