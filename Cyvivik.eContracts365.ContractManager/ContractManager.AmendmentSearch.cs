/*
 * Searches a tenant's contract amendments by keyword and returns the contracts those amendments
 * belong to. SearchAmendments reads the tenant's contracts from ContractCache and its amendments
 * through General.GetAmendments. It filters the amendments with one of three keyword modes chosen
 * by the MatchExact string, then joins each matching amendment to its contract by ContractID
 * against the contract RowKey. Both the filter and the join are deferred LINQ queries, so the
 * matching runs only when the caller enumerates the returned sequence. Errors raised while the
 * queries are built are logged through the class's shared objErrorLog field.
 */
using LinqKit;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
	    /// <summary>
	    /// Returns one contract per matching amendment, so a contract with two matching amendments
	    /// appears twice. searchKeyword is used only as context in the error log; matching uses
	    /// searchKeyArr. MatchExact must be exactly "Exact Keyword", "Any Keyword" or "All Keyword"
	    /// (case-sensitive); any other value matches no case, so the method returns null rather
	    /// than an empty sequence.
	    /// </summary>
	    private IEnumerable<ContractsEntity> SearchAmendments(string tenantID, string searchKeyword, string MatchExact, List<string> searchKeyArr)
		{
			// The contracts come from the tenant cache and the amendments from General, so the
			// join can only find contracts that are present in the cache.
			General.General generalObj = new General.General();
			ContractCache contractCache = new ContractCache();
			IEnumerable<ContractsEntity> contractsData = contractCache.GetContractCache(tenantID);

			// Get all amendments from table
			IEnumerable<AmendmentsEntity> amendmentsData = generalObj.GetAmendments(tenantID);
			// Both results start as null; they stay null when no switch case runs or when an
			// exception is caught before the query is assigned.
			IEnumerable<AmendmentsEntity> amendmentsDataFinal = null;
			IEnumerable<ContractsEntity> contractsDataFinal = null;

			try
			{
				// Every mode lowercases both the field and the keyword, so matching is a
				// case-insensitive substring test. Date fields are compared through
				// Date.ToString(), which uses the current culture's format and includes a midnight
				// time part.
				switch (MatchExact)
				{
					// Only the first keyword is used, and it is matched against every listed
					// field. An empty searchKeyArr makes First() throw, but only when the result
					// is enumerated. The text fields here have no null check, except
					// DateAfterAmendment and EffectiveFrom, so they need a value. The nullable
					// date fields are tested only when they hold a value.
					case "Exact Keyword":
						amendmentsDataFinal = from a in amendmentsData
											  where a.AmendedClauseNotes.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendedTermsNotes.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentComments.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentCompleted.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentDescription.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentFinalized.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentFinalizedBy.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentTitle.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AmendmentType.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ApprovalWorkflow.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ApprovedBy.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ApprovedOrDeclined.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.Approvers.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.AttachmentURLs.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.CCUsers.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ChangeInContractValue.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ChangeOfScopeNotes.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ContractID.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ContractTitle.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ContractValidityNotes.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ContractValueNotes.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.CreatedBy.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.SummaryOfSOWAfterAmendment.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.FunderOrAccountName.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.FunderOrAccountNumber.ToLower().Contains(searchKeyArr.First().ToLower())
												 || a.ContractValueAfterAmendment.ToLower().Contains(searchKeyArr.First().ToLower())
												 || (a.AmendedDate.HasValue && a.AmendedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.AmendmentCompletedDate.HasValue && a.AmendmentCompletedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.AmendmentFinalizedDate.HasValue && a.AmendmentFinalizedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.ContractEndDateAfterAmendment.HasValue && a.ContractEndDateAfterAmendment.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || a.Created.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower())
												 || (a.DateAfterAmendment != null && a.DateAfterAmendment.ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.EffectiveDate.HasValue && a.EffectiveDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.EffectiveFrom != null && a.EffectiveFrom.ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.LastApprovedOrDeclinedDate.HasValue && a.LastApprovedOrDeclinedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.LastReviewedDate.HasValue && a.LastReviewedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || (a.LastSignedDate.HasValue && a.LastSignedDate.Value.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower()))
												 || a.Modified.Date.ToString().ToLower().Contains(searchKeyArr.First().ToLower())
											  select a;
						// Leaving the case only assigns the query; no amendment has been tested
						// yet.
						break;
					// An amendment matches when at least one keyword occurs in at least one field.
					// For example, with keywords "pay" and "term", an amendment matches if its
					// title contains "pay" even though no field contains "term". An empty
					// searchKeyArr makes every Any false, so nothing matches.
					case "Any Keyword":
						amendmentsDataFinal = from a in amendmentsData
											  where searchKeyArr.Any(s => a.AmendedClauseNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendedTermsNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentComments.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentCompleted.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentDescription.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentFinalized.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentFinalizedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentTitle.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AmendmentType.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ApprovalWorkflow.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ApprovedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ApprovedOrDeclined.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.Approvers.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.AttachmentURLs.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.CCUsers.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ChangeInContractValue.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ChangeOfScopeNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ContractID.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ContractTitle.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ContractValidityNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ContractValueNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.CreatedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.SummaryOfSOWAfterAmendment.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.FunderOrAccountName.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.FunderOrAccountNumber.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.Any(s => a.ContractValueAfterAmendment.ToLower().Contains(s.ToLower()))
											     || (a.AmendedDate.HasValue && searchKeyArr.Any(s => a.AmendedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.AmendmentCompletedDate.HasValue && searchKeyArr.Any(s => a.AmendmentCompletedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.AmendmentFinalizedDate.HasValue && searchKeyArr.Any(s => a.AmendmentFinalizedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.ContractEndDateAfterAmendment.HasValue && searchKeyArr.Any(s => a.ContractEndDateAfterAmendment.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (searchKeyArr.Any(s => a.Created.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.DateAfterAmendment != null && searchKeyArr.Any(s => a.DateAfterAmendment.ToString().ToLower().Contains(s.ToLower())))
											     || (a.EffectiveDate.HasValue && searchKeyArr.Any(s => a.EffectiveDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.EffectiveFrom != null && searchKeyArr.Any(s => a.EffectiveFrom.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastApprovedOrDeclinedDate.HasValue && searchKeyArr.Any(s => a.LastApprovedOrDeclinedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastReviewedDate.HasValue && searchKeyArr.Any(s => a.LastReviewedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastSignedDate.HasValue && searchKeyArr.Any(s => a.LastSignedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (searchKeyArr.Any(s => a.Modified.Date.ToString().ToLower().Contains(s.ToLower())))
												 select a;
						// Assigned as an unevaluated query, like the exact case.
						break;
					// Every keyword must occur within one single field; keywords spread over
					// different fields do not combine. With "pay" and "term", a title "Payment
					// terms" matches, but a title "Payment" with clause notes "terms" does not.
					// All() on an empty searchKeyArr is true, so an empty list matches every
					// amendment through the Created and Modified checks.
					case "All Keyword":
						amendmentsDataFinal = from a in amendmentsData
											  where searchKeyArr.All(s => a.AmendedClauseNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendedTermsNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentComments.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentCompleted.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentDescription.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentFinalized.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentFinalizedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentTitle.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AmendmentType.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ApprovalWorkflow.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ApprovedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ApprovedOrDeclined.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.Approvers.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.AttachmentURLs.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.CCUsers.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ChangeInContractValue.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ChangeOfScopeNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ContractID.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ContractTitle.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ContractValidityNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ContractValueNotes.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.CreatedBy.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.SummaryOfSOWAfterAmendment.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.FunderOrAccountName.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.FunderOrAccountNumber.ToLower().Contains(s.ToLower()))
											     || searchKeyArr.All(s => a.ContractValueAfterAmendment.ToLower().Contains(s.ToLower()))
											     || (a.AmendedDate.HasValue && searchKeyArr.All(s => a.AmendedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.AmendmentCompletedDate.HasValue && searchKeyArr.All(s => a.AmendmentCompletedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.AmendmentFinalizedDate.HasValue && searchKeyArr.All(s => a.AmendmentFinalizedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.ContractEndDateAfterAmendment.HasValue && searchKeyArr.All(s => a.ContractEndDateAfterAmendment.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (searchKeyArr.All(s => a.Created.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.DateAfterAmendment != null && searchKeyArr.All(s => a.DateAfterAmendment.ToString().ToLower().Contains(s.ToLower())))
											     || (a.EffectiveDate.HasValue && searchKeyArr.All(s => a.EffectiveDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.EffectiveFrom != null && searchKeyArr.All(s => a.EffectiveFrom.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastApprovedOrDeclinedDate.HasValue && searchKeyArr.All(s => a.LastApprovedOrDeclinedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastReviewedDate.HasValue && searchKeyArr.All(s => a.LastReviewedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (a.LastSignedDate.HasValue && searchKeyArr.All(s => a.LastSignedDate.Value.Date.ToString().ToLower().Contains(s.ToLower())))
											     || (searchKeyArr.All(s => a.Modified.Date.ToString().ToLower().Contains(s.ToLower())))
												 select a;
						// After the switch, amendmentsDataFinal holds a deferred query in the
						// three known modes and null otherwise.
						break;
				}

			}
			catch (Exception ex)
			{
				// The error logger is a field shared across the class and is created on first use.
				// After logging, execution continues, and amendmentsDataFinal keeps whatever value
				// it held when the exception was thrown.
				if (objErrorLog == null)
					objErrorLog = new eContracts365ErrorLog();
				// The search text goes in the fifth slot of the context array, and the other slots
				// are empty.
				objErrorLog.LogError(ex, "ContractManager : SearchAmendments", "", LogPriority.AboveNormal.ToString(), ModuleType.Web.ToString(), LogType.Search.ToString(), new String[] { "", "", "", "", searchKeyword });
			}

			// The join is skipped when no query was built, so contractsDataFinal stays null and
			// the method returns null. The join is an inner join that keeps only the contract from
			// each pair. Amendments whose ContractID matches no cached contract RowKey are
			// dropped. Results follow the order of the matching amendments.
			if(amendmentsDataFinal != null)
				contractsDataFinal = amendmentsDataFinal.Join
								  (contractsData,
								  a => a.ContractID,
								   c => c.RowKey,
								   (a, c) => c);

			// Nothing has been enumerated at this point. The caller triggers the amendment
			// filtering and the join, and any exception they raise, when it iterates the result.
			IEnumerable<ContractsEntity> contractsDataFinalResult = contractsDataFinal;
			return contractsDataFinalResult;
		}
    }
}
