// Stand-in for Sitecore's shell desktop (/sitecore/shell/default.aspx) and Sheer forms: the
// desktop runs command messages (e.g. hhpivot:openpivot(id=...)) and, with ?xmlcontrol=NAME, shows
// the user control NAME.ascx; a form is a user control whose protected fields bind by control ID.
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Sitecore.Shell.Framework;
using Sitecore.Web.UI.XmlControls;

namespace Sitecore.Web.UI.Sheer
{
    public class ShellDesktopPage : ClientPage
    {
        protected override void OnInit(EventArgs e)
        {
            var head = new HtmlHead();
            head.Controls.Add(new HtmlTitle { Text = "Sitecore" });
            var form = new HtmlForm { ID = "ShellForm" };
            string name = Request.QueryString["xmlcontrol"];
            Control control = string.IsNullOrEmpty(name) ? null : ControlFactory.GetControl(name);
            if (control != null)
            {
                form.Controls.Add(control);
            }
            Controls.Add(new LiteralControl("<!DOCTYPE html>\n<html>"));
            Controls.Add(head);
            Controls.Add(new LiteralControl("<body>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            base.OnInit(e);
        }
    }

    // Messages that reach a form run as commands (Invoke(message, true)) or as a method of the
    // form named like the message (Invoke(message, false)).
    public class BaseForm : UserControl, IMessageHandler
    {
        protected Hashtable ServerProperties => Sitecore.Context.ClientPage.ServerProperties;

        public virtual void HandleMessage(Message message)
        {
            Invoke(message, true);
        }

        protected void Invoke(Message message, bool dispatch)
        {
            if (dispatch)
            {
                Dispatcher.Dispatch(message, Dispatcher.GetItem(message));
            }
            else
            {
                GetType().GetMethod(message.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
            }
        }
    }
}
