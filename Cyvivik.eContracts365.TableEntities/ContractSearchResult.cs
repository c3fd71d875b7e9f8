/*
 * Carries the contract fields a search listing shows: title, number, status, flags, areas, value,
 * key dates and creator.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
        public class ContractSearchResult : TableEntity
            {
               public ContractSearchResult()
                {
                   ContractTitle = "";
                ContractNumber = "";
                Status = "";
                  // IsFinalized and InRecycleBin start as the text "No", while IsDraft starts
                  // empty. A check for "No" on IsDraft therefore fails for a fresh instance.
                  IsFinalized = "No";
                InRecycleBin = "No";
                ContractArea = "";
                BusinessArea = "";
                BusinessAreaPath = "";
                ContractType = "";
                Permission = "";
                IsDraft="";
                CreatedBy = "";
                SummeryBlobURL="";

                    
                }
                public string ContractTitle { get; set; }
                public string ContractNumber { get; set; }
                public string Status { get; set; }
                public string IsFinalized { get; set; }
                public string InRecycleBin { get; set; }
                public string ContractType { get; set; }
                public string Permission { get; set; }
                public string IsDraft { get; set; }
                public string SummeryBlobURL { get; set; }
                public string CreatedBy { get; set; }

                public string ContractArea { get; set; }
                public string BusinessArea { get; set; }
                public string BusinessAreaPath { get; set; }
                /// <summary>
                /// This double starts at 0. The dates below are nullable and start null, so a
                /// missing date reads as null rather than DateTime.MinValue.
                /// </summary>
                public double ContractValue { get; set; }
                public DateTime? RenewalDate { get; set; }
                public DateTime? ExpiryDate { get; set; }
                public DateTime? Created { get; set; }
            }
}
