/*
 * Dialog that collects options for exporting an item and its subtree. Every request resolves the
 * root item from the "id" and "db" request parameters. On the first, non-event load it shows the
 * root's full path and builds one checkbox per content language. On OK, it reads the posted form
 * values, maps them to short keys, and returns them as a query string in the dialog value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Configuration;
using Sitecore.Controls;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.StringExtensions;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs
{
    public class ExportItems : DialogPage
    {

        protected Literal ExportItemRoot;
        protected Checkbox ExcludeItemsWithNoFields;

        protected Radiobutton DepthToExportAll;
        protected Radiobutton DepthToExportNumber;
        protected Edit SpecificExportDepth;

        protected Radiobutton FileFormatCsv;
        protected Radiobutton FileFormatXml;
        protected Panel ExportLanguageList;
        /// <summary>
        /// Resolved anew on every request by ParseParameters.
        /// </summary>
        private Item _rootItem;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Runs before the IsEvent check, so _rootItem is set on initial loads and on Sheer
            // event requests alike.
            ParseParameters();

            // Controls are filled only on the initial page request, not on client events such as
            // the OK click.
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                LoadDialogControls();
                LoadLanguages();

            }

        }

        private void LoadLanguages()
        {
            ExportLanguageList.Controls.Clear();
            foreach (Language contentLanguage in LanguageManager.GetLanguages(_rootItem.Database))
            {
                Checkbox languageCheckbox = new Checkbox();
                // OK_Click looks for this "ExportLanguage_" prefix in the posted keys, so the
                // prefix and the culture name must stay together, e.g. "ExportLanguage_de-DE".
                languageCheckbox.ID = "ExportLanguage_" + contentLanguage.CultureInfo.Name;
                languageCheckbox.Header = contentLanguage.CultureInfo.DisplayName;
                // A language passed in the "la" request parameter starts out ticked.
                if (Context.Request.Params["la"] == contentLanguage.CultureInfo.Name)
                    languageCheckbox.Checked = true;

                Panel languagePanel = new Panel();
                languagePanel.Controls.Add(languageCheckbox);

                ExportLanguageList.Controls.Add(languagePanel);
            }
        }


        private void ParseParameters()
        {
            string itemId = Context.Request.Params["id"];
            string dbName = Context.Request.Params["db"];

            var db = Database.GetDatabase(dbName);
            _rootItem = db.GetItem(itemId);
        }

        private void LoadDialogControls()
        {
            ExportItemRoot.Text = _rootItem.Paths.FullPath;

        }

        protected override void OK_Click()
        {
            SafeDictionary<string> parameters = new SafeDictionary<string>();

            // The posted value of the FileFormat radio group is passed through unchanged under
            // "f".
            parameters.Add("f", Context.Request.Params["FileFormat"]);

            var languages = new List<string>();
            // Any posted key that starts with the language prefix counts as a selected language.
            foreach (string parameter in Context.Request.Params.AllKeys)
            {
                if (!string.IsNullOrEmpty(parameter) && parameter.StartsWith("ExportLanguage_"))
                {
                    // 15 is the length of "ExportLanguage_", so "ExportLanguage_en" yields "en".
                    languages.Add(parameter.Substring(15));
                }
            }

            // With no language selected, base.OK_Click is skipped and the dialog stays open.
            if (!languages.Any())
            {
                SheerResponse.Alert("Please select a language");
                return;
            }

            // Joined with commas, e.g. "en,de-DE".
            parameters.Add("la", string.Join(",", languages));

            // Each option is added under its short key only when its form value is "1", so
            // unticked options are left out of the result entirely.
            CaptureCheckboxParam(parameters, Context.Request.Params, "ExcludeItemsWithNoFields", "ex");
            CaptureCheckboxParam(parameters, Context.Request.Params, "LastPublishedVersion", "lp");

            CaptureCheckboxParam(parameters, Context.Request.Params, "DisplayName", "dn");
            CaptureCheckboxParam(parameters, Context.Request.Params, "TemplateName", "tn");
            CaptureCheckboxParam(parameters, Context.Request.Params, "Statistics", "st");
            CaptureCheckboxParam(parameters, Context.Request.Params, "Publishable", "pb");
            CaptureCheckboxParam(parameters, Context.Request.Params, "WorkflowState", "ws");
            CaptureCheckboxParam(parameters, Context.Request.Params, "PreviewUrl", "pu");
            CaptureCheckboxParam(parameters, Context.Request.Params, "ContentEditorUrl", "ceu");

            // The collected keys are serialized into one query string, which becomes the dialog's
            // return value.
            SheerResponse.SetDialogValue(WebUtil.BuildQueryString(parameters, false, true));

            base.OK_Click();

        }

        /// <summary>
        /// Copies a checkbox into the result as resultParam=1 when its posted value is exactly "1";
        /// any other value, or no value, adds nothing.
        /// </summary>
        private void CaptureCheckboxParam(SafeDictionary<string> result, NameValueCollection requestParams, string requestCheckboxName, string resultParam)
        {
            if (requestParams[requestCheckboxName] == "1")
                result.Add(resultParam, "1");
        }
    }
}
