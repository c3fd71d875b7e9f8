/*
 * Holds contract settings as one table row: number and title formats, currency display, alert
 * sender and signature, and many lookup lists such as milestone, obligation, document and
 * counterparty types. The lists and the Yes/No switches are all strings. AlertSend and
 * ScheduleAlertSend are nullable times, but Created and Modified are plain DateTime values that
 * stay DateTime.MinValue until set.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class SettingsEntity : TableEntity
    {
        /// <summary>
        /// DefaultAmendment and DisplayMissingInformation start as "No". EnableMilestonesPipeline,
        /// EnableObligationsPipeline, RestrictHighSecurityTagging and AuthSignatoryRestriction
        /// start as "Yes", and AuthorizedSignatory starts as "By Legal Entity". All other strings
        /// start empty.
        /// </summary>
        public SettingsEntity()
        {
            ContractNumberAssignment = "";
            ContractNumberFormat = "";
            ContractTitleFormat = "";
            IsContractValueInBaseCurrency = "";
            CurrencyDisplayStyle = "";
            AlertFrom = "";
            AlertEmailSignature = "";
            MilestoneTypes = "";
            ObligationTypes = "";
            UnitTypes = "";
            AmendmentTypes = "";
            TermCategories = "";
            DocumentTypes = "";
            CounterpartyTypes = "";
            ContractPricingType = "";
            BillingFrequency = "";
            PaymentTypes = "";
            AreasofModification = "";
            ProcurementCategory = "";
            RemediesorDamages = "";
            SendNoticesfor = "";
            LicenceTypes = "";
            CreatedBy = "";
            ModifiedBy = "";
            UserRoleSetting = "";
            DefaultAmendment = "No";
            ClauseCategory = "";
            ContractRelationshipScope = "";
            CounterpartyRelationshipScope = "";
            EnableMilestonesPipeline = "Yes";
            EnableObligationsPipeline = "Yes";
            RestrictHighSecurityTagging = "Yes";
            DisplayMissingInformation = "No";
            AuthorizedSignatory = "By Legal Entity";
            AuthSignatoryRestriction = "Yes";
        }
        public string ContractNumberAssignment { get; set; }
        public string ContractNumberFormat { get; set; }
        public string ContractTitleFormat { get; set; }
        public string IsContractValueInBaseCurrency { get; set; }
        public string CurrencyDisplayStyle { get; set; }
        public string AlertFrom { get; set; }
        public string AlertEmailSignature { get; set; }
        /// <summary>
        /// Each list, such as MilestoneTypes, is a single string column, so splitting it into items
        /// happens wherever it is read.
        /// </summary>
        public string MilestoneTypes { get; set; }
        public string ObligationTypes { get; set; }
        public string UnitTypes { get; set; }
        public string AmendmentTypes { get; set; }
        public string TermCategories { get; set; }
        public string DocumentTypes { get; set; }
        public string CounterpartyTypes { get; set; }
        public string ContractPricingType { get; set; }
        public string BillingFrequency { get; set; }
        public string PaymentTypes { get; set; }
        public string LicenceTypes { get; set; }
        public string AreasofModification { get; set; }
        public string SendNoticesfor { get; set; }
        public string ProcurementCategory { get; set; }
        public string RemediesorDamages { get; set; }
        public System.DateTime? AlertSend { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }

        public string UserRoleSetting { get; set; }

        public string DefaultAmendment { get; set; }

        public string DisplayMissingInformation { get; set; }

        /// <summary>
        /// This column belongs to this row and is separate from the same-named setting in
        /// GlobalSettingsEntity, so each keeps its own value.
        /// </summary>
        public string RestrictHighSecurityTagging { get; set; }

        public string ClauseCategory { get; set; }

        public string ContractRelationshipScope { get; set; }
        public string CounterpartyRelationshipScope { get; set; }

        public string EnableMilestonesPipeline { get; set; }
        public string EnableObligationsPipeline { get; set; }

        public System.DateTime? ScheduleAlertSend { get; set; }

        /// <summary>
        /// AuthorizedSignatory is a text choice rather than a Yes/No switch.
        /// </summary>
        public string AuthorizedSignatory { get; set; }
        public string AuthSignatoryRestriction { get; set; }
    }

 
}
