// Stand-in for Sitecore's event system (Sitecore.Events): Event.RaiseEvent calls the handlers that
// the configuration binds to the event name (<events><event name="item:saved"><handler
// type="Class, Assembly" method="OnItemSaved"/></event></events>), in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;

namespace Sitecore.Events
{
    public class SitecoreEventArgs : EventArgs
    {
        public SitecoreEventArgs(object[] parameters)
        {
            Parameters = parameters ?? new object[0];
        }

        public object[] Parameters { get; }
    }

    public static class Event
    {
        private static readonly Dictionary<string, object> Handlers = new Dictionary<string, object>();

        public static void RaiseEvent(string eventName, params object[] parameters)
        {
            // Handlers always run here. In Sitecore, RaiseEvent inside an EventDisabler scope
            // calls no handlers.
            var args = new SitecoreEventArgs(parameters);
            var handlers = Configuration.Factory.GetConfigNodes("events/event")
                .Where(e => string.Equals(e.GetAttribute("name"), eventName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(e => e.SelectNodes("handler").OfType<XmlElement>());
            foreach (var handler in handlers)
            {
                var typeName = handler.GetAttribute("type");
                var methodName = handler.GetAttribute("method");
                if (typeName.Length == 0 || methodName.Length == 0) continue;
                var target = GetHandler(typeName);
                var method = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method == null) throw new MissingMethodException(typeName, methodName);
                try
                {
                    method.Invoke(target, new object[] { null, args });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }

        public static object ExtractParameter(EventArgs args, int index)
        {
            var parameters = (args as SitecoreEventArgs)?.Parameters;
            return parameters != null && index >= 0 && index < parameters.Length ? parameters[index] : null;
        }

        private static object GetHandler(string typeName)
        {
            lock (Handlers)
            {
                object handler;
                if (!Handlers.TryGetValue(typeName, out handler))
                {
                    var type = Configuration.Factory.GetType(typeName);
                    Handlers[typeName] = handler = Activator.CreateInstance(type);
                }
                return handler;
            }
        }
    }
}
