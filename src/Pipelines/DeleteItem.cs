/*
 * Runs a chain of client pipeline steps that confirm and then delete one item shown in the pivot
 * grid. After each prompt, a step reads args.Result on the postback. A "yes" is cleared to empty
 * so the next step does not take it as its own answer, and "no" or "undefined" aborts the
 * pipeline. Checks for template usage, clones, incoming links and language items come before
 * Execute recycles or deletes the item. UncloneItem turns clones into real items, and
 * RemoveItemFromPage updates the client tree and grid. The clone and link lookups both walk the
 * item's subtree through the link database, treating referrers through the Source field as clones
 * and every other referrer as a link.
 */
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Proxies;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Links;
using Sitecore.Resources;
using Sitecore.SecurityModel;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Framework.Pipelines;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using System.Collections.Generic;
using System.Web;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
    /// <summary>
    /// Extended Sitecore pipeline to delete items.
    /// </summary>
    public class DeleteItem : PipelineBase
    {
        /// <summary>
        /// The confirm.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public virtual void Confirm(ClientPipelineArgs args)
        {
            // On the postback after the prompt, "yes" is cleared so later steps that wait for
            // their own answer do not read this one as theirs.
            if (args.Result == "yes")
            {
                args.Result = string.Empty;
                return;
            }

            // Any answer other than "yes" or "no" falls through and shows the prompt again.
            if (args.Result == "no")
            {
                args.AbortPipeline();
                return;
            }

            Database database = GetDatabase(args);
            Item item = GetItem(args);

            // On the first pass the prompt is built from the item, and WaitForPostBack suspends
            // the pipeline so this method runs again with the user's answer in args.Result.
            SheerResponse.Confirm(GetConfirmDeleteItemsMessage(item));
            args.WaitForPostBack();
        }

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public virtual void Execute(ClientPipelineArgs args)
        {
            Item item = GetItem(args);
            Context.ClientPage.Modified = false;
            try
            {
                // Delete chooses between recycling and permanent deletion from
                // Settings.RecycleBinActive.
                Delete(item);
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and shown in a modal error dialog instead of
                // propagating, and the pipeline is not aborted here.
                Log.Error("Error while deleting items", ex, this);
                // Wrapping the exception lets GetHtmlErrorMessage render it as an HTML error page,
                // which becomes the dialog's Message.
                HttpUnhandledException exception = new HttpUnhandledException(ex.Message, ex);
                var msg = exception.GetHtmlErrorMessage();
                UrlString controlUrl = new UrlString("/sitecore/shell/controls/error.htm");
                SheerResponse.ShowModalDialog(new ModalDialogOptions(controlUrl.ToString())
                {
                    Message = msg,
                    Header = "Error",
                    MinHeight = "150",
                    MinWidth = "250"
                });
            }
        }

        /// <summary>
        /// The check template links.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public void CheckTemplateLinks(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, nameof(args));
            Item item = GetItem(args);
            // Only items whose path starts with the templates root are checked, using a
            // case-sensitive invariant-culture prefix match.
            if (item.Paths.Path.StartsWith("/sitecore/templates", System.StringComparison.InvariantCulture))
            {
                // VerifyNoTemplateLinks raises its own alert and aborts the pipeline, so its
                // return value is not needed here.
                VerifyNoTemplateLinks(args, item);
            }
        }

        /// <summary>
        /// The check clone links.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public virtual void CheckCloneLinks(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // With cloning disabled the whole step is skipped, and args.Result passes through
            // untouched to the next step.
            if (Settings.ItemCloning.Enabled)
            {
                string result = args.Result;
                switch (result)
                {
                    case "yes":
                        // Records the consent under "unclone" in CustomData and clears the answer
                        // so CheckLinks does not take it as its own.
                        args.CustomData.Add("unclone", true);
                        args.Result = string.Empty;
                        return;
                    // A dialog closed without an answer is treated the same as "no".
                    case "undefined":
                    case "no":
                        args.AbortPipeline();
                        return;
                }

                // An empty message means no clone exists anywhere in the subtree, so no prompt is
                // shown and the pipeline continues without waiting.
                var message = GetCheckCloneLinksMessage(GetItem(args));
                if (!string.IsNullOrEmpty(message))
                {
                    SheerResponse.Confirm(message);
                    args.WaitForPostBack();
                }
            }
        }

        /// <summary>
        /// The check links.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public void CheckLinks(ClientPipelineArgs args)
        {
            // The answer checked here comes from the BreakingLinks dialog opened below, and it is
            // handled the same way as in Confirm.
            string result = args.Result;
            switch (result)
            {
                case "yes":
                    args.Result = string.Empty;
                    return;
                case "undefined":
                case "no":
                    args.AbortPipeline();
                    return;
            }

            Item item = GetItem(args);

            if (HasLinks(item))
            {
                // The dialog gets the item ID as "list" and "ignoreclones=1". The second argument
                // to ShowModalDialog requests a response, so the dialog's result returns in
                // args.Result.
                UrlString urlString = new UrlString(UIUtil.GetUri("control:BreakingLinks"));
                urlString.Append("list", item.ID.ToString());
                urlString.Append("ignoreclones", "1");
                SheerResponse.ShowModalDialog(urlString.ToString(), true);
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// The check language.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public void CheckLanguage(ClientPipelineArgs args)
        {
            // IsLanguage is set by the else branch on the first pass, so the postback knows a
            // language prompt was shown.
            if (args.Parameters["IsLanguage"] == "1")
            {
                // On the postback any answer but "yes" aborts. A "yes" is left in args.Result and
                // the step returns without a new prompt.
                if (args.IsPostBack && (args.Result != "yes"))
                {
                    args.AbortPipeline();
                    return;
                }
            }
            else
            {
                string targetLanguageInfo = string.Empty;
                bool targetIsLanguage = false;
                Item targetItem = GetItem(args);
                // Only items based on the Language template get a prompt, and all other items pass
                // through without waiting.
                if (targetItem != null && targetItem.TemplateID == TemplateIDs.Language)
                {
                    targetIsLanguage = true;
                    try
                    {
                        // The item name is read as a culture name, so an item "de-DE" gives
                        // "German (Germany) [de-DE]". A name that cannot be turned into a culture
                        // gives "[Unknown]".
                        var culture = Sitecore.Globalization.Language.CreateCultureInfo(targetItem.Name);
                        targetLanguageInfo = culture.EnglishName + " [" + targetItem.Name + "]";
                    }
                    catch
                    {
                        targetLanguageInfo = "[Unknown]";
                    }
                }

                if (targetIsLanguage)
                {
                    args.Parameters["IsLanguage"] = "1";
                    // The same language text fills all three placeholders of the translated
                    // message.
                    SheerResponse.Confirm(
                      string.Format(
                         Translate.Text(
                           "You are about to delete the \"{0}\" language.\n\nThis will remove ALL the content in \"{1}\" from every item.\n\nAre you sure you want to delete \"{2}\"?"),
                         targetLanguageInfo, targetLanguageInfo, targetLanguageInfo));
                    args.WaitForPostBack();
                }
            }
        }

        /// <summary>
        /// The uncloneItem.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public static void UncloneItem(ClientPipelineArgs args)
        {
            // Clones are collected over the whole subtree, not just the item itself.
            var clones = GetItemClones(GetItem(args), true);
            if (clones.Count == 0)
            {
                return;
            }

            // Security is disabled so that clones the current user cannot write are still
            // uncloned.
            using (new SecurityDisabler())
            {
                foreach (var clone in clones)
                {
                    if (clone.IsClone)
                    {
                        new CloneItem(clone).Unclone();
                    }
                }
            }
        }

        /// <summary>
        /// Remove the clone from the pivot grid.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public void RemoveItemFromPage(ClientPipelineArgs args)
        {
            // The grid and tree name their nodes by the short ID form. The tree glyph element
            // carries the "Tree_Glyph_" prefix.
            var shortID = ShortID.Parse(args.Parameters["id"]);
            SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + shortID.ToString() + "', true)");
            SheerResponse.Eval("hhPivot.deleteItemFromGrid('" + shortID.ToString() + "')");
            var parent = GetParentItem(args);
            // When the parent is left with no children, its glyph is switched to the no-expand
            // image.
            if ((parent != null) && !parent.HasChildren)
            {
                SheerResponse.Eval("hhPivot.setTreeNodeGlyph('" + parent.ID.ToShortID().ToString() + "', '" + Images.GetThemedImageSource("images/noexpand15x15.gif") + "')");
            }
        }

        /// <summary>
        /// The has links.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public static bool HasLinks(Item item)
        {
            LinkDatabase linkDatabase = Globals.LinkDatabase;
            // A null item returns false, and template and branch template items are never reported
            // here because CheckTemplateLinks covers template usage.
            if (item != null && item.TemplateID != TemplateIDs.Template
                 && item.TemplateID != TemplateIDs.BranchTemplate)
            {
                // Links are looked up on the real item behind a proxy.
                Item targetItem = ProxyManager.GetRealItem(item, false);
                if (HasLink(linkDatabase, targetItem))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The has link.
        /// </summary>
        /// <param name="linkDatabase">The link database.</param>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private static bool HasLink(LinkDatabase linkDatabase, Item item)
        {
            // The check is depth-first over the subtree and stops at the first referrer that is
            // not a Source-field (clone) link.
            var referrers = linkDatabase.GetReferrers(item);
            if (referrers.Length != 0)
            {
                foreach (var itemLink in referrers)
                {
                    if (itemLink.SourceFieldID != FieldIDs.Source)
                    {
                        return true;
                    }
                }
            }

            foreach (Item child in item.Children)
            {
                if (HasLink(linkDatabase, child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The get check clone links message.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public static string GetCheckCloneLinksMessage(Item item)
        {
            // The message is non-empty exactly when at least one clone exists in the item's
            // subtree.
            var list = GetItemClones(item, true);

            if (list.Count == 0)
            {
                return string.Empty;
            }

            return Translate.Text("The item you are deleting has a clone. If you delete this item, the clone becomes a real item.\n\nDo you want to delete this item?");
        }

        /// <summary>
        /// The get item clones.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="processChildren">The process children.</param>
        /// <returns>The <see cref="List{Item}"/>.</returns>
        private static List<Item> GetItemClones(Item item, bool processChildren)
        {
            Assert.ArgumentNotNull(item, nameof(item));

            var list = new List<Item>();

            var realItem = ProxyManager.GetRealItem(item, false);

            // Referrers are read with security disabled, so clones the user cannot read are still
            // counted. Links whose source item cannot be loaded are skipped.
            using (new SecurityDisabler())
            {
                var linkDatabase = Globals.LinkDatabase;
                var links = linkDatabase.GetReferrers(realItem);
                foreach (var link in links)
                {
                    if (link.SourceFieldID != FieldIDs.Source)
                    {
                        continue;
                    }

                    var sourceItem = link.GetSourceItem();
                    if (sourceItem != null)
                    {
                        list.Add(sourceItem);
                    }
                }
            }

            // Recursive calls always pass true, so the flag only changes behaviour at the
            // top-level call.
            if (processChildren)
            {
                foreach (Item child in realItem.Children)
                {
                    list.AddRange(GetItemClones(child, true));
                }

                return list;
            }

            return list;
        }

        /// <summary>
        /// The delete.
        /// </summary>
        /// <param name="item">The item.</param>
        private void Delete(Item item)
        {
            // The delete runs inside a TaskContext named for the pipeline.
            using (new Sitecore.Tasks.TaskContext("DeleteItems pipeline"))
            {
                // With the recycle bin active the item is recycled and can be restored. Otherwise
                // it is deleted permanently, and both paths write an audit entry.
                if (Settings.RecycleBinActive)
                {
                    Log.Audit(typeof(DeleteItems), "Recycle item: {0}", AuditFormatter.FormatItem(item));
                    item.Recycle();
                }
                else
                {
                    Log.Audit(typeof(DeleteItems), "Delete item: {0}", AuditFormatter.FormatItem(item));
                    item.Delete();
                }
            }
        }

        /// <summary>
        /// The get confirm delete items message.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="string"/>.</returns>
        private string GetConfirmDeleteItemsMessage(Item item)
        {
            // Each fragment stays empty unless its condition holds. An item "Home" with children
            // and no shadows gives the question followed by only the sub-items sentence.
            var shadow = string.Empty;
            var subItems = string.Empty;
            if (this.HasShadows(item))
            {
                shadow = "\n\nThis item also occurs in other locations. If you delete it,\nit will also be deleted in the other locations.";
            }

            if (item.HasChildren)
            {
                subItems = "\n\nThis item has sub-items which will also be deleted if you delete this item.";
            }

            // The sub-items text ({2}) appears before the shadow text ({1}), and each fragment is
            // translated separately before formatting.
            return Translate.Text("Are you sure you want to delete \"{0}\"?{2}{1}", item.DisplayName, Translate.Text(shadow), Translate.Text(subItems));
        }

        /// <summary>
        /// The has shadows.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool HasShadows(Item item)
        {
            // Virtual items count as shadowed, as does any item for which the data manager reports
            // shadows.
            return item.RuntimeSettings.IsVirtual || item.Database.DataManager.HasShadows(item);
        }

        /// <summary>
        /// The get check permissions message.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="string"/>.</returns>
        protected override string GetCheckPermissionsMessage(Item item)
        {
            // An empty result means deletion is allowed. Administrators are not blocked by locks,
            // and neither is the user who holds the lock.
            if (!item.Access.CanDelete())
            {
                return Translate.Text("You do not have permission to delete \"{0}\".", item.DisplayName);
            }

            if (!Context.User.IsAdministrator && !item.Locking.HasLock() && item.Locking.IsLocked())
            {
                return Translate.Text("You cannot delete \"{0}\" because another user has locked it.", item.DisplayName);
            }

            return string.Empty;
        }

        /// <summary>
        /// The verify no template links.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <param name="item">The item.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private static bool VerifyNoTemplateLinks(ClientPipelineArgs args, Item item)
        {
            // A null item passes, which also ends recursion on a missing child.
            if (item == null)
            {
                return true;
            }

            // Only items based on Template are checked, and a single link to their standard values
            // item is exempt.
            if (item.TemplateID == TemplateIDs.Template)
            {
                var referrers = Globals.LinkDatabase.GetReferrers(item);
                if (referrers.Length != 0 && !IsStandardValuesLink(item, referrers))
                {
                    // The first template found in use alerts and aborts, and the false return
                    // stops the rest of the recursion.
                    SheerResponse.Alert("The \"{0}\" template is used by at least one item.\n\nDelete all the items that are based on this template first.", item.DisplayName);
                    args.AbortPipeline();
                    return false;
                }
            }

            foreach (Item child in item.Children)
            {
                if (!VerifyNoTemplateLinks(args, child))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The is standard values link.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="links">The links.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private static bool IsStandardValuesLink(Item item, ItemLink[] links)
        {
            // The link is exempt only if it is the sole referrer and it involves the standard
            // values item as source or target. Two referrers fail even if one of them is standard
            // values.
            if (links.Length != 1)
            {
                return false;
            }

            var itemLink = links[0];
            var templateItem = (TemplateItem)item;
            var standardValue = templateItem.StandardValues;
            return standardValue != null && (itemLink.SourceItemID == standardValue.ID || itemLink.TargetItemID == standardValue.ID);
        }
    }
}
