// Stand-in for Sitecore's Sheer UI response: the commands that code asks for are recorded in
// order and answered to the client as a JSON array ([{"command":"Alert","value":"..."}, ...]).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web.UI;
using Newtonsoft.Json;

namespace Sitecore.Web.UI.Sheer
{
    public class ClientResponse
    {
        public List<Dictionary<string, object>> Commands { get; } = new List<Dictionary<string, object>>();

        public bool OutputEnabled { get; set; } = true;

        // Extra fields come as name/value pairs after the value.
        public void Add(string command, object value, params object[] fields)
        {
            if (!OutputEnabled)
            {
                return;
            }
            var entry = new Dictionary<string, object> { { "command", command } };
            if (value != null)
            {
                entry["value"] = value;
            }
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                if (fields[i + 1] != null)
                {
                    entry[(string)fields[i]] = fields[i + 1];
                }
            }
            Commands.Add(entry);
        }

        public string ToJson() => JsonConvert.SerializeObject(Commands);

        public void Alert(string text) => Add("Alert", text);

        public void Eval(string script) => Add("Eval", script);

        public void SetAttribute(string id, string name, string value) => Add("SetAttribute", value, "id", id, "name", name);

        public void SetDialogValue(string value) => Add("SetDialogValue", value);

        public void SetModified(bool value) => Add("SetModified", value);

        public void Timer(string message, int delay) => Add("Timer", message, "delay", delay);
    }

    /// <summary>
    /// The methods here return nothing, whereas Sitecore's own SheerResponse methods return the
    /// ClientCommand they add to the response.
    /// </summary>
    public static class SheerResponse
    {
        private static ClientResponse Current => Sitecore.Context.ClientPage.ClientResponse;

        public static void DisableOutput() => Current.OutputEnabled = false;

        public static void EnableOutput() => Current.OutputEnabled = true;

        public static void Alert(string text, params string[] parameters) => Current.Alert(parameters.Length > 0 ? string.Format(text, parameters) : text);

        public static void Confirm(string text) => Current.Add("Confirm", text);

        public static void Eval(string script) => Current.Eval(script);

        public static void Input(string text, string defaultValue, string header) => Current.Add("Input", text, "default", defaultValue, "header", header);

        public static void Input(string text, string defaultValue, string validation, string validationText, int maxLength, string header)
        {
            Current.Add("Input", text, "default", defaultValue, "validation", validation, "validationText", validationText, "maxLength", maxLength, "header", header);
        }

        public static void SetInnerHtml(string id, string html) => Current.Add("SetInnerHtml", html, "id", id);

        public static void SetOuterHtml(string id, string html) => Current.Add("SetOuterHtml", html, "id", id);

        public static void SetAttribute(string id, string name, string value) => Current.SetAttribute(id, name, value);

        public static void Insert(string id, string where, string html) => Current.Add("Insert", html, "id", id, "where", where);

        public static void Remove(string id) => Current.Add("Remove", null, "id", id);

        public static void Redraw() => Current.Add("Redraw", null);

        public static void SetModified(bool value) => Current.SetModified(value);

        public static void SetDialogValue(string value) => Current.SetDialogValue(value);

        public static void CloseWindow() => Current.Add("CloseWindow", null);

        public static void ClosePopups(bool value) => Current.Add("ClosePopups", value);

        // A pipeline is announced once per response, whether by its waiting step or its starter.
        public static void SetPipeline(string id)
        {
            if (!Current.Commands.Any(c => (string)c["command"] == "SetPipeline" && Equals(c["value"], id)))
            {
                Current.Add("SetPipeline", id);
            }
        }

        public static void ShowPopup(string id, string where, string html) => Current.Add("ShowPopup", html, "id", id, "where", where);

        public static void ShowContextMenu(string id, string where, Control menu)
        {
            var text = new StringWriter();
            menu.RenderControl(new HtmlTextWriter(text));
            Current.Add("ShowContextMenu", text.ToString(), "id", id, "where", where);
        }

        public static void ShowModalDialog(string url, bool response) => ShowModalDialog(new ModalDialogOptions(url) { Response = response });

        public static void ShowModalDialog(string url, string width, string height, string message, bool response)
        {
            ShowModalDialog(new ModalDialogOptions(url) { Width = width, Height = height, Message = message, Response = response });
        }

        public static void ShowModalDialog(ModalDialogOptions options)
        {
            Current.Add("ShowModalDialog", options.Url, "url", options.Url, "width", options.Width, "height", options.Height, "minWidth", options.MinWidth,
                "minHeight", options.MinHeight, "header", options.Header, "message", options.Message, "response", options.Response);
        }
    }

    public class ModalDialogOptions
    {
        public ModalDialogOptions(string url)
        {
            Url = url;
        }

        public string Url { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string MinWidth { get; set; }
        public string MinHeight { get; set; }
        public string Header { get; set; }
        public string Message { get; set; }
        public bool Response { get; set; }
    }

    public interface IMessageHandler
    {
        void HandleMessage(Message message);
    }

    // A client message "name(k=v,k2=v2)".
    public class Message
    {
        public Message(string text)
        {
            Text = text ?? string.Empty;
            int paren = Text.IndexOf('(');
            Name = (paren < 0 ? Text : Text.Substring(0, paren)).Trim();
            if (paren >= 0)
            {
                foreach (string pair in Text.Substring(paren + 1).TrimEnd().TrimEnd(')').Split(','))
                {
                    int equals = pair.IndexOf('=');
                    if (equals > 0)
                    {
                        Arguments[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1);
                    }
                }
            }
        }

        public string Text { get; }
        public string Name { get; }
        public NameValueCollection Arguments { get; } = new NameValueCollection();
        public bool CancelBubble { get; set; }
        public bool CancelDispatch { get; set; }

        public string this[string key] => Arguments[key];

        public override string ToString() => Text;
    }
}
