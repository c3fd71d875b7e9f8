/*
 * Exercises the workflow manager against table storage and the mail directory. xUnit builds a new
 * instance for each test, so every test gets a fresh account partition. The constructor seeds that
 * partition with five users, three alert templates and an empty settings row. The helpers add
 * contracts, start a workflow and return its single stored row, list the open tasks and act on one
 * user's open task. The tests then read back the workflow, task, stage, history and object rows
 * and search the mail files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class WorkflowManagerTests
    {
        /// <summary>
        /// A new 32-hex-character partition key for each test instance, so that rows written by
        /// other tests never appear in this test's queries.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly WorkflowManager.WorkflowManager manager = new WorkflowManager.WorkflowManager();
        readonly TableStorageHandler tables = new TableStorageHandler();
        /// <summary>
        /// Ten hex characters added to titles. All mail lands in one shared directory, so the tag
        /// is what ties a mail to this test.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 10);

        public WorkflowManagerTests()
        {
            // Under Mono, System.Web's first use outside a request (HtmlEncode in the notifications) swaps in a
            // configuration system that finds no settings, and the mail settings vanish: the scope makes that
            // swap and puts the application's configuration back.
            using (new WebRequestScope()) { }
            // Ini is the initiator in Start; Ann to Dan are the participants that the stages name.
            // All are in the office and have no delegate.
            foreach (string name in new[] { "Ini", "Ann", "Bob", "Cat", "Dan" })
                User(name);
            // These event names match the workflow types used below. Each template's title turns
            // into a subject such as "Contract Approval: Lease <tag>", which MailTo searches for.
            Alert("Contract Approval");
            Alert("Document Review");
            Alert("Task Assigned");
            // An empty settings row. Later tests overwrite it with their own rules, or delete it
            // to cover an account with no settings.
            manager.InsertOrUpdateWorkflowSettings(account, new WorkflowSettingsEntity());
        }

        /// <summary>
        /// For example, "Ann" in account "ab12…" gives "ann@ab12….test". The address is unique to
        /// this test, so a mail match cannot come from another test's users.
        /// </summary>
        string Email(string name) { return name.ToLower() + "@" + account + ".test"; }

        /// <summary>The mail to this user whose headers carry the text (the body is quoted-printable).</summary>
        string MailTo(string name, string text)
        {
            // Polls 50 times at 100 ms intervals, about five seconds in all, in case the mail file
            // appears only after the manager call returns. Gives null if nothing matches by then.
            for (int i = 0; i < 50; i++)
            {
                // Every file in the directory is read on each round. A mail matches only if it
                // contains both the text and this test's address for the user.
                string mail = Directory.GetFiles("/var/lib/econtracts365/mail").Select(File.ReadAllText).FirstOrDefault(m => m.Contains(text) && m.Contains(Email(name)));
                if (mail != null)
                    return mail;
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// The defaults mean present with no delegate. The delegation test passes "Yes" and a
        /// delegate name instead.
        /// </summary>
        void User(string name, string outOfOffice = "No", string delegateTo = "")
        {
            tables.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = name, EmailID = Email(name), OutOfOffice = outOfOffice, DelegateTo = delegateTo }, false);
        }

        void Alert(string eventName)
        {
            // The random row key lets several alert rows share the account partition.
            tables.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), EventName = eventName, Priority = "Medium", AlertTitle = eventName + ": {Item Title}", AlertText = "Hi {Send To}, please act on {Item Title}." }, false);
        }

        string Contract(string title, double value = 0)
        {
            string id = Guid.NewGuid().ToString("N");
            // "New" is checked later as the workflow's ObjectStatus. "Cat" is what the {Contract
            // Owner(s)} placeholder resolves to in the fallback-rule test.
            tables.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = id, ContractTitle = title, Status = "New", ContractValue = value, ContractManagers = "Cat" }, false);
            return id;
        }

        static WorkflowStage Stage(int id, string participants, string order = "Serial")
        {
            // Participants is a semicolon-separated list of user names; order is "Serial" or
            // "Parallel".
            return new WorkflowStage { StageID = id, StageTitle = "Stage " + id, Participants = participants, Order = order };
        }

        WorkflowEntity Start(string obj, string id, string type, params WorkflowStage[] stages)
        {
            // The start must succeed. Single then demands exactly one workflow for the object, so
            // a start that stored none or two would fail here.
            Assert.True(manager.StartWorkflow(account, new Workflow { Object = obj, ObjectID = id, ObjectTitle = type, WorkflowTitle = type + " " + tag, WorkflowType = type, Initiator = "Ini", CCs = "", Notes = "Please look", DurationPerTask = "3", AutoUpdateStatus = "Yes", WorkflowStage = stages }));
            return manager.GetWorkflowByObject(account, obj, id).Single();
        }

        WorkflowTaskEntity[] Open(WorkflowEntity workflow)
        {
            // Keeps only "In Progress" tasks, sorted by assignee, so that parallel stages compare
            // in a fixed order such as Ann, Bob.
            return manager.GetWorkflowTasks(account, workflow.RowKey, "", "In Progress").OrderBy(t => t.AssignTo).ToArray();
        }

        void Act(WorkflowEntity workflow, string user, string status, string to = "")
        {
            // Single fails unless the user has exactly one open task. The new holder goes into the
            // reassign argument for "Reassigned" or the last argument for "Escalated". The task
            // comment reads "<user> says <status>".
            string task = Open(workflow).Single(t => t.AssignTo == user).RowKey;
            manager.UpdateWorkflowTaskStatus(account, task, status, user + " says " + status, status == "Reassigned" ? to : "", "", "", status == "Escalated" ? to : "");
        }

        [Fact]
        public void ConfiguredWorkflowKeepsOneSettingsRowAndTheLastRulesSaved()
        {
            // Overwrites the row the constructor inserted rather than adding a second one.
            manager.InsertOrUpdateWorkflowSettings(account, new WorkflowSettingsEntity { WorkflowEnd = "Serial-When a Participant Rejects" });
            Assert.Equal("Serial-When a Participant Rejects", manager.GetWorkflowSettings(account).WorkflowEnd);
            // An account with no settings row gives null, not an empty row.
            Assert.Null(manager.GetWorkflowSettings(Guid.NewGuid().ToString("N")));

            // The first rule has no name and is stored as "Default". The second has a name but an
            // empty condition list.
            var config = new WorkflowConfiguration { WorkflowTitle = "NDA approval", WorkflowType = "Contract Approval", ContractArea = "Sales", BusinessArea = "Europe", IsDefault = "No", CreatedBy = "Ini",
                WorkflowRule = new[] { new WorkflowRule { TaskAssignment = "Serial", WorkflowPaticipant = new[] { new WorkflowPaticipant { StageTitle = "Legal", Participants = "Ann", Order = "Serial" } } },
                                       new WorkflowRule { RuleName = "Big", Operator = "Any", WorkflowCondition = new WorkflowCondition[0] } } };
            Assert.True(manager.SaveWorkflowConfiguration(account, config));
            WorkflowConfigurationsEntity saved = manager.GetWorkflowConfiguration(account, "Contract Approval", "Sales", "Europe").Single();
            Assert.Equal(new[] { "Default", "Big" }, manager.GetWorkflowRules(account, saved.RowKey).Select(r => r.RuleName));
            // Looks up rule "1" of the saved configuration; its participants XML must carry the
            // Legal stage's Ann.
            Assert.Contains("Ann", manager.GetWorkflowRuleDetail(account, saved.RowKey, "1").ParticipantsInXML);
            // The first workflow of a business area becomes its default.
            Assert.Equal(saved.RowKey, manager.GetDefaultWorkflow(account, "Contract Approval", "Sales", "Europe").RowKey);

            // Saving it again replaces its rules instead of adding to them.
            config.WorkflowID = saved.RowKey;
            // Keeps only the first rule. With WorkflowID set, the save reuses the configuration
            // row, so one rule and one configuration remain.
            config.WorkflowRule = config.WorkflowRule.Take(1).ToArray();
            Assert.True(manager.SaveWorkflowConfiguration(account, config));
            Assert.Single(manager.GetWorkflowRules(account, saved.RowKey));
            Assert.Single(manager.GetWorkflowConfiguration(account, "", "", ""));

            // Titles are unique per type, ignoring case; a workflow may keep its own title.
            Assert.True(manager.CheckWorkflowConfiguration(account, "contract approval", "nda APPROVAL", ""));
            // The check reports whether a title is taken. Passing the workflow's own row key
            // leaves it out of the comparison, so it may keep its title.
            Assert.False(manager.CheckWorkflowConfiguration(account, "Contract Approval", "NDA approval", saved.RowKey));
            // The same title under another workflow type is free.
            Assert.False(manager.CheckWorkflowConfiguration(account, "Document Review", "NDA approval", ""));

            Assert.True(manager.DeleteWorkflowConfiguration(account, saved.RowKey));
            // After deletion, the detail lookup gives null rather than an empty entity.
            Assert.Null(manager.GetWorkflowConfigurationDetail(account, saved.RowKey));
        }

        [Fact]
        public void RulesWhoseConditionsTheContractMeetsNameItsParticipants()
        {
            // A numeric condition on the contract's ContractValue, true when the value is greater
            // than 1000.
            var condition = new WorkflowCondition { FieldName = "Contract Value", FieldInternalName = "ContractValue", FieldType = "Number", Operator = "Greater Than", FieldValue = "1000", MapFieldType = "-", FieldBelongsTo = "Contract" };
            manager.SaveWorkflowConfiguration(account, new WorkflowConfiguration { WorkflowTitle = "Value check", WorkflowType = "Contract Approval", ContractArea = "Sales", BusinessArea = "Europe", IsDefault = "No",
                WorkflowRule = new[] { new WorkflowRule { IsDefault = "Yes", WorkflowPaticipant = new[] { new WorkflowPaticipant { StageTitle = "Owner", Participants = "{Contract Owner(s)}", Order = "Serial" } } },
                                       new WorkflowRule { RuleName = "Big", Operator = "Only when all conditions are met", WorkflowCondition = new[] { condition }, WorkflowPaticipant = new[] { new WorkflowPaticipant { StageTitle = "Board", Participants = "Dan", Order = "Serial" } } } } });

            // 5000 > 1000, so only "Big" is returned. It carries Dan from its own stage and the
            // configuration's title.
            WorkflowRulesEntity big = manager.GetEvaluatedRules(account, "Contract Approval", "Sales", "Europe", Contract("Big deal", 5000)).Single();
            Assert.Equal("Big", big.RuleName);
            Assert.Contains("Dan", big.ParticipantsInXML);
            Assert.Equal("Value check", big.WorkflowTitle);

            // No rule matches a small contract: the first rule is the fallback, its placeholders filled from the contract.
            WorkflowRulesEntity fallback = manager.GetEvaluatedRules(account, "Contract Approval", "Sales", "Europe", Contract("Small deal", 10)).Single();
            // Value 10 fails the "Greater Than 1000" condition, so the unnamed first rule comes
            // back as "Default".
            Assert.Equal("Default", fallback.RuleName);
            // ">Cat<" shows the placeholder was replaced by Cat, the ContractManagers value that
            // Contract() wrote, as a whole element value.
            Assert.Contains(">Cat<", fallback.ParticipantsInXML);

            // An object ID with no row gives an empty list, not the fallback rule.
            Assert.Empty(manager.GetEvaluatedRules(account, "Contract Approval", "Sales", "Europe", "missing"));
        }

        [Fact]
        public void AnEqualToRuleOnAUserFieldMatchesWholeNamesOnly()
        {
            // "Joanne; Bob" contains the letters of "Ann" once case is ignored, but not as a whole
            // name. Only the second contract should match "Ann's".
            AnnsRule("Contract Approval", "ContractManagers", "Contract");
            string joanne = Guid.NewGuid().ToString("N"), ann = Guid.NewGuid().ToString("N");
            OwnedByJoanneAndAnn(joanne, ann);

            Assert.Equal("Default", manager.GetEvaluatedRules(account, "Contract Approval", "Sales", "Europe", joanne).Single().RuleName);
            Assert.Equal("Ann's", manager.GetEvaluatedRules(account, "Contract Approval", "Sales", "Europe", ann).Single().RuleName);
        }

        /// <summary>A workflow of this type whose rule "Ann's" asks that the user field name Ann; its default rule names Cat.</summary>
        void AnnsRule(string type, string field, string belongsTo)
        {
            // An "Equal To" condition on a user field; FieldBelongsTo names the record the field
            // is read from. The default rule's stage names Cat; the "Ann's" rule's stage names
            // Ann.
            var condition = new WorkflowCondition { FieldName = field, FieldInternalName = field, FieldType = "String", Operator = "Equal To", FieldValue = "Ann", MapFieldType = "User", FieldBelongsTo = belongsTo };
            manager.SaveWorkflowConfiguration(account, new WorkflowConfiguration { WorkflowTitle = type + " check", WorkflowType = type, ContractArea = "Sales", BusinessArea = "Europe", IsDefault = "No",
                WorkflowRule = new[] { new WorkflowRule { IsDefault = "Yes", WorkflowPaticipant = new[] { new WorkflowPaticipant { StageTitle = "Owner", Participants = "Cat", Order = "Serial" } } },
                                       new WorkflowRule { RuleName = "Ann's", Operator = "Only when all conditions are met", WorkflowCondition = new[] { condition }, WorkflowPaticipant = new[] { new WorkflowPaticipant { StageTitle = "Ann", Participants = "Ann", Order = "Serial" } } } } });
        }

        /// <summary>Two contracts: the first owned by Joanne and Bob, the second by Bob and Ann.</summary>
        void OwnedByJoanneAndAnn(string joanne, string ann)
        {
            // The two contracts differ only in whether Ann appears as a whole name in the
            // semicolon-separated list.
            tables.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = joanne, ContractTitle = "Joanne's", ContractManagers = "Joanne; Bob" }, false);
            tables.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = ann, ContractTitle = "Ann's", ContractManagers = "Bob; Ann" }, false);
        }

        [Fact]
        public void AnEqualToRuleOnARequestUserFieldMatchesWholeNamesOnly()
        {
            // The same rule shape read from a request's Approvers rather than a contract's
            // ContractManagers.
            AnnsRule("Request Approval", "Approvers", "Request");
            string joanne = Guid.NewGuid().ToString("N"), ann = Guid.NewGuid().ToString("N");
            tables.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = joanne, RequestTitle = "Joanne's", Approvers = "Joanne; Bob" }, false);
            tables.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = ann, RequestTitle = "Ann's", Approvers = "Bob; Ann" }, false);

            Assert.Equal("Default", manager.GetEvaluatedRules(account, "Request Approval", "Sales", "Europe", joanne).Single().RuleName);
            Assert.Equal("Ann's", manager.GetEvaluatedRules(account, "Request Approval", "Sales", "Europe", ann).Single().RuleName);
        }

        [Fact]
        public void AnEqualToRuleOnTheUserFieldOfADocumentsContractMatchesWholeNamesOnly()
        {
            AnnsRule("Document Review", "ContractManagers", "Contract");
            string joanne = Guid.NewGuid().ToString("N"), ann = Guid.NewGuid().ToString("N");
            OwnedByJoanneAndAnn(joanne, ann);
            // The documents point at the contracts through ContractID. The rule's field belongs to
            // Contract, so evaluation must follow the document to its contract. The "d" prefix
            // keeps the document keys apart from the contract keys.
            tables.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = "d" + joanne, ContractID = joanne }, false);
            tables.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = "d" + ann, ContractID = ann }, false);

            Assert.Equal("Default", manager.GetEvaluatedRules(account, "Document Review", "Sales", "Europe", "d" + joanne).Single().RuleName);
            Assert.Equal("Ann's", manager.GetEvaluatedRules(account, "Document Review", "Sales", "Europe", "d" + ann).Single().RuleName);
        }

        [Fact]
        public void AnEqualToRuleOnTheUserFieldOfAnAmendmentsContractMatchesWholeNamesOnly()
        {
            AnnsRule("Amendment Approval", "ContractManagers", "Contract");
            string joanne = Guid.NewGuid().ToString("N"), ann = Guid.NewGuid().ToString("N");
            OwnedByJoanneAndAnn(joanne, ann);
            // As with documents, but for amendments, with an "a" prefix on the keys.
            tables.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "a" + joanne, ContractID = joanne }, false);
            tables.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "a" + ann, ContractID = ann }, false);

            Assert.Equal("Default", manager.GetEvaluatedRules(account, "Amendment Approval", "Sales", "Europe", "a" + joanne).Single().RuleName);
            Assert.Equal("Ann's", manager.GetEvaluatedRules(account, "Amendment Approval", "Sales", "Europe", "a" + ann).Single().RuleName);
        }

        [Fact]
        public void FilteredWorkflowsAndTasksComeAPageAtATime()
        {
            // Titles are inserted out of order, so the result depends on the sort rather than on
            // insertion order.
            foreach (string title in new[] { "B", "C", "A" })
            {
                tables.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), WorkflowTitle = title, Initiator = "Ini" }, false);
                tables.InsertItem("WorkflowTasks", new WorkflowTaskEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), TaskTitle = title, AssignTo = "Ann" }, false);
            }

            // Sorted ascending, the order is A, B, C. With two rows per page, the second page
            // holds only C. The same holds for the user's tasks on the next line.
            Assert.Equal(new[] { "C" }, manager.GetFilteredWorkflows(account, "Ini", "", "", "WorkflowTitle", "ASC", 2, 2).Select(w => w.WorkflowTitle));
            Assert.Equal(new[] { "C" }, manager.GetFilteredUserTasks(account, "Ann", "", "", "TaskTitle", "ASC", 2, 2).Select(t => t.TaskTitle));
        }

        [Fact]
        public void ContractApprovalStartsWithTheFirstSerialParticipantAndTellsThem()
        {
            string contract = Contract("Lease " + tag);
            // Two stages. The first is serial, so only its first participant gets a task at the
            // start.
            WorkflowEntity workflow = Start("Contracts", contract, "Contract Approval", Stage(1, "Ann; Bob"), Stage(2, "Cat"));

            Assert.Equal("In Progress", workflow.Status);
            // The participants of all stages are joined in stage order.
            Assert.Equal("Ann; Bob; Cat", workflow.Participants);
            // ObjectStatus keeps the contract's status from before the start, while the contract
            // row itself moves to "Awaiting Approval".
            Assert.Equal("New", workflow.ObjectStatus);
            Assert.Equal(new[] { "Ann" }, Open(workflow).Select(t => t.AssignTo));
            // Stages are sorted by StageID: the first is running and the second waits.
            Assert.Equal(new[] { "In Progress", "Not Started" }, manager.GetWorkflowStages(account, workflow.RowKey, "").OrderBy(s => s.StageID).Select(s => s.Status));
            Assert.Contains(manager.GetWorkflowHistory(account, workflow.RowKey), h => h.Title == "Ini started Workflow");

            ContractsEntity stored = manager.GetContractDetails(account, contract);
            Assert.Equal("Awaiting Approval", stored.Status);
            Assert.Equal("Ann; Bob; Cat", stored.Approvers);
            // Participants receive write access to the contract.
            Assert.Contains("Ann", stored.ReadWritePermissions);

            // The subject comes from the "Contract Approval" template, with the contract title
            // filled in.
            Assert.NotNull(MailTo("Ann", "Contract Approval: Lease " + tag));
            // The initiator gets a separate "is Started" notice.
            Assert.NotNull(MailTo("Ini", "Contract Approval of Lease " + tag + " is Started"));
        }

        [Fact]
        public void ApprovalsWalkTheStagesInOrderUntilTheWorkflowCompletes()
        {
            WorkflowEntity workflow = Start("Contracts", Contract("Supply " + tag), "Contract Approval", Stage(1, "Ann; Bob"), Stage(2, "Cat"));

            // Each approval in the serial stage opens the next participant's task. After Bob,
            // stage 1 completes and stage 2 opens Cat's task.
            Act(workflow, "Ann", "Approved");
            Assert.Equal(new[] { "Bob" }, Open(workflow).Select(t => t.AssignTo));
            Act(workflow, "Bob", "Approved");
            Assert.Equal(new[] { "Cat" }, Open(workflow).Select(t => t.AssignTo));
            Assert.Equal(new[] { "Completed", "In Progress" }, manager.GetWorkflowStages(account, workflow.RowKey, "").OrderBy(s => s.StageID).Select(s => s.Status));
            Act(workflow, "Cat", "Approved");

            Assert.Empty(Open(workflow));
            Assert.Equal("Completed", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
            // One approved task per participant; the last approval leaves no open task and
            // completes the workflow.
            Assert.Equal(3, manager.GetWorkflowTasks(account, workflow.RowKey, "", "Approved").Count());
            // History is sorted alphabetically here, so the check covers which entries exist, not
            // their order.
            Assert.Equal(new[] { "Ann approved", "Bob approved", "Cat approved", "Ini started Workflow" },
                manager.GetWorkflowHistory(account, workflow.RowKey).Select(h => h.Title).OrderBy(t => t));
        }

        [Fact]
        public void ParallelStageWaitsForEveryParticipant()
        {
            // A parallel stage opens a task for every participant at once.
            WorkflowEntity workflow = Start("Contracts", Contract("Joint " + tag), "Contract Approval", Stage(1, "Ann; Bob", "Parallel"));
            Assert.Equal(new[] { "Ann", "Bob" }, Open(workflow).Select(t => t.AssignTo));

            // Bob acts first, showing that the stage waits for every task regardless of order.
            Act(workflow, "Bob", "Approved");
            Assert.Equal("In Progress", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
            Act(workflow, "Ann", "Approved");
            Assert.Equal("Completed", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
        }

        [Fact]
        public void RejectionStopsTheWorkflowOnlyWhereTheSettingsSaySo()
        {
            WorkflowEntity goesOn = Start("Contracts", Contract("Loan " + tag), "Contract Approval", Stage(1, "Ann; Bob"));
            // With the constructor's empty settings, a rejection does not end a serial stage:
            // Bob's task opens as after an approval.
            Act(goesOn, "Ann", "Rejected");
            Assert.Equal(new[] { "Bob" }, Open(goesOn).Select(t => t.AssignTo));

            // This setting makes a rejection in a serial stage stop the workflow and close the
            // remaining tasks.
            manager.InsertOrUpdateWorkflowSettings(account, new WorkflowSettingsEntity { WorkflowEnd = "Serial-When a Participant Rejects" });
            WorkflowEntity stops = Start("Contracts", Contract("Bond " + tag), "Contract Approval", Stage(1, "Ann; Bob"));
            Act(stops, "Ann", "Rejected");
            Assert.Empty(Open(stops));
            Assert.Equal("Stopped", manager.GetWorkflowDetail(account, stops.RowKey).Status);
            // The history title joins the rejection and the stop with "~".
            Assert.Contains(manager.GetWorkflowHistory(account, stops.RowKey), h => h.Title == "Ann rejected~Workflow stopped");
        }

        [Fact]
        public void RequestApprovalMarksTheRequestAndTellsTheApprover()
        {
            string request = Guid.NewGuid().ToString("N");
            tables.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = request, RequestTitle = "Laptops " + tag, Status = "New" }, false);

            // A request workflow; the request's status and approvers are updated just as a
            // contract's are.
            WorkflowEntity workflow = Start("Requests", request, "Request Approval", Stage(1, "Bob"));

            Assert.Equal(new[] { "Bob" }, Open(workflow).Select(t => t.AssignTo));
            RequestEntity stored = manager.GetRequestDetails(account, request, "");
            Assert.Equal("Awaiting Approval", stored.Status);
            Assert.Equal("Bob", stored.Approvers);
            // The request's mail uses the "Task Assigned" template, with the request title filled
            // in.
            Assert.NotNull(MailTo("Bob", "Task Assigned: Laptops " + tag));
        }

        [Fact]
        public void DocumentReviewMarksTheDocumentAndTellsTheReviewer()
        {
            string document = Guid.NewGuid().ToString("N");
            tables.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = document, DocumentName = "Terms " + tag + ".pdf", DocumentUrl = "https://host.test/Contract Documents/Terms.pdf", DocumentStatus = "Draft" }, false);

            WorkflowEntity workflow = Start("Documents", document, "Document Review", Stage(1, "Cat"));

            Assert.Equal(new[] { "Cat" }, Open(workflow).Select(t => t.AssignTo));
            // ObjectStatus holds the document's status from before the start, "Draft".
            Assert.Equal("Draft", workflow.ObjectStatus);
            DocumentEntity stored = new DocumentManager.DocumentManager().GetDocumentDetails(account, document);
            Assert.Equal("Awaiting Review", stored.DocumentStatus);
            Assert.Equal("Cat", stored.Reviewers);
            // The subject carries the document name, extension included.
            Assert.NotNull(MailTo("Cat", "Document Review: Terms " + tag + ".pdf"));

            // "Reviewed" completes a review task the way "Approved" completes an approval.
            Act(workflow, "Cat", "Reviewed");
            Assert.Equal("Completed", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
        }

        [Fact]
        public void TaskOfAnAbsentParticipantGoesToTheirDelegate()
        {
            // Eve is out of office with Dan as delegate. The setting tells the manager to hand her
            // tasks to the delegate.
            User("Eve", outOfOffice: "Yes", delegateTo: "Dan");
            manager.InsertOrUpdateWorkflowSettings(account, new WorkflowSettingsEntity { TaskOutOfOffice = "Reassign to Delegated User" });

            WorkflowEntity workflow = Start("Contracts", Contract("Rent " + tag), "Contract Approval", Stage(1, "Eve"));

            // Eve's task stays with status "Delegated". Dan's open task links back to it through
            // DelegatedTaskID, and Dan is added to the participants.
            WorkflowTaskEntity delegated = manager.GetWorkflowTasks(account, workflow.RowKey, "", "Delegated").Single();
            WorkflowTaskEntity open = Open(workflow).Single();
            Assert.Equal("Eve", delegated.AssignTo);
            Assert.Equal("Dan", open.AssignTo);
            Assert.Equal(delegated.RowKey, open.DelegatedTaskID);
            Assert.Equal("Eve; Dan", manager.GetWorkflowDetail(account, workflow.RowKey).Participants);
            Assert.NotNull(MailTo("Dan", "Contract Approval: Rent " + tag));

            // The delegate's approval finishes Eve's place in the stage.
            Act(workflow, "Dan", "Approved");
            Assert.Equal("Completed", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
        }

        [Fact]
        public void ReassignedOrEscalatedTaskMovesToTheNewHolderWhoseApprovalCounts()
        {
            WorkflowEntity workflow = Start("Contracts", Contract("Hire " + tag), "Contract Approval", Stage(1, "Ann; Bob"));

            // Ann's task becomes "Reassigned". Cat's new task has type "Reassign" and points back
            // through ReassignTaskID.
            Act(workflow, "Ann", "Reassigned", "Cat");
            WorkflowTaskEntity reassigned = Open(workflow).Single();
            Assert.Equal("Cat", reassigned.AssignTo);
            Assert.Equal("Reassign", reassigned.TaskType);
            Assert.Equal("Reassigned", manager.GetTaskDetails(account, reassigned.ReassignTaskID).Status);

            // Escalation works the same way, giving a task of type "Escalate" to Dan.
            Act(workflow, "Cat", "Escalated", "Dan");
            WorkflowTaskEntity escalated = Open(workflow).Single();
            Assert.Equal("Dan", escalated.AssignTo);
            Assert.Equal("Escalate", escalated.TaskType);
            // Each new holder is added to the end of the participants list.
            Assert.Equal("Ann; Bob; Cat; Dan", manager.GetWorkflowDetail(account, workflow.RowKey).Participants);
            Assert.Contains(manager.GetWorkflowHistory(account, workflow.RowKey), h => h.Title == "Task reassigned from Ann to Cat");
            Assert.Contains(manager.GetWorkflowHistory(account, workflow.RowKey), h => h.Title == "Task escalated from Cat to Dan");
            Assert.NotNull(MailTo("Dan", "Contract Approval: Hire " + tag));

            // Dan's approval stands for Ann's place: the stage moves on to Bob.
            Act(workflow, "Dan", "Approved");
            // Dan's task stands in for Ann's original place, so his approval moves the serial
            // stage on to Bob.
            Assert.Equal(new[] { "Bob" }, Open(workflow).Select(t => t.AssignTo));
        }

        [Fact]
        public void ApprovalsGoOnWhenTheAccountHasNoWorkflowSettings()
        {
            // Deletes the settings row the constructor created, so the task actions below run with
            // no settings at all.
            tables.Delete("WorkflowSettings", manager.GetWorkflowSettings(account));
            string contract = Contract("Deed " + tag);
            WorkflowEntity workflow = Start("Contracts", contract, "Contract Approval", Stage(1, "Ann; Bob"));

            Act(workflow, "Ann", "Approved");
            Assert.Equal(new[] { "Bob" }, Open(workflow).Select(t => t.AssignTo));
            Act(workflow, "Bob", "Approved");
            Assert.Equal("Completed", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
            // Completing the approval marks the contract "Approved".
            Assert.Equal("Approved", manager.GetContractDetails(account, contract).Status);
        }

        [Fact]
        public void RenewalApprovalWithARejectionDoesNotRenewTheContract()
        {
            string contract = Contract("Hosting " + tag);
            var contracts = new ContractManager.ContractManager();
            // Manual renewal settings with an end date and next renewal date a year ahead, saved
            // before the renewal workflow starts.
            contracts.UpdateorInsertRenewalSettings(account, new ContractRenewalEntity { ContractID = contract, RenewalType = "Manual", EndDate = DateTime.UtcNow.AddYears(1), NextRenewalDate = DateTime.UtcNow.AddYears(1), ModifiedBy = "Ini" });
            WorkflowEntity workflow = Start("Contracts", contract, "Renewal Approval", Stage(1, "Ann; Bob"));

            // Under default settings the rejection does not stop the stage, so Bob still acts and
            // the workflow finishes.
            Act(workflow, "Ann", "Rejected");
            Act(workflow, "Bob", "Approved");

            ContractsEntity stored = manager.GetContractDetails(account, contract);
            // The workflow is recorded as run, but a rejection means the contract is not renewed:
            // no renewal flag, no date and no history row.
            Assert.Equal("Renewed", stored.RenewWorkflow);
            Assert.NotEqual("Yes", stored.IsRenewed);
            Assert.Null(stored.RenewalDate);
            Assert.Empty(contracts.GetContractRenewalHistory(account, contract));
        }

        [Fact]
        public void ReviewOfTwoDocumentsOfAContractStartsAndStops()
        {
            string contract = Contract("Lease " + tag);
            string[] documents = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
            // Both documents belong to the same contract and are primary.
            foreach (string document in documents)
                tables.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = document, ContractID = contract, IsPrimary = "Yes", DocumentName = document + ".pdf", DocumentUrl = "https://host.test/Contract Documents/" + document + ".pdf", DocumentStatus = "Draft" }, false);

            // Both document IDs are joined with ";" into one object ID.
            WorkflowEntity workflow = Start("Documents", string.Join(";", documents), "Document Review", Stage(1, "Cat"));
            Assert.Equal(new[] { "Cat" }, Open(workflow).Select(t => t.AssignTo));
            // Starting the review moves the contract itself to "Awaiting Review".
            Assert.Equal("Awaiting Review", manager.GetContractDetails(account, contract).Status);

            // Stopping takes a reason and the user who stops; the workflow status becomes
            // "Stopped".
            Assert.True(manager.StopWorkflow(account, workflow.RowKey, "Not needed", "Ini"));
            Assert.Equal("Stopped", manager.GetWorkflowDetail(account, workflow.RowKey).Status);
            // The contract is saved under its own ID, not under the reviewed documents' IDs.
            Assert.Null(manager.GetContractDetails(account, workflow.ObjectID));
        }
    }
}
