/*
 * Renders a table of the users returned by UserManager, one row each with username, last use time
 * and a delete button, and handles the avtor:removeuser event that button posts. Removal deletes
 * the user by ID and then calls Refresh on the nearest enclosing ManageLicenses control. The
 * control does nothing on first load beyond rendering.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Sitecore;
using Sitecore.Data;
using Sitecore.Web.UI.Sheer;
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public class UserList : Sitecore.Web.UI.HtmlControls.Control, IPostBackDataHandler
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Only Sheer event requests are inspected; those whose parameters start with avtor:
            // are parsed and dispatched.
            if (Sitecore.Context.ClientPage.IsEvent)
            {
                var message = Sitecore.Context.ClientPage.ClientRequest;
                if (message.Parameters.StartsWith("avtor:"))
                {
                    this.ProcessPostEvent(new FrontEndEvent(message));
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseTableContainer");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Users are fetched on every render; an empty result still produces the header row.
            var users = UserManager.GetAllUsers();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhUserTable scListControl");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            // The header's third cell is empty so it lines up with the delete-button column of
            // each row.
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write("Username");
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write("Last Access");
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderEndTag();

            writer.RenderEndTag();

            foreach (var user in users)
            {
                this.RenderUserRow(writer, user);
            }

            writer.RenderEndTag(); // Table
            writer.RenderEndTag(); // Div
        }

        private void RenderUserRow(HtmlTextWriter writer, UserDetails user)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "Row");
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(user.Username);
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // The "f" format is the current culture's long date with short time.
            writer.Write(user.LastUse.ToString("f"));
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // The button posts avtor:removeuser with the user's ID, which RemoveUser reads back
            // from HandlerParameters["id"].
            RenderUtils.RenderButton(writer, "Office/16x16/delete.png", $"javascript:scForm.postEvent(this, event, 'avtor:removeuser(id={user.UserID})')");
            writer.RenderEndTag();

            writer.RenderEndTag(); // Tr
        }

        /// <summary>
        /// Only avtor:removeuser is acted on; other avtor: events are ignored here.
        /// </summary>
        public void ProcessPostEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "avtor:removeuser")
            {
                this.RemoveUser(message);
            }
        }

        private void RemoveUser(FrontEndEvent message)
        {
            // new ID expects a GUID-form string, so a malformed id throws before any user is
            // removed.
            var userID = new ID(message.HandlerParameters["id"]);

            UserManager.RemoveUser(userID);

            // Outside a ManageLicenses control the user is still removed, but nothing is
            // refreshed.
            var dialog = this.FindDialogControl();

            if (dialog != null)
            {
                dialog.Refresh();
            }
        }

        /// <summary>
        /// Walks up the Parent chain starting at the immediate parent and returns the first
        /// ManageLicenses ancestor, or null once the root is passed.
        /// </summary>
        private ManageLicenses FindDialogControl()
        {
            for (var control = this.Parent; control != null; control = control.Parent)
            {
                if (control is ManageLicenses)
                {
                    return control as ManageLicenses;
                }
            }

            return null;
        }
    }
}
