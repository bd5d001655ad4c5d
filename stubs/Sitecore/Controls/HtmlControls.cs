// Stand-in for Sitecore's Sheer HTML controls (Sitecore.Web.UI.HtmlControls): plain server controls
// that render HTML with their IDs, read their posted values and, during a Sheer event, push changes
// made in code to the client through SheerResponse.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.UI;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Web.UI.HtmlControls
{
    public class Control : System.Web.UI.Control
    {
        private string _value;
        private bool _valueSetInCode;

        protected bool Tracking { get; private set; }

        public string Class { get; set; }

        public string Style { get; set; }

        public bool Disabled { get; set; }

        public virtual string Value
        {
            get => !_valueSetInCode && IsPost && PostedValue != null ? PostedValue : _value ?? string.Empty;
            set
            {
                _value = value;
                _valueSetInCode = Tracking;
                Update("value", value);
            }
        }

        public static string GetUniqueID(string prefix) => prefix + Sitecore.Data.ID.NewID.ToShortID();

        protected static bool IsPost => HttpContext.Current?.Request.HttpMethod == "POST";

        protected string PostedValue => string.IsNullOrEmpty(ID) ? null : HttpContext.Current?.Request.Form[ID];

        protected static bool IsEvent => Sitecore.Context.ClientPage.IsEvent;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Tracking = true;
        }

        /// <summary>During an event, a change made in code is sent to the client element.</summary>
        protected void Update(string attribute, string value)
        {
            if (Tracking && IsEvent && !string.IsNullOrEmpty(ID))
            {
                SheerResponse.SetAttribute(ID, attribute, value);
            }
        }

        protected void AddAttributes(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(ID)) writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            if (!string.IsNullOrEmpty(Class)) writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            if (!string.IsNullOrEmpty(Style)) writer.AddAttribute(HtmlTextWriterAttribute.Style, Style);
            if (Disabled) writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            RenderChildren(writer);
            writer.RenderEndTag();
        }

        public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection) => false;

        public virtual void RaisePostDataChangedEvent()
        {
        }

        public string RenderAsText()
        {
            var sw = new StringWriter();
            using (var writer = new HtmlTextWriter(sw))
            {
                RenderControl(writer);
            }
            return sw.ToString();
        }
    }

    public class Border : Control
    {
    }

    public class Panel : Control
    {
    }

    public class Literal : Control
    {
        private string _text;

        public string Text
        {
            get => _text ?? string.Empty;
            set
            {
                _text = value;
                if (Tracking && IsEvent && !string.IsNullOrEmpty(ID))
                {
                    SheerResponse.SetInnerHtml(ID, value ?? string.Empty);
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write(Text);
            writer.RenderEndTag();
        }
    }

    public class Label : Control
    {
        public string Header { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Label);
            writer.WriteEncodedText(Header ?? string.Empty);
            writer.RenderEndTag();
        }
    }

    public class Edit : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, ID ?? string.Empty);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Value);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
    }

    public class Memo : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, ID ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
            writer.WriteEncodedText(Value);
            writer.RenderEndTag();
        }
    }

    public class Checkbox : Control
    {
        private bool _checked;
        private bool _checkedSetInCode;

        public string Header { get; set; }

        /// <summary>On a post the posted state counts (an unticked box posts nothing), unless code set it.</summary>
        public bool Checked
        {
            get => !_checkedSetInCode && IsPost ? !string.IsNullOrEmpty(PostedValue) && PostedValue != "0" : _checked;
            set
            {
                _checked = value;
                _checkedSetInCode = Tracking;
                Update("checked", value ? "true" : "false");
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "checkbox");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, ID ?? string.Empty);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, "1");
            if (Checked) writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            RenderLabel(writer, ID, Header);
        }

        internal static void RenderLabel(HtmlTextWriter writer, string id, string header)
        {
            if (string.IsNullOrEmpty(header)) return;
            if (!string.IsNullOrEmpty(id)) writer.AddAttribute(HtmlTextWriterAttribute.For, id);
            writer.RenderBeginTag(HtmlTextWriterTag.Label);
            writer.WriteEncodedText(header);
            writer.RenderEndTag();
        }
    }

    public class Radiobutton : Control
    {
        private bool _checked;

        public string Header { get; set; }

        /// <summary>The radio group: the form field that posts the checked button's Value.</summary>
        public string Name { get; set; }

        public override string Value { get; set; }

        public bool Checked
        {
            get => IsPost && HttpContext.Current.Request.Form[Name ?? ID] != null ? HttpContext.Current.Request.Form[Name ?? ID] == Value : _checked;
            set => _checked = value;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, Name ?? ID ?? string.Empty);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Value ?? string.Empty);
            if (Checked) writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            Checkbox.RenderLabel(writer, ID, Header);
        }
    }

    /// <summary>
    /// A push button. A click posts its Click message, or else "ID.Click" with the button as the
    /// event source, which raises OnClick.
    /// </summary>
    public class Button : Control, IPostBackEventHandler
    {
        public string Header { get; set; }

        public string Click { get; set; }

        public event EventHandler OnClick;

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            OnClick?.Invoke(this, EventArgs.Empty);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributes(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "button");
            if (!Disabled)
            {
                string message = string.IsNullOrEmpty(Click) ? ID + ".Click" : Click;
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return scForm.postEvent(this,event,'" + HttpUtility.JavaScriptStringEncode(message) + "')");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Button);
            writer.WriteEncodedText(Header ?? string.Empty);
            writer.RenderEndTag();
        }
    }

    public class Tab : Control
    {
        public string Header { get; set; }
    }

    /// <summary>Tabs (its Tab children); a tab header posts Click("ID_tabdivN") when Click is set.</summary>
    public class Tabstrip : Control
    {
        public int Active { get; set; }

        public string Click { get; set; }

        public void SetActive(int index)
        {
            Active = index;
            if (!IsEvent) return;
            for (int i = 0; i < Controls.Count; i++)
            {
                SheerResponse.SetAttribute(ID + "_tabdiv" + i, "class", i == index ? "scTab scTabActive" : "scTab");
                SheerResponse.SetAttribute(ID + "_tab" + i, "style", i == index ? string.Empty : "display:none");
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            Class = Class ?? "scTabstrip";
            AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTabs");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            for (int i = 0; i < Controls.Count; i++)
            {
                string id = ID + "_tabdiv" + i;
                writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, i == Active ? "scTab scTabActive" : "scTab");
                writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
                if (!string.IsNullOrEmpty(Click))
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return scForm.postEvent(this,event,'" + Click + "(\"" + id + "\")')");
                }
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.WriteEncodedText((Controls[i] as Tab)?.Header ?? string.Empty);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            for (int i = 0; i < Controls.Count; i++)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_tab" + i);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTabPage");
                if (i != Active) writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                Controls[i].RenderControl(writer);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }
    }

    /// <summary>Per-user settings under registry keys, kept in the user's profile.</summary>
    public static class Registry
    {
        public static string GetString(string key) => Sitecore.Context.User?.Profile.GetCustomProperty("Registry:" + key) ?? string.Empty;

        public static void SetString(string key, string value)
        {
            var profile = Sitecore.Context.User.Profile;
            profile.SetCustomProperty("Registry:" + key, value ?? string.Empty);
            profile.Save();
        }

        public static bool GetBool(string key, bool defaultValue)
        {
            var value = GetString(key);
            return value.Length == 0 ? defaultValue : value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetBool(string key, bool value) => SetString(key, value ? "1" : "0");
    }

    /// <summary>
    /// Lets `UserOptions.ContentEditor.ShowGutter` bind where only `Sitecore.Shell` (whose
    /// UserOptions is a namespace here) and this namespace are imported.
    /// </summary>
    public static class UserOptions
    {
        public static class ContentEditor
        {
            public static bool ShowGutter => global::Sitecore.Shell.UserOptions.ContentEditor.ShowGutter;
        }
    }
}
