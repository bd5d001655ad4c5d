// Stand-in for Sitecore's workflow engine (Sitecore.Workflows, .Simple): workflows are read from
// the items: a "Workflow" item (field "Initial state") with "State" children (field "Final") that
// hold "Command" children (field "Next state"). An item's place is its __Workflow and
// __Workflow state fields.
using System;
using System.Linq;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Pipelines;
using Sitecore.Workflows;

namespace Sitecore
{
    public static partial class Context
    {
        public static WorkflowContext Workflow { get; } = new WorkflowContext();
    }
}

namespace Sitecore.Workflows
{
    public interface IWorkflowProvider
    {
        IWorkflow GetWorkflow(Item item);
        IWorkflow GetWorkflow(string workflowID);
    }

    public interface IWorkflow
    {
        string WorkflowID { get; }
        WorkflowState GetState(Item item);
        WorkflowCommand[] GetCommands(Item item);
        WorkflowResult Execute(string commandID, Item item, string comments, bool allowUI);
        void Start(Item item);
    }

    public class WorkflowState
    {
        public WorkflowState(string displayName, bool finalState)
        {
            DisplayName = displayName;
            FinalState = finalState;
        }

        public string DisplayName { get; }
        public bool FinalState { get; }
    }

    public class WorkflowCommand
    {
        public WorkflowCommand(string commandID, string displayName, string icon)
        {
            CommandID = commandID;
            DisplayName = displayName;
            Icon = icon;
        }

        public string CommandID { get; }
        public string DisplayName { get; }
        public string Icon { get; }
    }

    public class WorkflowResult
    {
        public WorkflowResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; }
        public string Message { get; }
    }

    public static class WorkflowFilterer
    {
        /// <summary>Keeps the commands whose command item exists, can be read and is not hidden.</summary>
        public static WorkflowCommand[] FilterVisibleCommands(WorkflowCommand[] commands, Item item)
        {
            return (commands ?? new WorkflowCommand[0]).Where(c =>
            {
                var commandItem = ID.IsID(c.CommandID) ? item.Database.GetItem(ID.Parse(c.CommandID)) : null;
                return commandItem != null && commandItem.Access.CanRead() && !commandItem.Appearance.Hidden;
            }).ToArray();
        }
    }

    public static class WorkflowUIHelper
    {
        /// <summary>Runs the command on the item version, then hands the changed item to the callback.</summary>
        public static void ExecuteCommand(ItemUri uri, string workflowID, string commandID, StringDictionary commentFields, Processor callback)
        {
            var database = Database.GetDatabase(uri.DatabaseName);
            var item = Database.GetItem(uri);
            var workflow = database?.WorkflowProvider.GetWorkflow(workflowID);
            if (item == null || workflow == null)
            {
                return;
            }
            var result = workflow.Execute(commandID, item, string.Empty, true);
            if (!result.Succeeded)
            {
                Web.UI.Sheer.SheerResponse.Alert(result.Message);
                return;
            }
            callback?.Invoke(new Simple.WorkflowPipelineArgs());
        }
    }

    public class WorkflowContext
    {
        /// <summary>
        /// Locks the item for editing; an item in a final state first gets a new version, which
        /// starts over in the workflow's initial state.
        /// </summary>
        public Item StartEditing(Item item)
        {
            var workflow = item.Database.WorkflowProvider.GetWorkflow(item);
            var state = workflow?.GetState(item);
            if (state != null && state.FinalState)
            {
                item = item.Versions.AddVersion();
                workflow.Start(item);
            }
            item.Locking.Lock();
            return item;
        }

        /// <summary>Copies the item with its subtree; every copied version under a workflow restarts in its initial state.</summary>
        public Item CopyItem(Item item, Item destination, string copyName)
        {
            var copy = item.CopyTo(destination, copyName);
            foreach (var version in new[] { copy }.Concat(copy.Axes.GetDescendants()).SelectMany(i => i.Versions.GetVersions(true)))
            {
                copy.Database.WorkflowProvider.GetWorkflow(version)?.Start(version);
            }
            return copy;
        }
    }
}

namespace Sitecore.Workflows.Simple
{
    public class WorkflowProvider : IWorkflowProvider
    {
        private readonly Database _database;

        public WorkflowProvider(Database database)
        {
            _database = database;
        }

        public IWorkflow GetWorkflow(Item item)
        {
            if (item == null) return null;
            return GetWorkflow(item[FieldIDs.Workflow]) ?? GetWorkflow(item["__Default workflow"]);
        }

        public IWorkflow GetWorkflow(string workflowID)
        {
            var item = ID.IsID(workflowID) ? _database.GetItem(ID.Parse(workflowID)) : null;
            return item != null && item.TemplateName == "Workflow" ? new Workflow(item) : null;
        }
    }

    public class Workflow : IWorkflow
    {
        private readonly Item _item;

        public Workflow(Item workflowItem)
        {
            _item = workflowItem;
        }

        public string WorkflowID => _item.ID.ToString();

        private Item GetStateItem(Item item)
        {
            var id = item[FieldIDs.WorkflowState];
            var state = ID.IsID(id) ? _item.Children[ID.Parse(id)] : null;
            return state != null && state.TemplateName == "State" ? state : null;
        }

        public WorkflowState GetState(Item item)
        {
            var state = GetStateItem(item);
            return state == null ? null : new WorkflowState(state.DisplayName, state["Final"] == "1");
        }

        public WorkflowCommand[] GetCommands(Item item)
        {
            var state = GetStateItem(item);
            return state == null ? new WorkflowCommand[0] : state.Children.Where(c => c.TemplateName == "Command")
                .Select(c => new WorkflowCommand(c.ID.ToString(), c.DisplayName, c.Appearance.Icon)).ToArray();
        }

        /// <summary>Moves the item version to the command's "Next state"; the command is given by its ID.</summary>
        public WorkflowResult Execute(string commandID, Item item, string comments, bool allowUI)
        {
            var state = GetStateItem(item);
            var command = state?.Children.FirstOrDefault(c => c.TemplateName == "Command" && c.ID.ToString().Equals(commandID, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                return new WorkflowResult(false, "The workflow command is not available in the item's current state.");
            }
            var next = command["Next state"];
            if (!ID.IsID(next) || _item.Children[ID.Parse(next)] == null)
            {
                return new WorkflowResult(false, "The workflow command has no valid next state.");
            }
            // Only the two workflow fields change here: the comments are dropped and no actions
            // run. Sitecore's workflow records the move, with its comments, in the workflow
            // history and runs the command's and the new state's actions.
            SetState(item, next);
            return new WorkflowResult(true, string.Empty);
        }

        public void Start(Item item)
        {
            var initial = _item["Initial state"];
            if (ID.IsID(initial))
            {
                SetState(item, initial);
            }
        }

        private void SetState(Item item, string stateID)
        {
            item.Editing.BeginEdit();
            item[FieldIDs.Workflow] = WorkflowID;
            item[FieldIDs.WorkflowState] = ID.Parse(stateID).ToString();
            item.Editing.EndEdit();
        }
    }

    public class WorkflowPipelineArgs : PipelineArgs
    {
    }
}
