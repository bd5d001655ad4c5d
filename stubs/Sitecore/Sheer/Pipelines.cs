// Stand-in for Sitecore's pipelines and Sheer client pipelines: processors run in order; a client
// pipeline whose step waits for a postback is kept in memory by ID and resumed by a later event.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
        public bool Aborted { get; private set; }

        public Hashtable CustomData { get; } = new Hashtable();

        public void AbortPipeline()
        {
            Aborted = true;
        }
    }

    public class Processor
    {
        public Processor(string name, object obj, string methodName)
        {
            Object = obj;
            MethodName = methodName;
        }

        public object Object { get; }
        public string MethodName { get; }

        public void Invoke(PipelineArgs args)
        {
            MethodInfo method = null;
            for (Type type = Object.GetType(); type != null && method == null; type = type.BaseType)
            {
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == MethodName && m.GetParameters().Length == 1);
            }
            if (method == null)
            {
                throw new MissingMethodException(Object.GetType().FullName, MethodName);
            }
            Call(method, Object, new object[] { args });
        }

        internal static void Call(MethodInfo method, object target, object[] values)
        {
            try
            {
                method.Invoke(method.IsStatic ? null : target, values);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public class Pipeline
    {
        private static readonly ConcurrentDictionary<string, Pipeline> Waiting = new ConcurrentDictionary<string, Pipeline>();

        private readonly List<Processor> _processors;
        private PipelineArgs _args;
        private int _index;

        public Pipeline(IEnumerable<Processor> processors)
        {
            _processors = processors.ToList();
        }

        public string ID { get; } = Guid.NewGuid().ToString("N");

        public void Start(PipelineArgs args)
        {
            _args = args;
            _index = 0;
            Run();
        }

        // Runs the waiting step again with IsPostBack and Result set (or the next step, when the
        // step asked not to run again). An unknown ID is ignored.
        internal static void Resume(string id, string result)
        {
            if (Waiting.TryRemove(id, out Pipeline pipeline))
            {
                var args = (ClientPipelineArgs)pipeline._args;
                args.IsPostBack = true;
                args.Result = result;
                pipeline.Run();
            }
        }

        private void Run()
        {
            ContinuationManager.Current.Push(_args);
            try
            {
                while (_index < _processors.Count && !_args.Aborted)
                {
                    var client = _args as ClientPipelineArgs;
                    if (client != null)
                    {
                        client.Waiting = false;
                    }
                    _processors[_index].Invoke(_args);
                    if (client != null && client.Waiting && !client.Aborted)
                    {
                        _index += client.RunAgain ? 0 : 1;
                        Waiting[ID] = this;
                        SheerResponse.SetPipeline(ID);
                        return;
                    }
                    _index++;
                }
            }
            finally
            {
                ContinuationManager.Current.Pop();
            }
        }
    }

    // Client pipelines and core pipelines are read from <processors> / <pipelines> in the config.
    public static class PipelineFactory
    {
        public static Pipeline GetPipeline(string name)
        {
            var processors = new List<Processor>();
            foreach (XmlElement node in Factory.GetConfigNodes("processors/" + name + "/processor|pipelines/" + name + "/processor"))
            {
                if (node.GetAttribute("mode") != "off")
                {
                    string method = node.GetAttribute("method");
                    object obj = Activator.CreateInstance(Factory.GetType(node.GetAttribute("type")));
                    processors.Add(new Processor(method, obj, method.Length == 0 ? "Process" : method));
                }
            }
            if (processors.Count == 0)
            {
                throw new InvalidOperationException("Could not find pipeline: " + name);
            }
            return new Pipeline(processors);
        }
    }
}

namespace Sitecore.Web.UI.Sheer
{
    public class ClientPipelineArgs : Sitecore.Pipelines.PipelineArgs
    {
        public ClientPipelineArgs()
            : this(null)
        {
        }

        public ClientPipelineArgs(NameValueCollection parameters)
        {
            Parameters = parameters == null ? new NameValueCollection() : new NameValueCollection(parameters);
        }

        public NameValueCollection Parameters { get; }

        public string Result { get; set; }

        public bool IsPostBack { get; set; }

        // The client answers "undefined" when a dialog closes without a value.
        public bool HasResult => !string.IsNullOrEmpty(Result) && Result != "undefined";

        internal bool Waiting { get; set; }

        internal bool RunAgain { get; set; }

        public void WaitForPostBack()
        {
            WaitForPostBack(true);
        }

        // With false, the postback resumes the pipeline at the next step instead of this one.
        public void WaitForPostBack(bool runAgain)
        {
            Waiting = true;
            RunAgain = runAgain;
        }
    }

    // The arguments of the pipelines running in this thread, innermost last.
    public class ContinuationManager
    {
        [ThreadStatic]
        private static ContinuationManager _current;

        private readonly Stack<Sitecore.Pipelines.PipelineArgs> _stack = new Stack<Sitecore.Pipelines.PipelineArgs>();

        public static ContinuationManager Current => _current ?? (_current = new ContinuationManager());

        public Sitecore.Pipelines.PipelineArgs CurrentArgs => _stack.Count > 0 ? _stack.Peek() : null;

        internal void Push(Sitecore.Pipelines.PipelineArgs args) => _stack.Push(args);

        internal void Pop() => _stack.Pop();
    }
}
