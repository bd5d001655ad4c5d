// Stand-in for Sitecore's Sheer UI client page: first GET renders, an event POST (__ISEVENT=1)
// dispatches its message once after the page has loaded and answers the recorded commands as JSON.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework;

namespace Sitecore.Web.UI.Sheer
{
    public class ClientRequest
    {
        public ClientRequest(HttpRequest request)
        {
            Form = request == null ? new NameValueCollection() : request.Form;
        }

        public NameValueCollection Form { get; }

        public string Parameters => Form["__PARAMETERS"] ?? string.Empty;

        public string Source => Form["__SOURCE"] ?? string.Empty;

        public string Control => Form["__CONTROLID"] ?? Source;

        public string Pipeline => Form["__PIPELINE"] ?? string.Empty;

        public string Result => Form["__RESULT"];
    }

    public class ClientPage : Page
    {
        // Server properties live for the life of the process, per user and page path; a GET of the
        // page starts them afresh (a plain form post, e.g. an upload, keeps them).
        private static readonly ConcurrentDictionary<string, Hashtable> States = new ConcurrentDictionary<string, Hashtable>();

        private ClientRequest _request;
        private ClientResponse _response;
        private bool? _modified;

        private static HttpRequest CurrentRequest => HttpContext.Current?.Request;

        public ClientRequest ClientRequest => _request ?? (_request = new ClientRequest(CurrentRequest));

        public ClientResponse ClientResponse => _response ?? (_response = new ClientResponse());

        public bool IsEvent => ClientRequest.Form["__ISEVENT"] == "1";

        public bool Modified
        {
            get => _modified ?? ClientRequest.Form["__MODIFIED"] == "1";
            set
            {
                _modified = value;
                ClientResponse.SetModified(value);
            }
        }

        /// <summary>
        /// The state is keyed only by user and path, so two open copies of one page share it.
        /// Sitecore keeps server properties with each page instance's saved state.
        /// </summary>
        public Hashtable ServerProperties => States.GetOrAdd(StateKey, k => new Hashtable());

        private static string StateKey => (Sitecore.Context.User?.Name ?? string.Empty) + "|" + (CurrentRequest?.Path ?? string.Empty).ToLowerInvariant();

        public PipelineArgs CurrentPipelineArgs => ContinuationManager.Current.CurrentArgs;

        public Pipeline Start(string pipelineName, NameValueCollection parameters)
        {
            Pipeline pipeline = PipelineFactory.GetPipeline(pipelineName);
            pipeline.Start(new ClientPipelineArgs(parameters));
            return pipeline;
        }

        public Pipeline Start(object obj, string methodName) => Start(obj, methodName, new ClientPipelineArgs());

        public Pipeline Start(object obj, string methodName, NameValueCollection parameters) => Start(obj, methodName, new ClientPipelineArgs(parameters));

        public Pipeline Start(object obj, string methodName, ClientPipelineArgs args)
        {
            var pipeline = new Pipeline(new[] { new Processor(methodName, obj, methodName) });
            pipeline.Start(args);
            return pipeline;
        }

        public string GetClientEvent(string message)
        {
            return "javascript:return scForm.postEvent(this,event,'" + message + "')";
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            if (CurrentRequest?.HttpMethod == "GET")
            {
                States.TryRemove(StateKey, out _);
            }
        }

        // The page's view state is kept on the server beside its server properties, so an event
        // (which re-renders nothing) sees what earlier events of the page stored in it.
        protected override void OnInitComplete(EventArgs e)
        {
            base.OnInitComplete(e);
            if (IsEvent && ServerProperties["__viewstate"] is Hashtable saved)
            {
                foreach (DictionaryEntry entry in saved)
                {
                    ViewState[(string)entry.Key] = entry.Value;
                }
            }
        }

        protected override void OnSaveStateComplete(EventArgs e)
        {
            base.OnSaveStateComplete(e);
            ServerProperties["__viewstate"] = new Hashtable(ViewState.Keys.Cast<string>().ToDictionary(k => k, k => ViewState[k]));
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            if (!IsEvent)
            {
                return;
            }
            if (!string.IsNullOrEmpty(ClientRequest.Pipeline))
            {
                Pipeline.Resume(ClientRequest.Pipeline, ClientRequest.Result);
                return;
            }
            // The event handler runs as a one-step pipeline, so it may wait for a postback; on
            // resume the same message is dispatched again on the page of that request.
            var continuation = new EventContinuation { Message = ClientRequest.Parameters, Source = ClientRequest.Source };
            new Pipeline(new[] { new Processor("event", continuation, "Run") }).Start(new ClientPipelineArgs());
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!IsEvent)
            {
                base.Render(writer);
                return;
            }
            Response.ContentType = "application/json";
            writer.Write(ClientResponse.ToJson());
        }

        internal void Dispatch(string text, string source)
        {
            int paren = text.IndexOf('(');
            string name = (paren < 0 ? text : text.Substring(0, paren)).Trim();
            var controls = AllControls(this).ToList();
            if (name.IndexOf(':') < 0)
            {
                string[] args = paren < 0 ? new string[0] : SplitArguments(text.Substring(paren + 1).TrimEnd().TrimEnd(')'));
                if (name.Length > 0 && new Control[] { this }.Concat(controls).Any(c => InvokeMethod(c, name, args)))
                {
                    return;
                }
                // A button without a Click message posts "ID.Click" with itself as the source.
                source = string.IsNullOrEmpty(source) && name.EndsWith(".Click") ? name.Substring(0, name.Length - 6) : source;
                (controls.FirstOrDefault(c => !string.IsNullOrEmpty(source) && (c.ID == source || c.ClientID == source)) as IPostBackEventHandler)?.RaisePostBackEvent(text);
                return;
            }
            var message = new Message(text);
            var handler = this as IMessageHandler ?? controls.OfType<IMessageHandler>().FirstOrDefault();
            if (handler != null)
            {
                handler.HandleMessage(message);
            }
            else
            {
                Dispatcher.Dispatch(message, Dispatcher.GetItem(message));
            }
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                {
                    yield return grandChild;
                }
            }
        }

        private static string[] SplitArguments(string text)
        {
            var result = new List<string>();
            var current = new System.Text.StringBuilder();
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == ',')
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.ToString().Trim().Length > 0 || result.Count > 0)
            {
                result.Add(current.ToString().Trim());
            }
            return result.ToArray();
        }

        // Only methods declared below the ASP.NET framework types are event handlers.
        private static bool InvokeMethod(object target, string name, string[] args)
        {
            for (Type type = target.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
            {
                MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method != null)
                {
                    object[] values = method.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType)).ToArray();
                    Processor.Call(method, target, values);
                    return true;
                }
            }
            return false;
        }

        private class EventContinuation
        {
            public string Message;
            public string Source;

            public void Run(ClientPipelineArgs args)
            {
                Sitecore.Context.ClientPage.Dispatch(Message, Source);
            }
        }
    }
}

namespace Sitecore.Layouts
{
    public class PageContext
    {
        public Page Page => HttpContext.Current?.Handler as Page ?? Sitecore.Context.ClientPage;
    }
}

namespace Sitecore
{
    public static partial class Context
    {
        [ThreadStatic]
        private static Sitecore.Web.UI.Sheer.ClientPage _detachedPage;

        // The page handling the request; outside a client page (or outside a request) a detached
        // page collects the commands.
        public static Sitecore.Web.UI.Sheer.ClientPage ClientPage
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http?.Handler is Sitecore.Web.UI.Sheer.ClientPage page)
                {
                    return page;
                }
                if (http == null)
                {
                    return _detachedPage ?? (_detachedPage = new Sitecore.Web.UI.Sheer.ClientPage());
                }
                return (http.Items["sc_clientpage"] as Sitecore.Web.UI.Sheer.ClientPage) ?? (Sitecore.Web.UI.Sheer.ClientPage)(http.Items["sc_clientpage"] = new Sitecore.Web.UI.Sheer.ClientPage());
            }
        }

        public static Sitecore.Layouts.PageContext Page => new Sitecore.Layouts.PageContext();
    }

    public static partial class Client
    {
        public static Sitecore.Layouts.PageContext Page => Context.Page;
    }
}
