/*
 * Routes client requests to message processor classes found by reflection in the executing
 * assembly. The static constructor creates one instance of each concrete IMessageProcessor, with a
 * null view state, only to ask which field type IDs (editors only) and which event names it
 * handles. From these it fills two lookup tables; when two types claim the same key, the one
 * registered later wins. GetEditorForFieldType and DispatchMessage then create a fresh instance on
 * each call with the page's view state. Dispatch runs in a fixed order: load the editor from the
 * database, apply the decoded client value, then process the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Diagnostics;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    internal static class MessageProcessor
    {
        /// <summary>
        /// Maps a field type ID to an editor type. Both tables are filled once during static
        /// construction and are only read afterwards.
        /// </summary>
        private static Dictionary<ID, Type> _knownEditors;
        private static Dictionary<string, Type> _knownEventHandlers;

        static MessageProcessor()
        {
            _knownEditors = new Dictionary<ID, Type>();
            _knownEventHandlers = new Dictionary<string, Type>();
            LoadKnownMessageProcessors();
        }

        private static void LoadKnownMessageProcessors()
        {
            try
            {
                var knownProcessors = Assembly.GetExecutingAssembly().GetTypes().Where(t => typeof(IMessageProcessor).IsAssignableFrom(t) && !t.IsAbstract);
                foreach (var knownProcessor in knownProcessors)
                {
                    // Every processor type needs a constructor taking one argument that may be
                    // null. This probe instance is used only to read its supported IDs and events.
                    var processor = Activator.CreateInstance(knownProcessor, new object[] { null }) as IMessageProcessor;
                    if (processor is EditorBase)
                    {
                        foreach (var supportedId in ((EditorBase) processor).GetTypesForControl())
                        {
                            _knownEditors[supportedId] = knownProcessor;
                        }
                    }
                    foreach (var evt in processor.GetHandledEvents())
                    {
                        _knownEventHandlers[evt] = knownProcessor;
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Each loader exception is logged before the rethrow. Because this runs in the
                // static constructor, any later use of the class then fails with a
                // TypeInitializationException.
                foreach (var exception in ex.LoaderExceptions)
                {
                    Log.Error("Exception loading types:",exception,new object());
                }
                throw;
            }
        }

        internal static IMessageProcessor GetEditorForFieldType(ID fieldTypeID, StateBag viewState)
        {
            Type knownProcessor;
            if(_knownEditors.TryGetValue(fieldTypeID, out knownProcessor))
            {
                return Activator.CreateInstance(knownProcessor, new object[] {viewState}) as IMessageProcessor;
            }
            // Unknown field types fall back to DefaultEditor, labelled with the name of the field
            // type item in the core database.
            return new DefaultEditor(viewState) { FieldType = Database.GetDatabase("core").GetItem(fieldTypeID).Name };
        }

        internal static void DispatchMessage(ClientRequest requestMessage, StateBag viewState)
        {
            var frontEndEvent = new FrontEndEvent(requestMessage);
            Type handlerType;
            // Events with no registered handler are ignored without any error.
            if(_knownEventHandlers.TryGetValue(frontEndEvent.EventHandler, out handlerType))
            {
                var processor = Activator.CreateInstance(handlerType, new object[] { viewState }) as IMessageProcessor;

                // do generalized stuff first: populate editor from database
                if (processor is EditorBase)
                {
                    ((EditorBase)processor).PopulateEditorFromDatabase(frontEndEvent, requestMessage.Form["la"]);
                }

                // now get client value
                if ((processor is IClientValueProcessor) && frontEndEvent.HandlerParameters.AllKeys.Contains("value"))
                {
                    // The value arrives as base64-encoded UTF-8 text, e.g. "aGk=" decodes to "hi".
                    // Text that is not valid base64 makes Convert throw a FormatException.
                    var value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(frontEndEvent.HandlerParameters["value"]));
                    ((IClientValueProcessor) processor).SetValueFromClient(value);
                }

                // do the handling last, after updating state
                processor.ProcessEvent(frontEndEvent);
            }
        }
    }
}
