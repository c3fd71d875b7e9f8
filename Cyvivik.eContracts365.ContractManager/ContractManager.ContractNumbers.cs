/*
 * Builds a contract number for an account from its ContractNumberFormat template, for example
 * {Contract Type}-{Auto Increment Number~0001}-{Created Year}, and returns the number as ordered
 * pieces rather than one string. Both methods split the template on '}', choose one separator, and
 * walk the pieces in order, adding a separator entry when a piece does not start with '{' and then
 * an entry for each recognised token. Token values come from area, contract type and legal entity
 * lookups, from the account's existing contracts for the sequence number, and from the current UTC
 * date. The two methods differ only in the collection returned and the name logged on failure.
 */
namespace Cyvivik.eContracts365.ContractManager
{
    #region

    using System;
    using System.Collections.Specialized;

    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.General;
    using Cyvivik.eContracts365.TableEntities;
    using Cyvivik.eContracts365.UtilityManager;

    #endregion

	#region

	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

    #endregion

    public partial class ContractManager
    {
        /// <summary>
        ///     The function to generate contract number
        /// </summary>
        /// <param name="accountID">The account id.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="businessAreaAndContractArea">The business Area And Contract Area.</param>
        /// <param name="contractType">Type of the contract.</param>
        /// <returns></returns>
        public OrderedDictionary GenerateContractNumber(string accountID, string userName, string businessAreaAndContractArea, string contractType)
        {
            var contractNumber = string.Empty;
            var autoIncrmentNumber = string.Empty;
            
            // Expects the business area and the contract area joined by '~', so index 0 is the
            // business area and index 1 the contract area. This split runs before the try block,
            // so a null argument throws to the caller instead of being logged. A value without '~'
            // leaves only index 0, and any area or legal entity token then throws inside the try.
            string[] BSandCA = businessAreaAndContractArea.Split('~');
            BusinessAreasEntity businessArea = null;
            ContractTypesEntity contractTypeNameCode = null;
            string[] DSparater = null;
            string Sparater = null;          


            LookupValuesManager objLVM = new LookupValuesManager();

            // The utility manager is a field created on first use and reused by later calls on
            // this instance; every settings, area and legal entity lookup below goes through it.
            if (this.objUtilityManager == null)
            {
                this.objUtilityManager = new UtilityManager();
            }

            // Each key is the running count followed by a token name, such as 0Contract Type or
            // 1separetor1, and each value is the rendered text; joining the values in insertion
            // order gives the contract number. The count prefix keeps keys distinct, which matters
            // because OrderedDictionary.Add throws on a duplicate key, for example when a template
            // uses the same token twice.
            OrderedDictionary contractNumberDictonary = new OrderedDictionary();

            // Position counter shared by every branch below; each Add is followed by an increment,
            // so the next key gets the next index.
            int count = 0;
            try
            {
                if (string.IsNullOrEmpty(contractNumber))
                {
                    int idx = -1;

                    //Get contract format based on account ID
                    string contractNumbers = string.Empty;
                    // Reads the account's Settings entity; when none is found the whole block is
                    // skipped and an empty dictionary is returned.
                    var accSettings = this.objUtilityManager.GetSingleEntityByAccountID<SettingsEntity>(accountID, "Settings");
                    if (accSettings != null)
                    {

                        // The template is used as found; a null ContractNumberFormat makes the
                        // Split below throw, which the catch block logs before returning an empty
                        // result.
                        var ContractNumberFormat = accSettings.ContractNumberFormat;
                        contractNumbers = ContractNumberFormat;
                        // Splitting on '}' leaves each token with its opening brace and any text
                        // before it: {Contract Type}-{Created Year} becomes {Contract Type,
                        // -{Created Year and a trailing empty string.
                        string[] split = ContractNumberFormat.Split('}');
                        // Check "-"
                        if (ContractNumberFormat.IndexOf("}-") > -1)
                        {
                            // The separator is the character found right after a closing brace,
                            // tested in the order '-', ':', '|', with '/' as the fallback when
                            // none of those occurs, including templates with no separator at all.
                            // Only one separator is chosen, so in a template mixing '}-' and '}/',
                            // pieces led by '/' keep that character and match no token name below.
                            DSparater = ContractNumberFormat.Split('-');
                            Sparater = "-";

                        }
                            // Check ":"
                        else if (ContractNumberFormat.IndexOf("}:") > -1)
                        {
                            DSparater = ContractNumberFormat.Split(':');
                            Sparater = ":";
                        }
                            // Check "|"
                        else if (ContractNumberFormat.IndexOf("}|") > -1)
                        {
                            DSparater = ContractNumberFormat.Split('|');
                            Sparater = "|";
                        }
                            //Check "/"
                        else
                        {
                            DSparater = ContractNumberFormat.Split('/');
                            Sparater = "/";

                        }

                        //Default "/" Sparator Format 

                        if (split != null)
                        {
                            // Pieces are handled strictly in template order, which is what makes
                            // the count prefixes match positions in the final number.
                            foreach (string splitdata in split)
                            {
                                // Skips the empty string that Split leaves after the final '}' and
                                // any empty piece produced by adjacent closing braces.
                                if (splitdata != null && splitdata != "")
                                {
                                    // A '~' marks a token that carries a parameter after it: the
                                    // seed and width of the sequence number, or the literal text
                                    // of a user entry.
                                    if (splitdata.Contains("~"))
                                    {
                                        // A piece that does not begin with '{' is taken to begin
                                        // with the separator, so the chosen separator is recorded
                                        // as its own entry before the token. A template that
                                        // begins with '{' gets no separator entry for its first
                                        // piece.
                                        if (splitdata.Substring(0, 1) != "{")
                                        {
                                            contractNumberDictonary.Add(count.ToString() + "separetor" + count.ToString(), Sparater);
                                            count = count + 1;
                                        }

                                        // For -{Auto Increment Number~0001 this gives -{Auto
                                        // Increment Number and 0001.
                                        string[] Splits = splitdata.Split('~');
                                        // The parameter text doubles as the starting value and,
                                        // through its length, as the padded width: 0001 means a
                                        // seed of 1 and a width of 4.
                                        string length = Splits[1].Replace("}", "");
                                        int leng = length.Length;

                                        // Removing the separator leaves the token name with its
                                        // opening brace, which is why the case labels below start
                                        // with '{'.
                                        Splits[0] = Splits[0].Replace(Sparater, "");
                                        if (Splits[0] != null && Splits[0] != "")
                                        {
                                            switch (Splits[0])
                                            {
                                                // Produces the next sequence number for the account
                                                // from the values stored on its existing contracts.
                                                case "{Auto Increment Number":
                                                    idx = Array.IndexOf(split, splitdata);
                                                    if (idx > -1)
                                                    {
                                                        // Parses the seed; text that is not a whole number,
                                                        // or too large for a long, throws here and ends the
                                                        // build through the catch block, returning only the
                                                        // entries added so far.
                                                        long autoIncrementPart = Convert.ToInt64(length);

                                                        long autoIncrementPartFinal;

                                                        // Takes the contracts returned by GetContracts for
                                                        // the account and keeps those that already have both
                                                        // a contract number and a stored sequence value.
                                                        var contracts = System.Linq.Enumerable.Where(GetContracts(accountID), c => !string.IsNullOrEmpty(c.ContractNumber) && !string.IsNullOrEmpty(c.AutoIncrmentNumber));
                                                        // Keeps only stored sequence values that parse as a
                                                        // positive long and sorts by creation time, so the
                                                        // latest-created contract ends up last, whatever its
                                                        // number.
                                                        contracts = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(contracts, c => (long.TryParse(c.AutoIncrmentNumber, out autoIncrementPartFinal) ? autoIncrementPartFinal > 0 : false)), c => c.Created);

                                                        var lastContract = contracts.LastOrDefault();
                                                        // When a previous contract exists, its stored value
                                                        // replaces the seed as the base; the filter above
                                                        // guarantees that this parse succeeds. With no such
                                                        // contract the seed itself is the base.
                                                        if (lastContract != null)
                                                            long.TryParse(lastContract.AutoIncrmentNumber, out autoIncrementPart);

                                                        // The candidate is the base plus one: a last stored
                                                        // value of 41 gives 42, and with no earlier contract
                                                        // a seed of 0001 gives 2.
                                                        autoIncrementPart = autoIncrementPart + 1;


                                                        // Compares the candidate with the seed so the result
                                                        // is never below the configured start; when the
                                                        // candidate is not larger, the seed text itself is
                                                        // used.
                                                        if (autoIncrementPart > Convert.ToInt64(length))
                                                        {
                                                            // A number that already has more digits than the
                                                            // template width is used unpadded: with width 4, a
                                                            // last stored value of 9999 gives 10000.
                                                            if(autoIncrementPart.ToString().Length > leng)
                                                            {
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", autoIncrementPart.ToString());
                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                                contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", autoIncrementPart.ToString().Trim());
                                                                count = count + 1;

                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                            }
                                                            else
                                                            {
                                                                // Otherwise the number is left-padded with zeros to
                                                                // the width: 42 with width 4 becomes 0042.
                                                                string autonumbers = autoIncrementPart.ToString();
                                                                //Added the digits to left with 0 for Auto Increment Number 
                                                                if (autonumbers.Length != leng)
                                                                {
                                                                    do
                                                                    {
                                                                        autonumbers = "0" + autonumbers;
                                                                    } while (autonumbers.Length < leng);
                                                                }
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", autonumbers.Trim());
                                                                contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", autonumbers.Trim());
                                                                count = count + 1;
                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Reached when the last stored value plus one does
                                                            // not exceed the seed, for example a last value of 5
                                                            // with seed 0100: the entry is the seed text 0100
                                                            // exactly as written in the template.
                                                            if (length.Length == leng)
                                                            {
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", length.Trim());
                                                                contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", length.Trim());
                                                                count = count + 1;
                                                                autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                            }
                                                            else
                                                            {
                                                                string auto = length;
                                                                //Added the digits to left with 0 for Auto Increment Number 
                                                                do
                                                                {
                                                                    auto = "0" + auto;
                                                                } while (auto.Length < leng);
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", auto.Trim());
                                                                contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", auto.Trim());
                                                                count = count + 1;
                                                                autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (length.Length == leng)
                                                        {
                                                            contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", length.Trim());
                                                            contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", length.Trim());
                                                            count = count + 1;
                                                            autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                        }
                                                        else
                                                        {           
                                                            string auto = length;
                                                            //Added the digits to left with 0 for Auto Increment Number 
                                                            do
                                                            {
                                                                auto = "0" + auto;
                                                            } while (auto.Length < leng);
                                                            contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", auto.Trim());
                                                            contractNumberDictonary.Add(count.ToString() + "Auto Increment Number", auto.Trim());
                                                            count = count + 1;
                                                            autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                        }
                                                    }
                                                    break;
                                                // User Entry writes the text after '~' as it stands,
                                                // so {User Entry~ABC} contributes ABC; none of the
                                                // method's arguments is used for it.
                                                case "{User Entry":

                                                    contractNumbers = contractNumbers.Replace("{User Entry~" + length + "}", length);
                                                    contractNumberDictonary.Add(count.ToString() + "User Entry", length);
                                                    count = count + 1;
                                                    break;

                                            }
                                        }

                                    }
                                    else
                                    {

                                        // Same separator rule as for parameterised tokens: a piece
                                        // like -{Created Year first gets an entry holding the
                                        // chosen separator.
                                        if (splitdata.Substring(0, 1) != "{")
                                        {
                                            contractNumberDictonary.Add(count.ToString() + "separetor" + count.ToString() , Sparater);
                                            count = count + 1;
                                        }
                                        // Removing both braces and then the separator reduces
                                        // -{Created Year to Created Year, the form the case labels
                                        // expect.
                                        string Splits = splitdata.Replace("{", "");
                                        Splits = Splits.Replace("}", "");
                                        // Any other name, including one with extra literal text
                                        // before the brace, matches no case and adds nothing
                                        // beyond the separator entry already recorded.
                                        switch (Splits.Replace(Sparater, ""))
                                        {
                                            // Contract Type inserts the abbreviation of the
                                            // contract type named by the caller; if the type is
                                            // not found, no entry is added for it.
                                            case "Contract Type":
                                                contractTypeNameCode = null;
                                                // A null contractType throws here and is handled by
                                                // the catch block.
                                                contractTypeNameCode = this.GetContractTypeDetailsByTypeName(accountID, contractType.Trim());
                                                if (contractTypeNameCode != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Contract Type}", contractTypeNameCode.Abbreviation);
                                                    contractNumberDictonary.Add(count.ToString() + "Contract Type", contractTypeNameCode.Abbreviation);
                                                    count = count + 1;
                                                }
                                                break;
                                            // Contract Area looks up the area by the trimmed
                                            // second half of businessAreaAndContractArea and
                                            // inserts its abbreviation; a missing area adds no
                                            // entry.
                                            case "Contract Area":
                                                businessArea = null;
                                                businessArea = this.objUtilityManager.GetContractAreaDetailsByName(accountID, BSandCA[1].Trim());
                                                if (businessArea != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Contract Area}", businessArea.Abbreviation);
                                                    contractNumberDictonary.Add(count.ToString() + "Contract Area", businessArea.Abbreviation);
                                                    count = count + 1;
                                                }
                                                break;
                                            // Business Area passes both halves, so the business
                                            // area is found within its contract area; a missing
                                            // result adds no entry.
                                            case "Business Area":
                                                businessArea = null;
                                                businessArea = this.objUtilityManager.GetBusinessAreaDetailsByName(accountID, BSandCA[0].Trim(), BSandCA[1].Trim());
                                                if (businessArea != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Business Area}", businessArea.Abbreviation);
                                                    contractNumberDictonary.Add(count.ToString() + "Business Area", businessArea.Abbreviation);
                                                    count = count + 1;
                                                }
                                                break;
                                            // Transaction Type reads the contract type again and
                                            // turns its TransactionType into a short word.
                                            case "Transaction Type":

                                                contractTypeNameCode = null;
                                                contractTypeNameCode = this.GetContractTypeDetailsByTypeName(accountID, contractType.Trim());
                                                if (contractTypeNameCode != null)
                                                {
                                                    string transactionType = null;
                                                    // Buy-Side becomes Buy, Sell-Side becomes Sell and
                                                    // Legal/General Agreement becomes Legal; any other
                                                    // value leaves transactionType null, so no entry is
                                                    // added.
                                                    switch (contractTypeNameCode.TransactionType)
                                                    {
                                                        case "Buy-Side":
                                                            transactionType = "Buy";
                                                            break;
                                                        case "Sell-Side":
                                                            transactionType = "Sell";
                                                            break;
                                                        case "Legal/General Agreement":
                                                            transactionType = "Legal";
                                                            break;
                                                    }
                                                    if (transactionType != null)
                                                    {
                                                        contractNumbers = contractNumbers.Replace("{Transaction Type}", transactionType);
                                                        contractNumberDictonary.Add(count.ToString() + "Transaction Type", transactionType);
                                                        count = count + 1;
                                                    }
                                                }
                                                break;
                                            // Legal Entity Name inserts the abbreviations of the
                                            // legal entities assigned to the contract area.
                                            case "Legal Entity Name":

                                                businessArea = null;
                                                // This contract area lookup passes the second half
                                                // of businessAreaAndContractArea without trimming
                                                // it.
                                                businessArea = this.objUtilityManager.GetContractAreaDetailsByName(accountID, BSandCA[1]);
                                                string legalEntityName = "";
                                                if (businessArea != null)
                                                {
                                                    // LegalEntity is compared only with the empty
                                                    // string: an empty value gives an empty entry, while
                                                    // a null value throws at the Contains call and ends
                                                    // the build through the catch block.
                                                    if (businessArea.LegalEntity != "")
                                                    {
                                                        LegalEntity legalEntityNameCode = null;
                                                        // if multiple Legal is assigned
                                                        if (businessArea.LegalEntity.Contains(';'))
                                                        {
                                                            // Several names are stored as one ';'-separated
                                                            // string; turning '; ' into ';' before the split,
                                                            // and trimming each name, lets both 'A; B' and 'A;B'
                                                            // resolve.
                                                            var result = businessArea.LegalEntity.Replace("; ", ";");
                                                            var legalNames = result.Split(';');
                                                            foreach (var legalName in legalNames)
                                                            {
                                                                // Each name is looked up in the LegalEntities table
                                                                // by its LegalEntityName column; names with no match
                                                                // are skipped.
                                                                legalEntityNameCode = this.objUtilityManager.GetSingleEntity<LegalEntity>(accountID, "LegalEntities", "LegalEntityName", legalName.Trim());

                                                                if (legalEntityNameCode != null)
                                                                {
                                                                    // Abbreviations are joined with the template's
                                                                    // separator, so entities abbreviated AL and BI under
                                                                    // a '-' template give AL-BI as one entry.
                                                                    if (string.IsNullOrEmpty(legalEntityName))
                                                                        legalEntityName = legalEntityNameCode.Abbreviation;
                                                                    else
                                                                        legalEntityName = legalEntityName + Sparater + legalEntityNameCode.Abbreviation;
                                                                }
                                                            }
                                                        }
                                                        else // if single legal is assigned
                                                        {
                                                            // A single assigned name is trimmed and looked up;
                                                            // its abbreviation is used when found, otherwise the
                                                            // entry stays empty.
                                                            legalEntityNameCode = this.objUtilityManager.GetSingleEntity<LegalEntity>(accountID, "LegalEntities", "LegalEntityName", businessArea.LegalEntity.Trim());
                                                            if (legalEntityNameCode != null)
                                                                legalEntityName = legalEntityNameCode.Abbreviation;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        legalEntityName = "";
                                                    }
                                                    // The entry is added whenever the contract area
                                                    // exists, even if no legal entity resolved, so the
                                                    // number can hold an empty piece between two
                                                    // separators.
                                                    contractNumbers = contractNumbers.Replace("{Legal Entity Name}", legalEntityName);
                                                    contractNumberDictonary.Add(count.ToString() + "Legal Entity Name", legalEntityName);
                                                    count = count + 1;
                                                }
                                            
                                                break;

                                            case "Created Date":

                                                //Get Account Setting data based on accountid  
                                                var ASDetails = this.objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                                                // Created Date uses the account's AccountSetting
                                                // DateFormat, falling back to MMddyyyy when the
                                                // setting is missing or its format is null or empty.
                                                string DateFormat;
                                                if (ASDetails != null)
                                                {
                                                    // Both the null test and IsNullOrEmpty lead to the
                                                    // same default.
                                                    DateFormat = ((ASDetails.DateFormat == null || string.IsNullOrEmpty(ASDetails.DateFormat)) ? "MMddyyyy" : ASDetails.DateFormat);
                                                }
                                                else
                                                {
                                                    DateFormat = "MMddyyyy";
                                                }
                                                // Upper-case DD and YYYY become dd and yyyy because
                                                // they are not the day and year specifiers in .NET
                                                // custom format strings. The date is taken in UTC,
                                                // so near midnight it can differ from the server's
                                                // local date.
                                                string cm = DateTime.UtcNow.ToString(DateFormat.Replace("DD", "dd").Replace("YYYY", "yyyy"));
                                                // In a custom format '/' is replaced by the current
                                                // culture's date separator; only literal '/'
                                                // characters are removed here, so MM/dd/yyyy yields
                                                // eight digits under a culture that uses '/', while
                                                // separators such as '.' remain.
                                                cm = Regex.Replace(cm, "/", "");
                                                contractNumbers = contractNumbers.Replace("{Created Date}", cm);
                                                contractNumberDictonary.Add(count.ToString() + "Created Date", cm);
                                                count = count + 1;
                                                break;

                                            case "Created Year":
                                                // Created Year is the four-digit UTC year.
                                                string cy = DateTime.UtcNow.ToString("yyyy");
                                                contractNumbers = contractNumbers.Replace("{Created Year}", cy);
                                                contractNumberDictonary.Add(count.ToString() + "Created Year", cy);
                                                count = count + 1;
                                                break;

                                            case "Created Month Name":
                                                // Created Month Name is the abbreviated month name
                                                // in the current culture, upper-cased before use.
                                                string cmn = DateTime.UtcNow.ToString("MMM");
                                                contractNumbers = contractNumbers.Replace("{Created Month Name}", cmn.ToUpper());
                                                contractNumberDictonary.Add(count.ToString() + "Created Month Name", cmn.ToUpper());
                                                count = count + 1;
                                                break;

                                            case "Created Month":
                                                // Created Month is the two-digit UTC month, 01 to
                                                // 12.
                                                string cmm = DateTime.UtcNow.ToString("MM");
                                                contractNumbers = contractNumbers.Replace("{Created Month}", cmm);
                                                contractNumberDictonary.Add(count.ToString() + "Created Month", cmm);
                                                count = count + 1;
                                                break;

                                            case "Created Day":

                                                // Created Day is the two-digit UTC day of the month.
                                                string cdd = DateTime.UtcNow.ToString("dd");
                                                contractNumbers = contractNumbers.Replace("{Created Day}", cdd);
                                                contractNumberDictonary.Add(count.ToString() + "Created Day", cdd);
                                                count = count + 1;
                                                break;
                                        }
                                    }

                                }


                            }
                        }
                                
                    }

                    contractNumber = contractNumbers;
                }               

            }
            catch (Exception ex)
            {
                // The error log is created on the first failure and kept on the instance for later
                // calls.
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                // Logs under this method's name with high priority, the Mobile module type and the
                // caller's user name and inputs as context. The exception is not rethrown, so the
                // caller receives only the entries added before the failure.
                this.objErrorLog.LogError(
                    ex,
                    "ContractManager : GenerateContractNumber",
                    accountID,
                    LogPriority.High.ToString(),
                    ModuleType.Mobile.ToString(),
                    LogType.Error.ToString(),
                    new[] { userName, businessAreaAndContractArea, contractType });
            }

            // Empty when the account has no Settings entity; partial when a step failed and was
            // logged.
            return contractNumberDictonary;
        }

        /// <summary>
        /// Produces the same entries as GenerateContractNumber by the same steps, but returns them
        /// as a list of key-value pairs. A list keeps insertion order without requiring unique
        /// keys, though the count prefix still makes every key distinct. Failures are logged under
        /// the name GenerateContractNumber1, and the list returned holds whatever pieces were added
        /// before the failure.
        /// </summary>
        public List<KeyValuePair<string, string>> GenerateContractNumber1(string accountID, string userName, string businessAreaAndContractArea, string contractType)
        {
            var contractNumber = string.Empty;
            var autoIncrmentNumber = string.Empty;

            // Index 0 is read only by the Business Area token, and index 1 by the Business Area,
            // Contract Area and Legal Entity Name tokens, so a template without those tokens works
            // even when this argument has no '~'.
            string[] BSandCA = businessAreaAndContractArea.Split('~');
            BusinessAreasEntity businessArea = null;
            ContractTypesEntity contractTypeNameCode = null;
            string[] DSparater = null;
            string Sparater = null;


            LookupValuesManager objLVM = new LookupValuesManager();

            // Same field as GenerateContractNumber uses, so whichever method runs first creates
            // it.
            if (this.objUtilityManager == null)
            {
                this.objUtilityManager = new UtilityManager();
            }

            // Keys have the form index plus token name, such as 2Auto Increment Number; separator
            // keys also end in the index, such as 1separetor1.
            List<KeyValuePair<string, string>> contractNumberDictonary = new List<KeyValuePair<string, string>>();

            // Starts at zero on each call, so the first piece of every number has key prefix 0.
            int count = 0;
            try
            {
                if (string.IsNullOrEmpty(contractNumber))
                {
                    int idx = -1;

                    //Get contract format based on account ID
                    string contractNumbers = string.Empty;
                    // Same account Settings lookup; without a Settings entity this method returns
                    // an empty list.
                    var accSettings = this.objUtilityManager.GetSingleEntityByAccountID<SettingsEntity>(accountID, "Settings");
                    if (accSettings != null)
                    {

                        var ContractNumberFormat = accSettings.ContractNumberFormat;
                        contractNumbers = ContractNumberFormat;
                        // With the template {Contract Area}:{Auto Increment Number~100}, this
                        // split gives {Contract Area, :{Auto Increment Number~100 and an empty
                        // string.
                        string[] split = ContractNumberFormat.Split('}');
                        // Check "-"
                        if (ContractNumberFormat.IndexOf("}-") > -1)
                        {
                            // For that template '}-' is absent and '}:' is found, so ':' becomes
                            // the separator.
                            DSparater = ContractNumberFormat.Split('-');
                            Sparater = "-";

                        }
                        // Check ":"
                        else if (ContractNumberFormat.IndexOf("}:") > -1)
                        {
                            DSparater = ContractNumberFormat.Split(':');
                            Sparater = ":";
                        }
                        // Check "|"
                        else if (ContractNumberFormat.IndexOf("}|") > -1)
                        {
                            DSparater = ContractNumberFormat.Split('|');
                            Sparater = "|";
                        }
                        //Check "/"
                        else
                        {
                            DSparater = ContractNumberFormat.Split('/');
                            Sparater = "/";

                        }

                        //Default "/" Sparator Format 

                        if (split != null)
                        {
                            // Each non-empty piece yields at most two entries: an optional
                            // separator and the token value.
                            foreach (string splitdata in split)
                            {
                                if (splitdata != null && splitdata != "")
                                {
                                    if (splitdata.Contains("~"))
                                    {
                                        // :{Auto Increment Number~100 starts with ':', so a ':'
                                        // separator entry is added with key 1separetor1.
                                        if (splitdata.Substring(0, 1) != "{")
                                        {
                                            contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "separetor" + count.ToString(), Sparater));
                                            count = count + 1;
                                        }

                                        // Only the first '~' in a piece is used; any text after a
                                        // second '~' is not read.
                                        string[] Splits = splitdata.Split('~');
                                        // For ~100 the seed is 100 and the width 3.
                                        string length = Splits[1].Replace("}", "");
                                        int leng = length.Length;

                                        // Stripping ':' gives {Auto Increment Number, which
                                        // matches the case label.
                                        Splits[0] = Splits[0].Replace(Sparater, "");
                                        if (Splits[0] != null && Splits[0] != "")
                                        {
                                            switch (Splits[0])
                                            {
                                                case "{Auto Increment Number":
                                                    idx = Array.IndexOf(split, splitdata);
                                                    if (idx > -1)
                                                    {
                                                        // Seed 100 parses to 100.
                                                        long autoIncrementPart = Convert.ToInt64(length);

                                                        long autoIncrementPartFinal;

                                                        // Same query as in GenerateContractNumber: the
                                                        // account's contracts that have both a number and a
                                                        // stored sequence value.
                                                        var contracts = System.Linq.Enumerable.Where(GetContracts(accountID), c => !string.IsNullOrEmpty(c.ContractNumber) && !string.IsNullOrEmpty(c.AutoIncrmentNumber));
                                                        contracts = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(contracts, c => (long.TryParse(c.AutoIncrmentNumber, out autoIncrementPartFinal) ? autoIncrementPartFinal > 0 : false)), c => c.Created);

                                                        // If the latest-created contract holds 250, the base
                                                        // becomes 250.
                                                        var lastContract = contracts.LastOrDefault();
                                                        if (lastContract != null)
                                                            long.TryParse(lastContract.AutoIncrmentNumber, out autoIncrementPart);

                                                        // 250 + 1 = 251.
                                                        autoIncrementPart = autoIncrementPart + 1;


                                                        // 251 is greater than the seed 100, so one of the
                                                        // two branches below applies.
                                                        if (autoIncrementPart > Convert.ToInt64(length))
                                                        {
                                                            // 251 has three digits, equal to the width 3, so
                                                            // this unpadded branch is skipped.
                                                            if (autoIncrementPart.ToString().Length > leng)
                                                            {
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", autoIncrementPart.ToString());
                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", autoIncrementPart.ToString().Trim()));
                                                                count = count + 1;

                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                            }
                                                            else
                                                            {
                                                                // 251 already fills the width of 3, so no zeros are
                                                                // added and the entry is 251.
                                                                string autonumbers = autoIncrementPart.ToString();
                                                                //Added the digits to left with 0 for Auto Increment Number 
                                                                if (autonumbers.Length != leng)
                                                                {
                                                                    do
                                                                    {
                                                                        autonumbers = "0" + autonumbers;
                                                                    } while (autonumbers.Length < leng);
                                                                }
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", autonumbers.Trim());
                                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", autonumbers.Trim()));
                                                                count = count + 1;
                                                                autoIncrmentNumber = autoIncrementPart.ToString();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // If the latest contract held 50 instead, 51 is not
                                                            // above 100 and the entry is the seed text 100.
                                                            if (length.Length == leng)
                                                            {
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", length.Trim());
                                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", length.Trim()));
                                                                count = count + 1;
                                                                autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                            }
                                                            else
                                                            {
                                                                string auto = length;
                                                                //Added the digits to left with 0 for Auto Increment Number 
                                                                do
                                                                {
                                                                    auto = "0" + auto;
                                                                } while (auto.Length < leng);
                                                                contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", auto.Trim());
                                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", auto.Trim()));
                                                                count = count + 1;
                                                                autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (length.Length == leng)
                                                        {
                                                            contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", length.Trim());
                                                            contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", length.Trim()));
                                                            count = count + 1;
                                                            autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                        }
                                                        else
                                                        {
                                                            string auto = length;
                                                            //Added the digits to left with 0 for Auto Increment Number 
                                                            do
                                                            {
                                                                auto = "0" + auto;
                                                            } while (auto.Length < leng);
                                                            contractNumbers = contractNumbers.Replace("{Auto Increment Number~" + length + "}", auto.Trim());
                                                            contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Auto Increment Number", auto.Trim()));
                                                            count = count + 1;
                                                            autoIncrmentNumber = Convert.ToInt64(length).ToString();
                                                        }
                                                    }
                                                    break;
                                                // User Entry pieces contribute their template text,
                                                // as in GenerateContractNumber.
                                                case "{User Entry":

                                                    contractNumbers = contractNumbers.Replace("{User Entry~" + length + "}", length);
                                                    contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "User Entry", length));
                                                    count = count + 1;
                                                    break;

                                            }
                                        }

                                    }
                                    else
                                    {

                                        // A piece such as :{Created Day gets a ':' separator entry
                                        // before its value.
                                        if (splitdata.Substring(0, 1) != "{")
                                        {
                                            contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "separetor" + count.ToString(), Sparater));
                                            count = count + 1;
                                        }
                                        string Splits = splitdata.Replace("{", "");
                                        Splits = Splits.Replace("}", "");
                                        // With braces and ':' removed, :{Created Day becomes
                                        // Created Day.
                                        switch (Splits.Replace(Sparater, ""))
                                        {
                                            case "Contract Type":
                                                contractTypeNameCode = null;
                                                // The contract type is fetched separately by the
                                                // Contract Type and Transaction Type cases, so a
                                                // template holding both tokens looks it up twice.
                                                contractTypeNameCode = this.GetContractTypeDetailsByTypeName(accountID, contractType.Trim());
                                                if (contractTypeNameCode != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Contract Type}", contractTypeNameCode.Abbreviation);
                                                    contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Contract Type", contractTypeNameCode.Abbreviation));
                                                    count = count + 1;
                                                }
                                                break;
                                            case "Contract Area":
                                                businessArea = null;
                                                // Only the Abbreviation of the returned area is
                                                // used.
                                                businessArea = this.objUtilityManager.GetContractAreaDetailsByName(accountID, BSandCA[1].Trim());
                                                if (businessArea != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Contract Area}", businessArea.Abbreviation);
                                                    contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Contract Area", businessArea.Abbreviation));
                                                    count = count + 1;
                                                }
                                                break;
                                            case "Business Area":
                                                businessArea = null;
                                                // Both halves are trimmed before this lookup.
                                                businessArea = this.objUtilityManager.GetBusinessAreaDetailsByName(accountID, BSandCA[0].Trim(), BSandCA[1].Trim());
                                                if (businessArea != null)
                                                {
                                                    contractNumbers = contractNumbers.Replace("{Business Area}", businessArea.Abbreviation);
                                                    contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Business Area", businessArea.Abbreviation));
                                                    count = count + 1;
                                                }
                                                break;
                                            case "Transaction Type":

                                                contractTypeNameCode = null;
                                                contractTypeNameCode = this.GetContractTypeDetailsByTypeName(accountID, contractType.Trim());
                                                if (contractTypeNameCode != null)
                                                {
                                                    string transactionType = null;
                                                    // Only these three exact TransactionType strings are
                                                    // mapped, and the string switch compares
                                                    // case-sensitively.
                                                    switch (contractTypeNameCode.TransactionType)
                                                    {
                                                        case "Buy-Side":
                                                            transactionType = "Buy";
                                                            break;
                                                        case "Sell-Side":
                                                            transactionType = "Sell";
                                                            break;
                                                        case "Legal/General Agreement":
                                                            transactionType = "Legal";
                                                            break;
                                                    }
                                                    if (transactionType != null)
                                                    {
                                                        contractNumbers = contractNumbers.Replace("{Transaction Type}", transactionType);
                                                        contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Transaction Type", transactionType));
                                                        count = count + 1;
                                                    }
                                                }
                                                break;
                                            case "Legal Entity Name":

                                                businessArea = null;
                                                // The legal entity names come from the contract
                                                // area, not from the business area.
                                                businessArea = this.objUtilityManager.GetContractAreaDetailsByName(accountID, BSandCA[1]);
                                                string legalEntityName = "";
                                                if (businessArea != null)
                                                {
                                                    if (businessArea.LegalEntity != "")
                                                    {
                                                        LegalEntity legalEntityNameCode = null;
                                                        // if multiple Legal is assigned
                                                        if (businessArea.LegalEntity.Contains(';'))
                                                        {
                                                            var result = businessArea.LegalEntity.Replace("; ", ";");
                                                            var legalNames = result.Split(';');
                                                            foreach (var legalName in legalNames)
                                                            {
                                                                legalEntityNameCode = this.objUtilityManager.GetSingleEntity<LegalEntity>(accountID, "LegalEntities", "LegalEntityName", legalName.Trim());

                                                                if (legalEntityNameCode != null)
                                                                {
                                                                    // Under a ':' template, entities abbreviated AL and
                                                                    // BI give AL:BI.
                                                                    if (string.IsNullOrEmpty(legalEntityName))
                                                                        legalEntityName = legalEntityNameCode.Abbreviation;
                                                                    else
                                                                        legalEntityName = legalEntityName + Sparater + legalEntityNameCode.Abbreviation;
                                                                }
                                                            }
                                                        }
                                                        else // if single legal is assigned
                                                        {
                                                            // One name without ';' is trimmed and looked up
                                                            // directly.
                                                            legalEntityNameCode = this.objUtilityManager.GetSingleEntity<LegalEntity>(accountID, "LegalEntities", "LegalEntityName", businessArea.LegalEntity.Trim());
                                                            if (legalEntityNameCode != null)
                                                                legalEntityName = legalEntityNameCode.Abbreviation;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        legalEntityName = "";
                                                    }
                                                    // The legal entity entry is added even when empty,
                                                    // as long as the contract area was found.
                                                    contractNumbers = contractNumbers.Replace("{Legal Entity Name}", legalEntityName);
                                                    contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Legal Entity Name", legalEntityName));
                                                    count = count + 1;
                                                }

                                                break;

                                            case "Created Date":

                                                //Get Account Setting data based on accountid  
                                                var ASDetails = this.objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                                                string DateFormat;
                                                if (ASDetails != null)
                                                {
                                                    // The account setting's DateFormat is used when
                                                    // present; a null or empty value falls back to
                                                    // MMddyyyy.
                                                    DateFormat = ((ASDetails.DateFormat == null || string.IsNullOrEmpty(ASDetails.DateFormat)) ? "MMddyyyy" : ASDetails.DateFormat);
                                                }
                                                else
                                                {
                                                    DateFormat = "MMddyyyy";
                                                }
                                                // With the default MMddyyyy no '/' is produced, so
                                                // the removal that follows changes nothing.
                                                string cm = DateTime.UtcNow.ToString(DateFormat.Replace("DD", "dd").Replace("YYYY", "yyyy"));
                                                cm = Regex.Replace(cm, "/", "");
                                                contractNumbers = contractNumbers.Replace("{Created Date}", cm);
                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Created Date", cm));
                                                count = count + 1;
                                                break;

                                            case "Created Year":
                                                // Four-digit UTC year.
                                                string cy = DateTime.UtcNow.ToString("yyyy");
                                                contractNumbers = contractNumbers.Replace("{Created Year}", cy);
                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Created Year", cy));
                                                count = count + 1;
                                                break;

                                            case "Created Month Name":
                                                // Abbreviated month name for the current culture,
                                                // upper-cased.
                                                string cmn = DateTime.UtcNow.ToString("MMM");
                                                contractNumbers = contractNumbers.Replace("{Created Month Name}", cmn.ToUpper());
                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Created Month Name", cmn.ToUpper()));
                                                count = count + 1;
                                                break;

                                            case "Created Month":
                                                string cmm = DateTime.UtcNow.ToString("MM");
                                                contractNumbers = contractNumbers.Replace("{Created Month}", cmm);
                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Created Month", cmm));
                                                count = count + 1;
                                                break;

                                            case "Created Day":

                                                // Two-digit UTC day of the month.
                                                string cdd = DateTime.UtcNow.ToString("dd");
                                                contractNumbers = contractNumbers.Replace("{Created Day}", cdd);
                                                contractNumberDictonary.Add(new KeyValuePair<string, string>(count.ToString() + "Created Day", cdd));
                                                count = count + 1;
                                                break;
                                        }
                                    }

                                }


                            }
                        }

                    }

                    contractNumber = contractNumbers;
                }

            }
            catch (Exception ex)
            {
                // As in GenerateContractNumber, the error log field is created on first use and
                // then kept.
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                // Logged with the same priority, module type and context as
                // GenerateContractNumber, under the name GenerateContractNumber1.
                this.objErrorLog.LogError(
                    ex,
                    "ContractManager : GenerateContractNumber1",
                    accountID,
                    LogPriority.High.ToString(),
                    ModuleType.Mobile.ToString(),
                    LogType.Error.ToString(),
                    new[] { userName, businessAreaAndContractArea, contractType });
            }

            // Empty when settings are missing; partial after a logged failure.
            return contractNumberDictonary;
        }
    }
}
