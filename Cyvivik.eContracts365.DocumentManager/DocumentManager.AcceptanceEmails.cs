/*
 * Sends templated emails and writes in-app notification rows when a collaborator's new document
 * version is accepted or shared, for one account and one document collaboration. Each method reads
 * the account settings for date format, sender and branding, resolves the site URL, and loads an
 * alert template by event name. It fills the template's placeholders from the document and
 * contract records, then loops over the collaboration's users to send mail, insert Notifications
 * rows and update user flags. Accepting also alerts internal users of every other collaboration on
 * the same document. Both methods catch any exception inside their try block, log it, and report
 * failure by returning false.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.DocumentManager
{
	public partial class DocumentManager
	{
		/// <summary>
		/// Handles acceptance of a replacement version by the user whose row key equals
		/// documentCollaborationUserID. It mails that user and the collaboration's internal users,
		/// marks the acceptor approved and ready to share, and withdraws readiness from the others.
		/// It then alerts internal users of the document's other collaborations. Returns true when
		/// the try block completes, even if no template was found and nothing was sent. Emails sent
		/// and rows written before an exception are kept.
		/// </summary>
		public bool AcceptDocumentEmail(string accountid, DocumentCollaboration documentCollaboration, string strDisclose, string documentCollaborationUserID)
		{
			Cyvivik.eContracts365.ContractManager.ContractManager contractManager = new Cyvivik.eContracts365.ContractManager.ContractManager();
			// This lookup, and the settings, configuration and collaboration lookups below, run
			// before the try block, so an exception they raise reaches the caller instead of being
			// logged.
			DocumentEntity documentDetails = this.GetDocumentDetails(accountid, documentCollaboration.DocumentID);
			// Defaults used when the account has no settings row or leaves the matching field
			// empty.
			string dateFormat = "MM/dd/yyyy";
			string fromAddress = "no-reply@notifications.example";
			string emailHeader = "";
			string emailFooter = "";
			string emailFooterUrl = "";
			// May return no row, which is why every settings check below tests for null first.
			AccountSettingEntity accountSettings = this.objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, "AccountSetting");
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.DateFormat))
			{
				// Lower-cases the stored pattern and then restores month tokens. For example,
				// "DD/MM/YYYY" becomes "dd/mm/yyyy" and then "dd/MM/yyyy", the .NET custom format
				// later used for the valid-till date.
				dateFormat = accountSettings.DateFormat.ToLower().Replace("mm", "MM");
			}
			// The account's own notification sender replaces the default only when company
			// branding is enabled as well.
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.NotificationEmail) && accountSettings.CompanyBrandingFeature)
			{
				fromAddress = accountSettings.NotificationEmail;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailHeader))
			{
				emailHeader = accountSettings.EmailHeader;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailFooter))
			{
				emailFooter = accountSettings.EmailFooter;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailFooterUrl))
			{
				emailFooterUrl = accountSettings.EmailFooterUrl;
			}
			// The cloud service configuration is checked first, then web.config appSettings. If
			// neither has a value, every link built below begins with the bare path.
			string siteUrl = string.Empty;
			if (!string.IsNullOrEmpty(Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl")))
			{
				siteUrl = Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl");
			}
			else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
			{
				siteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
			}
			IEnumerable<DocumentCollaborationUser> documentCollaborationUsers = null;
			// Users of the collaboration being accepted. The first loop both emails them and
			// updates their share flags.
			documentCollaborationUsers = this.GetDocumentCollaborationUsers(accountid, documentCollaboration.RowKey);
			IEnumerable<DocumentCollaboration> allDocumentCollaborationByDocumentID = null;
			// Every collaboration on the same document except the current one, so the current
			// collaboration's users are handled only by the first stage. ToArray fixes the
			// filtered set before it is enumerated.
			allDocumentCollaborationByDocumentID = this.GetAllDocumentCollaborationByDocumentID(accountid, documentCollaboration.DocumentID);
			if (allDocumentCollaborationByDocumentID != null)
			{
				allDocumentCollaborationByDocumentID = (from DC in allDocumentCollaborationByDocumentID
													   where DC.RowKey != documentCollaboration.RowKey
													   select DC).ToArray<DocumentCollaboration>();
			}
			string documentURL = documentCollaboration.DocumentURL;
			string createdBy = documentCollaboration.CreatedBy;
			bool result;
			try
			{
				if (documentCollaborationUsers != null)
				{
					// A single notification object is reused for every internal recipient.
					// SeriesID, description, UserID and RowKey are overwritten before each insert,
					// so each insert writes a row under a freshly generated key.
					NotificationsEntity notificationsEntity = new NotificationsEntity();
					notificationsEntity = new NotificationsEntity();
					notificationsEntity.PartitionKey = accountid;
					notificationsEntity.ContractID = documentDetails.ContractID;
					notificationsEntity.Category = "Document";
					notificationsEntity.NotificationDate = DateTime.UtcNow;
					notificationsEntity.NotificationTitle = "Share document: The document '" + documentDetails.DocumentName + "' is replace by '" + documentCollaboration.CreatedBy + "' .";
					notificationsEntity.UserDismissed = "No";
					notificationsEntity.UserViewed = "No";
					notificationsEntity.Priority = "Medium";
					// The template is read from the Alerts table by event name. When no row
					// matches, this stage sends no email, writes no notification and updates no
					// flags, but the method still moves on to the other collaborations.
					AlertsEntity alert = this.objUtilityManager.GetSingleEntity<AlertsEntity>(accountid, "Alerts", "EventName", "Document New Version Accepted by Initiator");
					if (alert != null)
					{
						string alertTitle = alert.AlertTitle;
						string alertText = alert.AlertText;
						// Body placeholders receive HTML-encoded values, while the title
						// placeholders further down receive the raw values. Empty document fields
						// become "[Not Available]".
						alertText = alertText.Replace("{Collaboration Of}", "document");
						alertText = alertText.Replace("{Item Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.DocumentName));
						alertText = alertText.Replace("{User}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
						alertText = alertText.Replace("{Comment}", "[Not Available]");
						alertText = alertText.Replace("{User Name}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
						// The contract fills the cover-sheet and legal-entity placeholders. If the
						// contract row is missing, those two placeholders are left in the text
						// unreplaced.
						ContractsEntity contract = this.objUtilityManager.GetSingleEntity<ContractsEntity>(accountid, "Contracts", "RowKey", documentDetails.ContractID);
						if (contract != null)
						{
							if (!string.IsNullOrEmpty(contract.SummeryBlobURL))
							{
								// The cover-sheet link wraps the contract's summary blob URL in an
								// embedded viewer address.
								alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + contract.SummeryBlobURL + "?wdStartOn=1");
							}
							else
							{
								alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");
							}

							if (!string.IsNullOrEmpty(contract.CompanyProfile))
							{
								alertText = alertText.Replace("{Legal Entity}", System.Web.HttpUtility.HtmlEncode(contract.CompanyProfile));
							}
							else
							{
								alertText = alertText.Replace("{Legal Entity}", "[Not Available]");
							}
						}
						if (!string.IsNullOrEmpty(documentDetails.Counterparty))
						{
							alertText = alertText.Replace("{Counterparty Name}", System.Web.HttpUtility.HtmlEncode(documentDetails.Counterparty));
						}
						else
						{
							alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
						{
							alertText = alertText.Replace("{Business Area}", System.Web.HttpUtility.HtmlEncode(documentDetails.BusinessArea));
						}
						else
						{
							alertText = alertText.Replace("{Business Area}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
						{
							alertText = alertText.Replace("{Contract Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.ContractTitle));
						}
						else
						{
							alertText = alertText.Replace("{Contract Title}", "[Not Available]");
						}
						// The title gets only the item, user, counterparty, business area and
						// contract title placeholders, all without encoding.
						alertTitle = alertTitle.Replace("{Collaboration Of}", "document");
						alertTitle = alertTitle.Replace("{Item Title}", documentDetails.DocumentName);
						alertTitle = alertTitle.Replace("{User}", documentCollaboration.CreatedBy);

						if (!string.IsNullOrEmpty(documentDetails.Counterparty))
						{
							alertTitle = alertTitle.Replace("{Counterparty Name}", documentDetails.Counterparty);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Counterparty Name}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
						{
							alertTitle = alertTitle.Replace("{Business Area}", documentDetails.BusinessArea);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Business Area}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
						{
							alertTitle = alertTitle.Replace("{Contract Title}", documentDetails.ContractTitle);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Contract Title}", "[Not Available]");
						}
						// The shared recipient list holds every internal user plus the accepting
						// user, joined with semicolons. For example, internal users a and b plus
						// an external acceptor c give "a;b;c". Other external users are left out.
						string[] source = (from p in documentCollaborationUsers
										   where p.InternalUser == "Yes" || p.RowKey == documentCollaborationUserID
										   select p.SendTo).ToArray<string>();
						string emailTo = string.Join(";", source);
						foreach (DocumentCollaborationUser documentCollaborationUser in documentCollaborationUsers)
						{
							string mailTo = "";
							// Each user starts again from the shared template text, so per-user
							// values never carry over between iterations.
							string mailBody = alertText;
							// ExpIn is inserted as stored. If it is null, string.Replace deletes
							// the placeholder.
							mailBody = mailBody.Replace("{Expires In}", documentCollaborationUser.ExpIn);
							int expiresInDays = 0;
							// An ExpIn holding a whole number is read as a count of days from now
							// in UTC. For example, "7" gives the current UTC date plus seven days,
							// formatted with dateFormat. Empty or non-integer values give "N/A".
							if (int.TryParse(documentCollaborationUser.ExpIn, out expiresInDays))
							{
								DateTime validTillDate = default(DateTime);
								validTillDate = DateTime.UtcNow.AddDays(Convert.ToDouble(expiresInDays));
								mailBody = mailBody.Replace("{Valid till date}", validTillDate.ToString(dateFormat));
							}
							else
							{
								mailBody = mailBody.Replace("{Valid till date}", "N/A");
							}
							// Internal users receive both an email and an in-app notification row.
							if (documentCollaborationUser.InternalUser == "Yes")
							{
								// The shared-document link carries the account ID, the user's
								// email ID, the user's access code and the document row key as
								// query values.
								mailTo = siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey;
								notificationsEntity.SeriesID = this.objTableStorage.GenerateRowKey();

								this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", mailTo), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
								// The stored description replaces {Task URL}, not {Item URL}, so
								// an {Item URL} placeholder in the template stays in the
								// notification text.
								notificationsEntity.NotificationDescription = mailBody.Replace("{Task URL}", mailTo);
								// This stage stores SendTo as the notification's UserID, whereas
								// the second stage stores EmailID.
								notificationsEntity.UserID = documentCollaborationUser.SendTo;
								notificationsEntity.RowKey = this.objTableStorage.GenerateRowKey();
								this.objTableStorage.InsertItem("Notifications", notificationsEntity, true);
							}
							else
							{
								// External users are emailed only when they are the accepting
								// user. Other external collaborators receive nothing from this
								// method.
								if (documentCollaborationUser.RowKey == documentCollaborationUserID)
								{
									// With an empty strDisclose the plain link is sent. Otherwise
									// an extra fixed query parameter is appended, and the ninth
									// SendEmail argument becomes false instead of true.
									if (string.IsNullOrEmpty(strDisclose))
									{
										this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
									}
									else
									{
										this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey + "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ"), dateFormat, "", false, emailHeader, emailFooter, emailFooterUrl, "");
									}
								}
							}
							// Creates the table handler if it is absent before the merges below.
							if (this.objTableStorage == null)
							{
								this.objTableStorage = new TableStorageHandler();
							}
							// The acceptor's row is marked approved and ready to share, then
							// merged into the DocumentCollaborationUser table.
							if (documentCollaborationUser.RowKey == documentCollaborationUserID)
							{
								documentCollaborationUser.Approved = "Yes";
								documentCollaborationUser.ReadyToShare = "Yes";
								this.objTableStorage.Merge("DocumentCollaborationUser", documentCollaborationUser, true);
							}
							else
							{
								// Other users lose ready-to-share unless Approved is exactly "No".
								// A null or empty Approved also passes this test, so those rows
								// are merged too.
								if (documentCollaborationUser.Approved != "No")
								{
									documentCollaborationUser.ReadyToShare = "No";
									this.objTableStorage.Merge("DocumentCollaborationUser", documentCollaborationUser, true);
								}
							}
						}
					}
				}
				// Second stage: tells internal users of every other collaboration on this document
				// that a new version exists.
				if (allDocumentCollaborationByDocumentID.Count<DocumentCollaboration>() > 0)
				{
					foreach (DocumentCollaboration documentCollaboration2 in allDocumentCollaborationByDocumentID)
					{
						if (documentCollaboration2 != null)
						{
							NotificationsEntity notificationsEntity2 = new NotificationsEntity();
							notificationsEntity2 = new NotificationsEntity();
							notificationsEntity2.PartitionKey = accountid;
							notificationsEntity2.ContractID = documentDetails.ContractID;
							notificationsEntity2.Category = "Document";
							notificationsEntity2.NotificationDate = DateTime.UtcNow;
							// Each of these rows gets a fixed title naming the document,
							// independent of the alert template.
							notificationsEntity2.NotificationTitle = "A new version is uploaded " + documentDetails.DocumentName + "' .";
							notificationsEntity2.UserDismissed = "No";
							notificationsEntity2.UserViewed = "No";
							notificationsEntity2.Priority = "Medium";
							// The "Other Group User" template is fetched again for each
							// collaboration. When it is missing, that collaboration is skipped.
							AlertsEntity otherAlert = this.objUtilityManager.GetSingleEntity<AlertsEntity>(accountid, "Alerts", "EventName", "Other Group User");
							if (otherAlert != null)
							{
								string otherAlertTitle = otherAlert.AlertTitle;
								string otherAlertText = otherAlert.AlertText;
								otherAlertText = otherAlertText.Replace("{Collaboration Of}", "document");
								otherAlertText = otherAlertText.Replace("{Item Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.DocumentName));
								otherAlertText = otherAlertText.Replace("{User}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
								otherAlertText = otherAlertText.Replace("{Comment}", "[Not Available]");
								otherAlertText = otherAlertText.Replace("{User Name}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
								// Same contract lookup and the same placeholder rules as the first
								// stage, with HTML encoding only in the body.
								ContractsEntity otherContract = this.objUtilityManager.GetSingleEntity<ContractsEntity>(accountid, "Contracts", "RowKey", documentDetails.ContractID);
								if (otherContract != null)
								{
									if (!string.IsNullOrEmpty(otherContract.SummeryBlobURL))
									{
										otherAlertText = otherAlertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + otherContract.SummeryBlobURL + "?wdStartOn=1");
									}
									else
									{
										otherAlertText = otherAlertText.Replace("{Cover Sheet URL}", "[Not Available]");
									}
									if (!string.IsNullOrEmpty(otherContract.CompanyProfile))
									{
										otherAlertText = otherAlertText.Replace("{Legal Entity}", System.Web.HttpUtility.HtmlEncode(otherContract.CompanyProfile));
									}
									else
									{
										otherAlertText = otherAlertText.Replace("{Legal Entity}", "[Not Available]");
									}
								}
								if (!string.IsNullOrEmpty(documentDetails.Counterparty))
								{
									otherAlertText = otherAlertText.Replace("{Counterparty Name}", System.Web.HttpUtility.HtmlEncode(documentDetails.Counterparty));
								}
								else
								{
									otherAlertText = otherAlertText.Replace("{Counterparty Name}", "[Not Available]");
								}
								if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
								{
									otherAlertText = otherAlertText.Replace("{Business Area}", System.Web.HttpUtility.HtmlEncode(documentDetails.BusinessArea));
								}
								else
								{
									otherAlertText = otherAlertText.Replace("{Business Area}", "[Not Available]");
								}
								if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
								{
									otherAlertText = otherAlertText.Replace("{Contract Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.ContractTitle));
								}
								else
								{
									otherAlertText = otherAlertText.Replace("{Contract Title}", "[Not Available]");
								}
								otherAlertTitle = otherAlertTitle.Replace("{Collaboration Of}", "document");
								otherAlertTitle = otherAlertTitle.Replace("{Item Title}", documentDetails.DocumentName);
								// This title's {User} placeholder is blanked, while the body still
								// names the creator of the collaboration being accepted.
								otherAlertTitle = otherAlertTitle.Replace("{User}", "");
								if (!string.IsNullOrEmpty(documentDetails.Counterparty))
								{
									otherAlertTitle = otherAlertTitle.Replace("{Counterparty Name}", documentDetails.Counterparty);
								}
								else
								{
									otherAlertTitle = otherAlertTitle.Replace("{Counterparty Name}", "[Not Available]");
								}
								if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
								{
									otherAlertTitle = otherAlertTitle.Replace("{Business Area}", documentDetails.BusinessArea);
								}
								else
								{
									otherAlertTitle = otherAlertTitle.Replace("{Business Area}", "[Not Available]");
								}
								if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
								{
									otherAlertTitle = otherAlertTitle.Replace("{Contract Title}", documentDetails.ContractTitle);
								}
								else
								{
									otherAlertTitle = otherAlertTitle.Replace("{Contract Title}", "[Not Available]");
								}
								// The variable is reused for the other collaboration's users,
								// filtered to internal ones. The query is deferred, so it is
								// enumerated once for sendToList and again by the loop.
								documentCollaborationUsers = this.GetDocumentCollaborationUsers(accountid, documentCollaboration2.RowKey);
								documentCollaborationUsers = from u in documentCollaborationUsers
															 where u.InternalUser == "Yes"
															 select u;
								string[] sendToList = (from P in documentCollaborationUsers
													   select P.SendTo).ToArray<string>();
								// Here the recipient list holds only the other collaboration's
								// internal users.
								string emailTo2 = string.Join(";", sendToList);
								foreach (DocumentCollaborationUser documentCollaborationUser2 in documentCollaborationUsers)
								{
									string mailTo2 = "";
									string mailBody2 = otherAlertText;
									mailBody2 = mailBody2.Replace("{Expires In}", documentCollaborationUser2.ExpIn);
									int expiresInDays2 = 0;
									if (int.TryParse(documentCollaborationUser2.ExpIn, out expiresInDays2))
									{
										DateTime validTillDate2 = default(DateTime);
										validTillDate2 = DateTime.UtcNow.AddDays(Convert.ToDouble(expiresInDays2));
										mailBody2 = mailBody2.Replace("{Valid till date}", validTillDate2.ToString(dateFormat));
									}
									else
									{
										mailBody2 = mailBody2.Replace("{Valid till date}", "N/A");
									}
									// Every user reaching this loop has passed the internal-user
									// filter, so each one is emailed and notified.
									if (documentCollaborationUser2.InternalUser == "Yes")
									{
										mailTo2 = siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser2.EmailID + "&Code=" + documentCollaborationUser2.Code + "&UserCode=" + documentDetails.RowKey;
										// When the other collaboration is not marked Disclose, the
										// same extra fixed query parameter is appended to that
										// user's link.
										if (!documentCollaboration2.Disclose)
										{
											mailTo2 += "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ";
										}
										// A fresh SeriesID and RowKey are generated for each
										// recipient before the shared notification object is
										// inserted.
										notificationsEntity2.SeriesID = this.objTableStorage.GenerateRowKey();
										this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser2.EmailID, documentCollaborationUser2.SendTo, emailTo2, otherAlertTitle, mailBody2.Replace("{Item URL}", mailTo2), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
										notificationsEntity2.NotificationDescription = mailBody2.Replace("{Task URL}", mailTo2);
										// This stage stores the user's EmailID as the notification
										// UserID.
										notificationsEntity2.UserID = documentCollaborationUser2.EmailID;
										notificationsEntity2.RowKey = this.objTableStorage.GenerateRowKey();
										this.objTableStorage.InsertItem("Notifications", notificationsEntity2, true);
									}
								}
							}
						}
					}
				}
				result = true;
			}
			catch (Exception ex)
			{
				// Creates the error logger on demand. The exception is logged under the label
				// given here, with medium priority and the document module, and the method then
				// returns false.
				if (this.objErrorLog == null)
				{
					this.objErrorLog = new eContracts365ErrorLog();
				}
				this.objErrorLog.LogError(ex, "DocumentManager : ReplaceDocumentEmail", accountid, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[]
				{
					"",
					"",
					"",
					""
				});
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Handles sharing of an accepted version. Every other user of the collaboration is reset,
		/// all of its users are emailed, and internal users also get notification rows. Unlike
		/// AcceptDocumentEmail, it does not touch other collaborations, it emails external users
		/// besides the acceptor, and it always passes true as the ninth SendEmail argument.
		/// </summary>
		public bool AcceptedShareDocumentEmail(string accountid, DocumentCollaboration documentCollaboration, string strDisclose, string documentCollaborationUserID)
		{
			Cyvivik.eContracts365.ContractManager.ContractManager contractManager = new Cyvivik.eContracts365.ContractManager.ContractManager();
			// Starts as false, so the catch path returns false without assigning it again.
			bool result = false;
			DocumentEntity documentDetails = this.GetDocumentDetails(accountid, documentCollaboration.DocumentID);
			string dateFormat = "MM/dd/yyyy";
			string fromAddress = "no-reply@notifications.example";
			string emailHeader = "";
			string emailFooter = "";
			string emailFooterUrl = "";
			AccountSettingEntity accountSettings = this.objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, "AccountSetting");
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.DateFormat))
			{
				dateFormat = accountSettings.DateFormat.ToLower().Replace("mm", "MM");
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.NotificationEmail) && accountSettings.CompanyBrandingFeature)
			{
				fromAddress = accountSettings.NotificationEmail;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailHeader))
			{
				emailHeader = accountSettings.EmailHeader;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailFooter))
			{
				emailFooter = accountSettings.EmailFooter;
			}
			if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.EmailFooterUrl))
			{
				emailFooterUrl = accountSettings.EmailFooterUrl;
			}
			string siteUrl = string.Empty;
			if (!string.IsNullOrEmpty(Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl")))
			{
				siteUrl = Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl");
			}
			else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
			{
				siteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
			}
			IEnumerable<DocumentCollaborationUser> documentCollaborationUsers = null;
			documentCollaborationUsers = this.GetDocumentCollaborationUsers(accountid, documentCollaboration.RowKey);
			string documentURL = documentCollaboration.DocumentURL;
			string createdBy = documentCollaboration.CreatedBy;
			try
			{
				if (documentCollaborationUsers != null)
				{
					// One notification object is reused across recipients, with its key fields
					// regenerated before each insert.
					NotificationsEntity notificationsEntity = new NotificationsEntity();
					notificationsEntity = new NotificationsEntity();
					notificationsEntity.PartitionKey = accountid;
					notificationsEntity.ContractID = documentDetails.ContractID;
					notificationsEntity.Category = "Document";
					notificationsEntity.NotificationDate = DateTime.UtcNow;
					notificationsEntity.NotificationTitle = "Share document: The document '" + documentDetails.DocumentName + "' is shared by '" + documentCollaboration.CreatedBy + "' .";
					notificationsEntity.UserDismissed = "No";
					notificationsEntity.UserViewed = "No";
					notificationsEntity.Priority = "Medium";
					// Uses a different event name from the acceptance method. When the template is
					// missing, nothing is sent, yet the result is still true.
					AlertsEntity alert = this.objUtilityManager.GetSingleEntity<AlertsEntity>(accountid, "Alerts", "EventName", "Document New Version Shared by Initiator");
					if (alert != null)
					{
						string alertTitle = alert.AlertTitle;
						string alertText = alert.AlertText;
						alertText = alertText.Replace("{Collaboration Of}", "document");
						alertText = alertText.Replace("{Item Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.DocumentName));
						alertText = alertText.Replace("{User}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
						alertText = alertText.Replace("{Comment}", "[Not Available]");
						alertText = alertText.Replace("{User Name}", System.Web.HttpUtility.HtmlEncode(documentCollaboration.CreatedBy));
						ContractsEntity contract = this.objUtilityManager.GetSingleEntity<ContractsEntity>(accountid, "Contracts", "RowKey", documentDetails.ContractID);
						if (contract != null)
						{
							if (!string.IsNullOrEmpty(contract.SummeryBlobURL))
							{
								alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + contract.SummeryBlobURL + "?wdStartOn=1");
							}
							else
							{
								alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");
							}
							if (!string.IsNullOrEmpty(contract.CompanyProfile))
							{
								alertText = alertText.Replace("{Legal Entity}", System.Web.HttpUtility.HtmlEncode(contract.CompanyProfile));
							}
							else
							{
								alertText = alertText.Replace("{Legal Entity}", "[Not Available]");
							}
						}
						if (!string.IsNullOrEmpty(documentDetails.Counterparty))
						{
							alertText = alertText.Replace("{Counterparty Name}", System.Web.HttpUtility.HtmlEncode(documentDetails.Counterparty));
						}
						else
						{
							alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
						{
							alertText = alertText.Replace("{Business Area}", System.Web.HttpUtility.HtmlEncode(documentDetails.BusinessArea));
						}
						else
						{
							alertText = alertText.Replace("{Business Area}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
						{
							alertText = alertText.Replace("{Contract Title}", System.Web.HttpUtility.HtmlEncode(documentDetails.ContractTitle));
						}
						else
						{
							alertText = alertText.Replace("{Contract Title}", "[Not Available]");
						}
						alertTitle = alertTitle.Replace("{Collaboration Of}", "document");
						alertTitle = alertTitle.Replace("{Item Title}", documentDetails.DocumentName);
						alertTitle = alertTitle.Replace("{User}", documentCollaboration.CreatedBy);
						if (!string.IsNullOrEmpty(documentDetails.Counterparty))
						{
							alertTitle = alertTitle.Replace("{Counterparty Name}", documentDetails.Counterparty);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Counterparty Name}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.BusinessArea))
						{
							alertTitle = alertTitle.Replace("{Business Area}", documentDetails.BusinessArea);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Business Area}", "[Not Available]");
						}
						if (!string.IsNullOrEmpty(documentDetails.ContractTitle))
						{
							alertTitle = alertTitle.Replace("{Contract Title}", documentDetails.ContractTitle);
						}
						else
						{
							alertTitle = alertTitle.Replace("{Contract Title}", "[Not Available]");
						}
						// Every user of the collaboration, internal or external, goes on the
						// shared recipient list.
						string[] source = (from P in documentCollaborationUsers
										   select P.SendTo).ToArray<string>();
						string emailTo = string.Join(";", source);
						foreach (DocumentCollaborationUser documentCollaborationUser in documentCollaborationUsers)
						{
							// Each user other than the acceptor is reset before being emailed. It
							// is marked not ready to share, its document URL, approval and
							// replacement user are cleared, and the change is persisted through
							// CompleteDocumentCollaborationUser. The acceptor's row is left
							// unchanged.
							if (documentCollaborationUser.RowKey != documentCollaborationUserID)
							{
								documentCollaborationUser.ReadyToShare = "No";
								documentCollaborationUser.DocumentURL = "";
								documentCollaborationUser.Approved = "";
								documentCollaborationUser.ReplaceUser = "";
								this.CompleteDocumentCollaborationUser(accountid, documentCollaborationUser);
							}
							string mailTo = "";
							string mailBody = alertText;
							mailBody = mailBody.Replace("{Expires In}", documentCollaborationUser.ExpIn);
							int expiresInDays = 0;
							if (int.TryParse(documentCollaborationUser.ExpIn, out expiresInDays))
							{
								DateTime validTillDate = default(DateTime);
								validTillDate = DateTime.UtcNow.AddDays(Convert.ToDouble(expiresInDays));
								mailBody = mailBody.Replace("{Valid till date}", validTillDate.ToString(dateFormat));
							}
							else
							{
								mailBody = mailBody.Replace("{Valid till date}", "N/A");
							}
							if (documentCollaborationUser.InternalUser == "Yes")
							{
								// Same link shape as in the acceptance method: account ID, email
								// ID, access code and document row key.
								mailTo = siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey;
								notificationsEntity.SeriesID = this.objTableStorage.GenerateRowKey();
								this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", mailTo), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
								notificationsEntity.NotificationDescription = mailBody.Replace("{Task URL}", mailTo);
								// This method stores EmailID as the notification UserID.
								notificationsEntity.UserID = documentCollaborationUser.EmailID;
								notificationsEntity.RowKey = this.objTableStorage.GenerateRowKey();
								this.objTableStorage.InsertItem("Notifications", notificationsEntity, true);
							}
							else
							{
								// Every external user is emailed here, not only the acceptor.
								// strDisclose decides whether the extra fixed query parameter is
								// added to the link.
								if (string.IsNullOrEmpty(strDisclose))
								{
									this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
								}
								else
								{
									this.objUtilityManager.SendEmail(fromAddress, documentCollaborationUser.EmailID, documentCollaborationUser.SendTo, emailTo, alertTitle, mailBody.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + documentDetails.RowKey + "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ"), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
								}
							}
						}
					}
				}
				result = true;
			}
			catch (Exception ex)
			{
				// Logs the exception; result keeps its initial false value.
				if (this.objErrorLog == null)
				{
					this.objErrorLog = new eContracts365ErrorLog();
				}
				this.objErrorLog.LogError(ex, "DocumentManager : ReplaceDocumentEmail", accountid, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[]
				{
					"",
					"",
					"",
					""
				});
			}
			return result;
		}
	}
}
