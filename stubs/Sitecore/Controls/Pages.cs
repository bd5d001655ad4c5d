// Stand-in for Sitecore's dialog and form classes (Sitecore.Controls.DialogPage,
// Sitecore.Web.UI.Pages.WizardForm, gallery forms) and the XML control factory, which loads the
// add-on's user control NAME.ascx found under the site's sitecore folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Controls
{
    /// <summary>
    /// A dialog page with OK and Cancel buttons (added when the markup has none). OK_Click and
    /// Cancel_Click close the window; a subclass sets the dialog value before calling OK_Click.
    /// </summary>
    public class DialogPage : ClientPage
    {
        protected Sitecore.Web.UI.HtmlControls.Button OK;
        protected Sitecore.Web.UI.HtmlControls.Button Cancel;

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            BindControls();
            var host = FindForm(this) ?? (System.Web.UI.Control)this;
            if (OK == null)
            {
                host.Controls.Add(OK = new Sitecore.Web.UI.HtmlControls.Button { ID = "OK", Header = "OK", Click = "OK_Click", Class = "scButton" });
            }
            if (Cancel == null)
            {
                host.Controls.Add(Cancel = new Sitecore.Web.UI.HtmlControls.Button { ID = "Cancel", Header = "Cancel", Click = "Cancel_Click", Class = "scButton" });
            }
        }

        /// <summary>Fills null control fields and properties of the page class from the controls with those IDs.</summary>
        private void BindControls()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = GetType(); type != typeof(ClientPage) && type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(flags).Where(f => typeof(System.Web.UI.Control).IsAssignableFrom(f.FieldType) && f.GetValue(this) == null))
                {
                    var control = FindControl(field.Name);
                    if (field.FieldType.IsInstanceOfType(control)) field.SetValue(this, control);
                }
                foreach (var property in type.GetProperties(flags).Where(p => typeof(System.Web.UI.Control).IsAssignableFrom(p.PropertyType) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                {
                    var control = property.GetValue(this) == null ? FindControl(property.Name) : null;
                    if (property.PropertyType.IsInstanceOfType(control)) property.SetValue(this, control);
                }
            }
        }

        private static HtmlForm FindForm(System.Web.UI.Control control)
        {
            foreach (System.Web.UI.Control child in control.Controls)
            {
                var form = child as HtmlForm ?? FindForm(child);
                if (form != null) return form;
            }
            return null;
        }

        protected virtual void OK_Click()
        {
            SheerResponse.CloseWindow();
        }

        protected virtual void Cancel_Click()
        {
            SheerResponse.CloseWindow();
        }
    }
}

namespace Sitecore.Web.UI.Pages
{
    /// <summary>A wizard page: shown only while it is its wizard's active page.</summary>
    public class WizardFormPage : Border
    {
        public string Header { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            System.Web.UI.Control c = Parent;
            while (c != null && !(c is WizardForm)) c = c.Parent;
            string style = Style;
            if (c is WizardForm wizard && wizard.Active != ID)
            {
                Style = "display:none;" + style;
            }
            base.Render(writer);
            Style = style;
        }
    }

    /// <summary>
    /// The pages are the WizardFormPage controls on the form, in order; the first is active at
    /// the start. Next asks ActivePageChanging, switches the shown page and calls
    /// ActivePageChanged. The active page is kept in ServerProperties.
    /// </summary>
    public class WizardForm : BaseForm
    {
        private const string ActiveKey = "__WizardActivePage";

        protected List<string> Pages => FindPages(this).Select(p => p.ID).ToList();

        public string Active
        {
            get => ServerProperties[ActiveKey] as string ?? Pages.FirstOrDefault();
            private set => ServerProperties[ActiveKey] = value;
        }

        /// <summary>A GET opens the wizard afresh on its first page.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (HttpContext.Current?.Request.HttpMethod == "GET")
            {
                ServerProperties.Remove(ActiveKey);
            }
        }

        private static IEnumerable<WizardFormPage> FindPages(System.Web.UI.Control control)
        {
            foreach (System.Web.UI.Control child in control.Controls)
            {
                if (child is WizardFormPage page) yield return page;
                foreach (var nested in FindPages(child)) yield return nested;
            }
        }

        protected virtual bool ActivePageChanging(string page, ref string newpage) => true;

        protected virtual void ActivePageChanged(string page, string oldPage)
        {
        }

        protected void Next() => Move(1);

        protected void EndWizard() => SheerResponse.CloseWindow();

        private void Move(int step)
        {
            var pages = Pages;
            string page = Active;
            int index = pages.IndexOf(page) + step;
            if (index < 0 || index >= pages.Count) return;
            string newpage = pages[index];
            if (!ActivePageChanging(page, ref newpage)) return;
            Active = newpage;
            SheerResponse.SetAttribute(page, "style", "display:none");
            SheerResponse.SetAttribute(newpage, "style", string.Empty);
            ActivePageChanged(newpage, page);
        }
    }
}

namespace Sitecore.Shell.Applications.ContentManager.Galleries
{
    /// <summary>A gallery popup form.</summary>
    public class GalleryForm : BaseForm
    {
    }
}

namespace Sitecore.Shell.Applications.Dialogs.Rename
{
    // Sitecore's own rename dialog is not rebuilt (the add-on asks for names with
    // SheerResponse.Input); src only imports this namespace.
    public class RenameForm : Sitecore.Controls.DialogPage
    {
    }
}

namespace Sitecore.Web.UI.XmlControls
{
    public static class ControlFactory
    {
        public static System.Web.UI.Control GetControl(string name)
        {
            string root = HttpRuntime.AppDomainAppPath;
            string folder = root == null ? null : Path.Combine(root, "sitecore");
            if (folder == null || !Directory.Exists(folder)) return null;
            string file = Directory.EnumerateFiles(folder, name + ".ascx", SearchOption.AllDirectories).FirstOrDefault();
            if (file == null) return null;
            string virtualPath = "~/" + file.Substring(root.Length).Replace('\\', '/').TrimStart('/');
            var page = HttpContext.Current?.Handler as Page ?? new Page();
            return page.LoadControl(virtualPath);
        }
    }
}
