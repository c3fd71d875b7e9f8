/*
 * Creates, removes and repairs SharePoint document libraries for one account through the
 * SharePoint client object model. Each method reads the account record with GetAccountDetail, puts
 * its client id and secret on the static TokenHelper, trades a refresh token for an access token
 * and opens a ClientContext on the account's host web, then looks for the library by exact title.
 * CreateDocLibrary builds a new library with settings from a business area, extra fields, item
 * menu links, a ribbon and six remote event receivers, and returns the library's decoded entity
 * type name. DeleteDocLibrary removes a library only while it holds no items. CheckDocLibrary
 * replaces an existing library's receivers with a fresh set of six. Each method logs any exception
 * through the shared objErrorLog and does not rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.SharePoint.Client;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using System.Web.Configuration;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Creates the library only if no list with this exact title exists; an existing library is
        /// left untouched and the method returns an empty string. On success it returns the
        /// library's entity type name with "_x0020_" turned back into a space and "_x005f_" into an
        /// underscore. The same empty string comes back when the context is null or any step
        /// throws, even if some of the library was already created on the server by then.
        /// </summary>
        public string CreateDocLibrary(string accountID, string libraryName, string libraryDescription, BusinessAreasEntity businessAreaEntity)
        {
            // Declared outside the try block so the catch and the final return can still see them;
            // contentTypeName stays empty unless the last step of creation is reached.
            var siteURL = string.Empty;
            string contentTypeName = string.Empty;
            
            try
            {
                // The cloud service setting wins over web.config, and an empty value in both
                // leaves siteURL empty. The trailing slash is appended in every case, so a setting
                // "X" becomes "X/", and an empty setting gives just "/". Every link, ribbon image
                // and receiver URL below is built by appending a relative path to this value.
                siteURL = "";
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    siteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                siteURL = siteURL + "/";

                // If the account record comes back null, reading HostURL throws and the catch logs
                // the failure with no SharePoint call made.
                var accountEntity = GetAccountDetail(accountID);
                string hostWebUrl = accountEntity.HostURL;
                // The refresh token given to the constructor is used when present. Otherwise the
                // one from the account record is used for this call.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;
                // ClientId and ClientSecret are static on TokenHelper, so they must be set from
                // this account before GetAccessToken runs or the token request would use whatever
                // account set them last.
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;
                var hostWebSPUri = new Uri(hostWebUrl);
                // The realm is read from the host web, and the token is requested for the
                // SharePoint principal at the host's authority, so the access token is valid only
                // for that tenant.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, hostWebSPUri.Authority, TokenHelper.GetRealmFromTargetUrl(hostWebSPUri)).AccessToken;

                // The context is disposed when the block ends, including when an exception leaves
                // it for the catch below.
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(hostWebSPUri.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        //Create Library
                        Web web = context.Web;
                        var lists = web.Lists;
                        // The title filter is sent to the server as part of the query, so the
                        // match is on the exact list title, not on its URL or internal name.
                        // Nothing is fetched until ExecuteQuery runs on the next line.
                        var results = context.LoadQuery(lists.Where(list => list.Title == libraryName));
                        context.ExecuteQuery();
                        // FirstOrDefault yields null when no list has this title; only that case
                        // leads on to creation.
                        var spList = results.FirstOrDefault();
                        if (spList == null)
                        {
                            // Lists.Add only queues the creation; the library does not exist on
                            // the server until the ExecuteQuery further down sends the whole
                            // batch.
                            var listCreationInformation = new ListCreationInformation();
                            listCreationInformation.Title = libraryName;
                            listCreationInformation.Description = libraryDescription;
                            // DocumentLibrary
                            listCreationInformation.TemplateType = (int)ListTemplateType.DocumentLibrary;
                            // docLibrary is a client-side proxy, so the property changes and calls
                            // below are queued against it and sent together with the Add.
                            var docLibrary = context.Web.Lists.Add(listCreationInformation);


                            //Set Library configurations
                            if (businessAreaEntity != null)
                            {
                                // DocVersion "No" turns versioning off, "Major" turns on major
                                // versions only, and "All" turns on both major and minor versions.
                                // Any other value, or a null business area, leaves SharePoint's
                                // defaults in place.
                                if (businessAreaEntity.DocVersion == "No")
                                {
                                    docLibrary.EnableVersioning = false;
                                }
                                else if (businessAreaEntity.DocVersion == "Major")
                                {
                                    docLibrary.EnableVersioning = true;
                                }
                                else if (businessAreaEntity.DocVersion == "All")
                                {
                                    docLibrary.EnableVersioning = true;
                                    docLibrary.EnableMinorVersions = true;
                                }

                                // Only the exact value "Yes" forces checkout; every other value,
                                // null included, sets it to false.
                                if (businessAreaEntity.DocCheckout == "Yes")
                                {
                                    docLibrary.ForceCheckout = true;
                                }
                                else
                                {
                                    docLibrary.ForceCheckout = false;
                                }

                                // "Read" lets anyone who can read the library see drafts, "Edit"
                                // limits drafts to users who can edit. Other values leave the
                                // default draft visibility.
                                if (businessAreaEntity.DocSecurity == "Read")
                                {
                                    docLibrary.DraftVersionVisibility = DraftVisibilityType.Reader;
                                }
                                else if (businessAreaEntity.DocSecurity == "Edit")
                                {
                                    docLibrary.DraftVersionVisibility = DraftVisibilityType.Author;
                                }
                            }
                            // Update must come before ExecuteQuery so the versioning, checkout and
                            // draft settings are sent with the creation.
                            docLibrary.Update();

                            //Break Role Inheritance for Default Library User Group
                            docLibrary.BreakRoleInheritance(false, true);

                            // Sends the create, the settings and the role inheritance break in one
                            // round trip. BreakRoleInheritance(false, true) gives the library its
                            // own permissions without copying the parent web's role assignments
                            // and clears unique permissions below it. The fields and actions below
                            // need the library to exist, which is why this call comes first.
                            context.ExecuteQuery();

                   

                            //Set Additional Custom Fields
                            //To get the Ling File Name field and to update it
                            var linkFileNameField = docLibrary.Fields.GetByInternalNameOrTitle("LinkFilename");
                            // The built-in "LinkFilename" field is renamed to "Document Name" in
                            // the library views; the change is only sent with the ExecuteQuery
                            // after the event receivers are queued.
                            linkFileNameField.Title = "Document Name";
                            linkFileNameField.Update();

                            // Each AddFieldAsXml call adds the field to the default view and uses
                            // the XML Name as the internal name hint, so later code can find the
                            // field as "ContractId" or "DocumentId". These two are hidden on the
                            // display, new and edit forms.
                            var contractIdField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='ContractId' DisplayName='Contract ID' ShowInDisplayForm='FALSE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);
                            var documentIdField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='DocumentId' DisplayName='Document ID' ShowInDisplayForm='FALSE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);

                            // URL fields with Format='Image' render their value as a picture in
                            // views. Like the rest of the fields below, they show on the display
                            // form but not on the new or edit forms.
                            var linkField = docLibrary.Fields.AddFieldAsXml("<Field Type='URL' Name='Link' Format='Image' DisplayName='Link' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);

                            // Finalized and Standard each come as a text field paired with an
                            // image URL field.
                            var finalizedField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='Finalized' DisplayName='Finalized' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);
                            var finalizedLinkField = docLibrary.Fields.AddFieldAsXml("<Field Type='URL' Name='FinalizedLink' Format='Image' DisplayName='FinalizedLink' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);

                            var standardField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='Standard' DisplayName='Standard' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);
                            var standardLinkField = docLibrary.Fields.AddFieldAsXml("<Field Type='URL' Name='StandardLink' Format='Image' DisplayName='StandardLink' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);

                            // Document Status and Creation Mode are plain text fields, shown only
                            // on the display form.
                            var documentStatusField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='DocumentStatus' DisplayName='Document Status' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);
                            var creationModeField = docLibrary.Fields.AddFieldAsXml("<Field Type='Text' Name='CreationMode' DisplayName='Creation Mode' ShowInDisplayForm='TRUE' ShowInNewForm='FALSE' ShowInEditForm='FALSE' />", true, AddFieldOptions.AddFieldInternalNameHint);

                            //Add Custom Actions
                            var customActions = docLibrary.UserCustomActions;
                            // "EditControlBlock" places the action in each item's context menu;
                            // Sequence 101 and 102 fix the order of the two entries.
                            var contactSummaryActionLink = customActions.Add();
                            contactSummaryActionLink.Location = "EditControlBlock";
                            contactSummaryActionLink.Sequence = 101;
                            contactSummaryActionLink.Title = "Contract Summary";
                            contactSummaryActionLink.Description = "Click to View Contract Summary";
                            // The {ItemId} and {ListId} tokens are left as literal text for
                            // SharePoint to replace with the clicked item's values. The URL is
                            // wrapped in OpenPopUpPage so the summary opens in a dialog.
                            contactSummaryActionLink.Url = "javascript:OpenPopUpPage('" + siteURL + "Contracts/ContractSummary?SPHostUrl=" + hostWebUrl + "&SPListItemId={ItemId}&SPListId={ListId}')";
                            contactSummaryActionLink.Update();

                            // The second menu entry navigates to the same page directly with
                            // Type=ViewContract instead of opening a dialog.
                            var contactRecordActionLink = customActions.Add();
                            contactRecordActionLink.Location = "EditControlBlock";
                            contactRecordActionLink.Sequence = 102;
                            contactRecordActionLink.Title = "View Contract Record";
                            contactRecordActionLink.Description = "Click to View Contract Record";
                            // siteURL already ends in "/", so "Contracts/..." is joined without an
                            // extra slash.
                            contactRecordActionLink.Url = siteURL + "Contracts/ContractSummary?SPHostUrl=" + hostWebUrl + "&SPListItemId={ItemId}&SPListId={ListId}&Type=ViewContract";
                            contactRecordActionLink.Update();

                            //Add Custom Ribbon
                            string ribbonCommandUI = @"<CommandUIExtension><CommandUIDefinitions>
                                                    <CommandUIDefinition Location=""Ribbon.Library.Groups._children"" >
                                                        <Group
                                                          Id=""Ribbon.aQura.Tab.Console""
                                                          Sequence=""61""
                                                          Title=""Contract Management""
                                                          Command=""Ribbon.aQura.Tab.Console""
                                                          Template=""Ribbon.aQura.ConsoleTemplate"">
                                                          <Controls Id=""Ribbon.aQura.Tab.Console.Controls"" >

<FlyoutAnchor
            Id=""Ribbon.Flyoutanchor""
            Sequence=""20""
            Alt=""Ribbon.Flyoutanchor.Controls.CPFlyout_ALT""
            LabelText=""Dashboard""
            PopulateDynamically=""false""
            PopulateOnlyOnce=""true""
            TemplateAlias=""Dashboard2""
            Image16by16=""{0}Content/Images/ribbon_Dashboard.png"" Image32by32=""{0}Content/Images/ribbon_Dashboard.png""
            ToolTipTitle=""Dashboard""
            ToolTipDescription=""Provides a simple visual answer to the question 'how good is this contract?'"">
            <Menu Id=""Ribbon.Flyoutanchor.Menu"">
              <MenuSection Id=""Ribbon.Flyoutanchor.Menu.MenuSection"">
                <Controls Id=""Ribbon.Flyoutanchor.Menu.MenuSection.Controls"">
                  <Button
                   Id=""Ribbon.Flyoutanchor.Menu.MenuSection.Controls.Button1""
                   Alt=""New Contract Record""
                   Sequence=""0""
                   Command=""Ribbon.Menu.NewContract""
                   ToolTipTitle=""New Contract Record""
                   ToolTipDescription=""Click this button to create New Contract Record.""
                   Image16by16=""{0}Content/Images/ribbon_NewContract.png"" 
                    Image16by16Top=""-16""
                    Image16by16Left=""-88""
                    Image32by32=""{0}Content/Images/ribbon_NewContract.png""
                    Image32by32Top=""-128""
                    Image32by32Left=""-448""
                   LabelText=""New Contract Record""
                   TemplateAlias=""o1""/>
                  <Button
                   Id=""Ribbon.Flyoutanchor.Menu.MenuSection.Controls.Button2""
                   Alt=""View Contract Records""
                   Sequence=""0""
                   Command=""Ribbon.Menu.ViewContracts""
                   ToolTipTitle=""View Contract Records""
                   ToolTipDescription=""Click this button to View Contract Records.""
                   Image16by16=""{0}Content/Images/ribbon_ViewContract.png"" 
                    Image16by16Top=""-16""
                    Image16by16Left=""-88""
                    Image32by32=""{0}Content/Images/ribbon_ViewContract.png""
                    Image32by32Top=""-128""
                    Image32by32Left=""-448""
                   LabelText=""View Contract Records""
                   TemplateAlias=""o1""/>
                  <Button
                   Id=""Ribbon.Flyoutanchor.Menu.MenuSection.Controls.Button2""
                   Alt=""Reports""
                   Sequence=""0""
                   Command=""Ribbon.Menu.Reports""
                   ToolTipTitle=""Reports""
                   ToolTipDescription=""Click this button to View Reports.""
                   Image16by16=""{0}Content/Images/ribbon_Reports.png"" 
                    Image16by16Top=""-16""
                    Image16by16Left=""-88""
                    Image32by32=""{0}Content/Images/ribbon_Reports.png""
                    Image32by32Top=""-128""
                    Image32by32Left=""-448""
                   LabelText=""Reports""
                   TemplateAlias=""o1""/>
                </Controls>
              </MenuSection>
            </Menu>
          </FlyoutAnchor>

                                                            
                                                            <Button
                                                                Id=""Ribbon.Library.Scorecard.Activity""
                                                                Command=""Ribbon.Activity""
                                                                Sequence=""21""            
                                                                LabelText=""Activity""
                                                                TemplateAlias=""Activity""
                                                                ToolTipTitle=""Activity""
                                                                Image16by16=""{0}Content/Images/ribbon_Activity.png"" Image32by32=""{0}Content/Images/ribbon_Activity.png""
                                                                ToolTipDescription=""List of contract related events or milestones.""/>
                                                            
                                                            <Button
                                                                Id=""Ribbon.Library.Scorecard.Alerts""
                                                                Command=""Ribbon.Alerts""
                                                                Sequence=""23""            
                                                                LabelText=""Alerts""
                                                                TemplateAlias=""Alerts""
                                                                ToolTipTitle=""Alerts""
                                                                Image16by16=""{0}Content/Images/ribbon_Alert.png"" Image32by32=""{0}Content/Images/ribbon_Alert.png""
                                                                ToolTipDescription=""Ensures to address contract activities such as renewals, expirations, and contract deliverable fulfillment.""/>
                                                            
                                                            <Button
                                                                Id=""Ribbon.Library.Scorecard.Search""
                                                                Command=""Ribbon.Search""
                                                                Sequence=""25""            
                                                                LabelText=""Contract Search""
                                                                TemplateAlias=""Search""
                                                                ToolTipTitle=""Search""
                                                                Image16by16=""{0}Content/Images/ribbon_Search.png"" Image32by32=""{0}Content/Images/ribbon_Search.png""
                                                                ToolTipDescription=""Search contract based on title, type, number, counterparty or status.""/>
                                        
                                                          </Controls>
                                                        </Group>
                                                      </CommandUIDefinition>
                                                     <CommandUIDefinition Location=""Ribbon.Templates._children"" >
                                                        <GroupTemplate Id=""Ribbon.aQura.ConsoleTemplate"">
                                                          <Layout Title=""aQuraLarge"" LayoutTitle=""aQuraLarge"">
                                                            <Section Alignment =""Top"" Type=""OneRow"">
                                                              <Row>
                                       
                                        <ControlRef DisplayMode =""Large"" TemplateAlias=""Dashboard2""/>
                                                                <ControlRef DisplayMode =""Large"" TemplateAlias=""Dashboard""/>
                                                                <ControlRef DisplayMode =""Large"" TemplateAlias=""Activity""/>
                                                                <ControlRef DisplayMode =""Large"" TemplateAlias=""Alerts""/>
                                                                <ControlRef DisplayMode =""Large"" TemplateAlias=""Search""/>
                                                              </Row>
                                                            </Section>
                                                          </Layout>
                                                        </GroupTemplate>
                                                      </CommandUIDefinition>
                                                      <CommandUIDefinition Location=""Ribbon.Library.Scaling._children"">
                                                        <MaxSize Id=""Ribbon.aQura.Tab.Console.Scaling.MaxSize"" Sequence=""35""
                                                                 GroupId=""Ribbon.aQura.Tab.Console"" Size=""aQuraLarge""/>
                                                      </CommandUIDefinition>
                                                    </CommandUIDefinitions>
                                                    <CommandUIHandlers>
                                                      
                                                      <CommandUIHandler
                                                        Command=""Ribbon.Activity""
                                                        CommandAction=""{0}Activity?SPHostUrl={1}"" />
                                                      
                                                      <CommandUIHandler
                                                        Command=""Ribbon.Alerts""
                                                        CommandAction=""{0}General/Alerts?SPHostUrl={1}"" />
                                                      
                                                      <CommandUIHandler
                                                        Command=""Ribbon.Search""
                                                        CommandAction=""{0}General/SearchResult?SPHostUrl={1}"" />
                                                      <CommandUIHandler
                                                        Command=""Ribbon.aQura.Tab.Console""
                                                        CommandAction=""{0}Alert?SPHostUrl={1}"" />

<CommandUIHandler
         Command=""Ribbon.Menu.NewContract""
         CommandAction=""{0}Contracts/CreateContract?SPHostUrl={1}""
         />
        <CommandUIHandler
         Command=""Ribbon.Menu.ViewContracts""
         CommandAction=""{0}Contracts?SPHostUrl={1}""
         />
        <CommandUIHandler
         Command=""Ribbon.Menu.Reports""
         CommandAction=""{0}Reports/ContractSummary?SPHostUrl={1}""
         />

                                                    </CommandUIHandlers></CommandUIExtension>";
                            // The ribbon XML is a composite format string: {0} becomes siteURL and
                            // {1} becomes hostWebUrl in image paths and command actions. Any
                            // literal brace added to the template has to be written as "{{" or
                            // "}}", or string.Format throws and the catch logs it.
                            var commandUIExtension = customActions.Add();
                            // "CommandUI.Ribbon.ListView" attaches the group to the ribbon shown
                            // on the library's list views.
                            commandUIExtension.Location = "CommandUI.Ribbon.ListView";
                            commandUIExtension.Sequence = 85;
                            commandUIExtension.Title = "Contract Management";
                            commandUIExtension.CommandUIExtension = string.Format(ribbonCommandUI, siteURL, hostWebUrl);
                            commandUIExtension.Update();

                            //Add Event Handlers

                            string remoteAppUrl = string.Format(siteURL + "Services/LibraryEvent.svc");

                            // All six receivers post to the same LibraryEvent.svc endpoint under
                            // siteURL and differ by event type, name and sequence number 1000 to
                            // 1005. Names are the event prefix plus the library name with spaces
                            // removed, so "Sales Contracts" gives
                            // "eContractsItemAddedSalesContracts". Only the ItemAdded receiver
                            // here is set to run synchronously.
                            EventReceiverDefinitionCreationInformation itemAdded = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemAdded,
                                ReceiverName = "eContractsItemAdded" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1000,
                                Synchronization = EventReceiverSynchronization.Synchronous
                            };

                            // The prefix here is "eContractsItemItemUpdated", and every receiver
                            // name starts with "eContractsItem", which is the text CheckDocLibrary
                            // searches for when it removes receivers.
                            EventReceiverDefinitionCreationInformation itemUpdated = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemUpdated,
                                ReceiverName = "eContractsItemItemUpdated" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1001
                            };

                            EventReceiverDefinitionCreationInformation itemUpdating = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemUpdating,
                                ReceiverName = "eContractsItemUpdating" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1002
                            };

                            EventReceiverDefinitionCreationInformation itemCheckedIn = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemCheckedIn,
                                ReceiverName = "eContractsItemCheckedIn" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1003
                            };


                            EventReceiverDefinitionCreationInformation itemCheckedOut = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemCheckedOut,
                                ReceiverName = "eContractsItemCheckedOut" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1004
                            };

                            EventReceiverDefinitionCreationInformation itemDeleting = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemDeleting,
                                ReceiverName = "eContractsItemDeleting" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1005
                            };

                            // Adding them to the collection only queues the registrations.
                            docLibrary.EventReceivers.Add(itemAdded);
                            docLibrary.EventReceivers.Add(itemUpdated);
                            docLibrary.EventReceivers.Add(itemUpdating);
                            docLibrary.EventReceivers.Add(itemCheckedIn);
                            docLibrary.EventReceivers.Add(itemCheckedOut);
                            docLibrary.EventReceivers.Add(itemDeleting);

                            // Sends the renamed field, the nine new fields, the three custom
                            // actions and the six receivers in one batch.
                            context.ExecuteQuery();


                            // This Update goes out with the load on the next lines.
                            docLibrary.Update();

                            //Load content type of the library
                            context.Load(docLibrary, c => c.EntityTypeName);
                            // EntityTypeName is not loaded by default on a new list, so it is
                            // requested explicitly before being read.
                            context.ExecuteQuery();

                            //get the content type name
                            contentTypeName = docLibrary.EntityTypeName;

                            // The entity type name encodes spaces as "_x0020_" and underscores as
                            // "_x005f_"; for example "Sales_x0020_Contracts" becomes "Sales
                            // Contracts".
                            contentTypeName = contentTypeName.Replace("_x0020_", " ").Replace("_x005f_", "_");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // The error log object is created lazily and then kept on the instance for later
                // failures.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Any exception from configuration, token, query or provisioning ends here and is
                // not rethrown, so callers see only the empty return value.
                objErrorLog.LogError(ex, "oAuthManager : CreateDocLibrary", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.o365APIs), Convert.ToString(LogType.Setup), libraryName, libraryDescription);
            }
            return contentTypeName;
        }

        /// <summary>
        /// Deletes the library with this exact title, but only when it reports zero items; a
        /// missing library or one with any items is left alone with no error.
        /// </summary>
        public void DeleteDocLibrary(string accountID, string libraryName)
        {          
            try
            {
                // Same site URL lookup as in CreateDocLibrary; the value is not used further in
                // this method.
                var siteURL = string.Empty;
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    siteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                siteURL = siteURL + "/";

                // The account and token setup follows the same order as CreateDocLibrary, with the
                // static TokenHelper credentials set before the token request.
                var accountEntity = GetAccountDetail(accountID);
                string hostWebUrl = accountEntity.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;
                var hostWebSPUri = new Uri(hostWebUrl);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, hostWebSPUri.Authority, TokenHelper.GetRealmFromTargetUrl(hostWebSPUri)).AccessToken;

                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(hostWebSPUri.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        Web web = context.Web;
                        var lists = web.Lists;
                        // Lists whose title differs from libraryName in any way, case or spacing
                        // included, are not matched.
                        var results = context.LoadQuery(lists.Where(list => list.Title == libraryName));
                        context.ExecuteQuery();
                        List library = results.FirstOrDefault();
                        // The ItemCount check keeps libraries holding documents from being
                        // removed; a library with one or more items stays in place.
                        if (library != null && library.ItemCount == 0)
                        {
                            
                            // DeleteObject only queues the deletion, and the ExecuteQuery that
                            // follows carries it out.
                            library.DeleteObject();
                            context.ExecuteQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged with the library name and swallowed, so the caller cannot
                // tell a failed deletion from a skipped one.
                objErrorLog.LogError(ex, "oAuthManager : DeleteDocLibrary", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.o365APIs), Convert.ToString(LogType.Setup), libraryName);
            }
           
        }

        /// <summary>
        /// Replaces the event receivers of an existing library: it deletes every receiver whose
        /// name contains "eContractsItem" and then registers the same six receivers that
        /// CreateDocLibrary adds. Nothing happens if no library has this exact title.
        /// </summary>
        public void CheckDocLibrary(string accountID, string libraryName)
        {
            try
            {
                //Get Account Details
                var accountEntity = GetAccountDetail(accountID);
                // The account lookup and token steps run before any library check, so a bad
                // account fails here and is logged.
                string hostWebUrl = accountEntity.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;
                var hostWebSPUri = new Uri(hostWebUrl);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, hostWebSPUri.Authority, TokenHelper.GetRealmFromTargetUrl(hostWebSPUri)).AccessToken;

                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(hostWebSPUri.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        Web web = context.Web;
                        var lists = web.Lists;
                        var results = context.LoadQuery(lists.Where(list => list.Title == libraryName));
                        context.ExecuteQuery();
                        List library = results.FirstOrDefault();
                        // The site URL is read only once a matching library is found, because only
                        // the receiver URLs below use it.
                        if (library != null)
                        {
                            var siteURL = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                siteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                            // As in CreateDocLibrary, the receivers point to siteURL plus
                            // "Services/LibraryEvent.svc".
                            siteURL = siteURL + "/";

                            //Get and delete the existing event receivers
                            EventReceiverDefinitionCollection eventReceivers = library.EventReceivers;
                            // The whole receiver collection is loaded so each receiver's name can
                            // be checked on the client.
                            context.Load(eventReceivers);
                            context.ExecuteQuery();
                            // i moves forward only past receivers that are kept. After a deletion
                            // the same index is read again, which relies on the loaded collection
                            // dropping the deleted entry, so the loop ends once every remaining
                            // receiver has been passed.
                            int i = 0;
                            while (eventReceivers.Count > i)
                            {
                                if (eventReceivers.Count == i)
                                    i--;
                                var item = eventReceivers[i];
                                // Any receiver name containing "eContractsItem" is removed,
                                // whether or not it ends with this library's name, so receivers
                                // registered under a library's earlier title go as well.
                                if (item.ReceiverName.Contains("eContractsItem"))
                                {
                                    // Each deletion is sent to the server at once, one round trip
                                    // per removed receiver.
                                    item.DeleteObject();
                                    context.ExecuteQuery();
                                }
                                else
                                {
                                    // A receiver without the prefix is skipped and kept.
                                    i++;
                                }

                            }


                            //Create new event receivers
                            string remoteAppUrl = string.Format(siteURL + "Services/LibraryEvent.svc");

                            // These six definitions match the ones in CreateDocLibrary in names,
                            // endpoint and sequence numbers, except that none of them is set to
                            // synchronous here.
                            EventReceiverDefinitionCreationInformation itemAdded = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemAdded,
                                ReceiverName = "eContractsItemAdded" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1000
                            };

                            EventReceiverDefinitionCreationInformation itemUpdated = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemUpdated,
                                ReceiverName = "eContractsItemItemUpdated" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1001
                            };

                            EventReceiverDefinitionCreationInformation itemUpdating = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemUpdating,
                                ReceiverName = "eContractsItemUpdating" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1002
                            };

                            EventReceiverDefinitionCreationInformation itemCheckedIn = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemCheckedIn,
                                ReceiverName = "eContractsItemCheckedIn" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1003
                            };


                            EventReceiverDefinitionCreationInformation itemCheckedOut = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemCheckedOut,
                                ReceiverName = "eContractsItemCheckedOut" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1004
                            };

                            EventReceiverDefinitionCreationInformation itemDeleting = new EventReceiverDefinitionCreationInformation
                            {
                                EventType = EventReceiverType.ItemDeleting,
                                ReceiverName = "eContractsItemDeleting" + libraryName.Replace(" ", ""),
                                ReceiverUrl = remoteAppUrl,
                                SequenceNumber = 1005
                            };

                            // Adding them after the deletions above means the library ends with
                            // exactly one receiver of each of these six names.
                            library.EventReceivers.Add(itemAdded);
                            library.EventReceivers.Add(itemUpdated);
                            library.EventReceivers.Add(itemUpdating);
                            library.EventReceivers.Add(itemCheckedIn);
                            library.EventReceivers.Add(itemCheckedOut);
                            library.EventReceivers.Add(itemDeleting);

                            // One round trip registers all six; if it fails, the old receivers are
                            // already gone and the failure is only logged.
                            context.ExecuteQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged with the account and library name and not rethrown, as in the other two
                // methods.
                objErrorLog.LogError(ex, "oAuthManager : CheckDocLibrary", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.o365APIs), Convert.ToString(LogType.Setup), libraryName);
            }

        }
    }
}
