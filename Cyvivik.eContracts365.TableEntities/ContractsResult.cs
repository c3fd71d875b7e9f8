/*
 * Represents the full contract record as a table row: identity, parties, classification, values
 * and currencies, key dates, people in each workflow role, permission lists, workflow names,
 * document locations and lifecycle flags. The storage client calls this parameterless constructor
 * when it builds query results. Each string it fills keeps "" and each double keeps 0 if a stored
 * row lacks that property. Dates are nullable and start null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
        public class ContractsResult : TableEntity
            {
           public ContractsResult()
                {
                ContractTitle = "";
                ContractNumber = "";
                Counterparty = "";
                ContractArea = "";
                BusinessArea = "";
                ContractType = "";
                Status = "";
                // ContractValue and BaseContractValue each have their own currency string, and
                // nothing here converts between the two amounts.
                ContractValue = 0d;
                ContractCurrency = "";
                ContractClass = "";
                CompanyProfile = "";
                OriginatingParty = "";
                Description ="";
               BaseContractValue = 0d;
                BaseContractValueCurrency = "";
                Renewable = "";
                RenewedBy = "";
                ReviewedBy = "";
                ApprovedBy = "";
                // Role lists such as ContractManagers, Reviewers, Approvers and Signees are single
                // strings, and this class does not split them into names.
                ContractManagers = "";
                Reviewers = "";
                Approvers = "";
                Signees = "";
                ExternalSignees = "";
                SignedBy = "";
                ExternalSignedBy = "";
                SharedWith= "";
                CreatedBy = "" ;
                ModifiedBy ="" ;
                Permission = "";
                // InRecycleBin, IsDraft, IsStandard and IsFinalized start as the text "No". A new
                // record therefore compares as not binned, not a draft, not standard and not
                // finalized.
                InRecycleBin = "No";
                ReadOnlyPermissions="";
                ReadWritePermissions="";
                FullControlPermissions="";
                BusinessAreaOwners="";
                ContractAreaAdministrators="";
                // ApprovalWorkflow, RenewWorkflow and ShareWorkflow are emptied here, but
                // ReviewWorkflow and SignatureWorkflow are not. Those two start null and stay null
                // after a read that lacks them.
                ApprovalWorkflow="";
                RenewWorkflow="";
                ShareWorkflow="";
                BusinessAreaPath = "";
                IsDraft = "No";
                IsStandard = "No";
                ContractDocumentsUrl = ""; 
                AmendmentDocumentsUrl="";
                IsFinalized = "No";
                FinalizedBy="";
                ContractTermType = "";  
                RelatedContracts = "";
                CloseOut = "";
        }

              public string ContractTitle { get; set; }
              public string ContractNumber { get; set; }
              public string Counterparty { get; set; }
              public string ContractArea { get; set; }
              public string BusinessArea { get; set; }
              public string ContractType { get; set; }
              public string Status { get; set; }
              public double ContractValue { get; set; }
              public string ContractCurrency { get; set; }
              public string ContractClass { get; set; }
              public string CompanyProfile { get; set; }
              public string OriginatingParty { get; set; }
              public string Description { get; set; }

              /// <summary>
              /// EffectiveDate and ExpiryDate are nullable, so an unknown date stays null instead
              /// of DateTime.MinValue.
              /// </summary>
              public DateTime? EffectiveDate { get; set; }
              public DateTime? ExpiryDate { get; set; }
              public double BaseContractValue { get; set; }
              public string BaseContractValueCurrency { get; set; }
              public string Renewable { get; set; }

              public DateTime? LastRenewedDate { get; set; }
              public string RenewedBy { get; set; }
              public string ReviewedBy { get; set; }
              public string ApprovedBy { get; set; }
              public string ContractManagers { get; set; }
              public string Reviewers { get; set; }
              public string Approvers { get; set; }
              public string Signees { get; set; }
              public string SignedBy { get; set; }
              public string ExternalSignees { get; set; }
              public string ExternalSignedBy { get; set; }
              public string SharedWith { get; set; }

              /// <summary>
              /// StartDate, EndDate and TermEndDate sit beside RenewalDate, and this class never
              /// derives one from another.
              /// </summary>
              public DateTime? RenewalDate { get; set; }
              public DateTime? StartDate { get; set; }
              public DateTime? EndDate { get; set; }
              public DateTime? Created { get; set; }
              public string CreatedBy { get; set; }
              public DateTime? Modified { get; set; }
              public string ModifiedBy { get; set; }
              public string Permission { get; set; }

              public DateTime? TermEndDate { get; set; }
              public string InRecycleBin { get; set; }
              /// <summary>
              /// The three permission lists and the owner and administrator lists are separate text
              /// fields from Permission, and this class does not combine them.
              /// </summary>
              public string ReadOnlyPermissions { get; set; }
              public string ReadWritePermissions { get; set; }
              public string FullControlPermissions { get; set; }
              public string BusinessAreaPath { get; set; }
              public string BusinessAreaOwners { get; set; }
              public string ContractAreaAdministrators { get; set; }
              public string ApprovalWorkflow { get; set; }
              public string ReviewWorkflow { get; set; }
              public string RenewWorkflow { get; set; }
              public string SignatureWorkflow { get; set; }
              public string IsDraft { get; set; }
              public string IsStandard { get; set; }
              public string ContractDocumentsUrl { get; set; }
              public string AmendmentDocumentsUrl { get; set; }

              public string IsFinalized { get; set; }
              /// <summary>
              /// FinalizedDate is separate from IsFinalized, and nothing here keeps the flag and
              /// the date in step.
              /// </summary>
              public DateTime? FinalizedDate { get; set; }
              public string FinalizedBy { get; set; }
              public string ContractTermType { get; set; }
              public string RelatedContracts { get; set; }
              public string ShareWorkflow { get; set; }
              public string CloseOut { get; set; }
    }
}
