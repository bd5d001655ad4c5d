/*
 * Runs the Sitecore Sheer page for the "Avtor-Pivot" application: a content tree beside a field
 * table for a root item, with a ribbon, window buttons and context menus. On every request OnLoad
 * resolves CurrentItem from the "db", "la" and "root" request parameters. On the first load it
 * checks the EULA and user access, then renders the tree, hidden config inputs, field table and
 * defaults script. On Sheer event requests it loads settings and passes plain events to
 * MessageProcessor. CurrentItem, CurrentFieldSet and _userSettings are the shared state read by
 * rendering, refresh, menu, message and ribbon handlers; the refresh methods push re-rendered HTML
 * through SheerResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Exceptions;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor.Gutters;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.UserOptions;
using Sitecore.StringExtensions;
using Sitecore.Web;
using Sitecore.Web.UI;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.WebControls.Ribbons;
using Menu = Sitecore.Web.UI.HtmlControls.Menu;
using MenuDivider = Sitecore.Web.UI.HtmlControls.MenuDivider;
using MenuItem = Sitecore.Web.UI.HtmlControls.MenuItem;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot
{
    public partial class Default : ClientPage, IHasCommandContext, IMessageHandler
    {
        #region Fields

        /// <summary>
        /// Item commands the tree context menu keeps. FilterMenuItemsForPivot matches the text
        /// before the first "(" exactly and case-sensitively, rewrites matches from "item:" to
        /// "hhpivot:", and drops other leaf commands that carry arguments.
        /// </summary>
        private static HashSet<string> _knownContextMenuCommands = new HashSet<String>(new[]
            {
                "item:new",
                "item:addmaster",
                "item:addfromtemplate",
                "item:cuttoclipboard",
                "item:copytoclipboard",
                "item:pastefromclipboard",
                "item:duplicate",
                "item:delete",
                "item:rename",
                "item:copyto",
                "item:moveto",
                "item:transfertodatabase",
            });

        /// <summary>
        /// A new instance is created by each GetTreeHtml call; it stays null until the tree is
        /// first rendered in a request.
        /// </summary>
        private ContentTree _tree;

        /// <summary>
        /// Set by GetTableHtml and then read by RenderFieldTable, so RenderFieldTable is only meant
        /// to run through GetTableHtml.
        /// </summary>
        private FieldTable _fieldTable;

        /// <summary>
        /// Loaded in OnLoad only after the EULA and access checks pass; it stays null on the
        /// early-return paths, which is why GetSplitterWidth checks it.
        /// </summary>
        private UserSettings _userSettings;

        protected HtmlGenericControl Body;

        protected HtmlForm CyrebexPivotForm;

        protected PlaceHolder scPivotConfig;

        protected UpdateLicense UpdateLicense;

        protected PlaceHolder WindowButtonsPlaceholder;

        protected Ribbon Ribbon;

        protected PlaceHolder TreePlaceholder;

        protected PlaceHolder FieldTablePlaceholder;

        /// <summary>
        /// Receives the client call that applies the saved character-count setting; it is filled
        /// only on the first, non-event render.
        /// </summary>
        protected System.Web.UI.WebControls.Literal PivotDefaultsScript;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Created in OnInit so it already exists when an event in OnLoad leads to
        /// Tree_ContextMenu.
        /// </summary>
        private Sitecore.Shell.Framework.ContextMenu ContextMenu
        {
            get;
            set;
        }

        /// <summary>
        /// Root item of the page in the chosen language. SetPivotRoot sets it on each request and
        /// SetLanguage may replace it. It is null when the "root" GUID names no item.
        /// </summary>
        internal Item CurrentItem
        {
            get;
            private set;
        }

        /// <summary>
        /// Null means no field set is chosen; GetTableHtml then gives the table an empty field
        /// list, and RenderFieldTable adds the "noFieldSet" marker.
        /// </summary>
        internal PivotFieldSet CurrentFieldSet
        {
            get;
            private set;
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Exposes the protected ViewState to internal callers; GetTableHtml hands it to the
        /// FieldTable.
        /// </summary>
        internal System.Web.UI.StateBag CurrentViewState()
        {
            return ViewState;
        }

        #endregion Methods

        #region Protected Methods and Properties
        /// <summary>
        /// Writes the table for CurrentItem first. When no field set is chosen, it then writes an
        /// empty div with id "noFieldSet" after the table.
        /// </summary>
        private void RenderFieldTable(System.Web.UI.HtmlTextWriter writer)
        {
            _fieldTable.RenderTable(writer, CurrentItem, 2);

            if (CurrentFieldSet == null)
            {
                writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "noFieldSet");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderEndTag();
            }
        }
        /// <summary>
        /// Ribbon commands resolve against a ribbon item at a fixed path in the core database, not
        /// the content database chosen by SetPivotRoot.
        /// </summary>
        CommandContext IHasCommandContext.GetCommandContext()
        {
            CommandContext context = new CommandContext();
            Item ribbonItem = Client.GetItemNotNull("/sitecore/content/Applications/Avtor-Pivot/Ribbons/Ribbon", Client.CoreDatabase);
            context.RibbonSourceUri = ribbonItem.Uri;

            return context;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ContextMenu = new Sitecore.Shell.Framework.ContextMenu();
            ContextMenu.ID = "ContextMenu";
        }

        /// <summary>
        /// SetPivotRoot runs before everything else because both license early-return paths still
        /// call UpdatePivotConfig, and event handlers read CurrentItem. The EULA and access checks
        /// run only on a first load; event requests skip them.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Assert.CanRunApplication("Avtor-Pivot");

            SetPivotRoot();

            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                BuildButtons();

                // Without EULA agreement only the message is shown. User settings, field set and
                // tree are never loaded, and the hidden "la"/"root" inputs are not written.
                if (!SettingsManager.EulaAgree)
                {
                    TreePlaceholder.Visible = false;
                    FieldTablePlaceholder.Controls.Add(new LiteralControl("<div class='hhLicenseIssue'>" + Strings.ReviewEulaMessage + "</div>"));
                    return; // don't need acces test if we don't agree to the EULA
                }

                try
                {
                    UserManager.ValidateUserAccess(Sitecore.Context.User.Identity.Name);
                }
                catch (LicenseManagerException ex)
                {
                    TreePlaceholder.Visible = false;
                    FieldTablePlaceholder.Controls.Add(new LiteralControl("<div class='hhLicenseIssue'>" + ex.Message + "</div>"));
                    // Writes the hidden "la" and "root" inputs even when access is denied, so the
                    // page still carries its language and root; none when the root was not found.
                    UpdatePivotConfig(); // this is just circuitous but pragmatic.
                    return;
                }
            }

            // Settings and field set load for both first loads and events, because ribbon handlers
            // and RefreshPage read them during events.
            LoadUserSettings();
            LoadCurrentFieldSet();
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                WriteLanguageAndBrowserCssClass();
                BuildInitialTree();
                UpdatePivotConfig();
                BuildInitialFieldTable();
                UpdatePivotDefaultsScript();
            }
            else
            {
                // A request that belongs to a running client pipeline (non-empty Pipeline) is left
                // to the base ClientPage. Only other events go to MessageProcessor, together with
                // the page's ViewState.
                if (string.IsNullOrEmpty(Sitecore.Context.ClientPage.ClientRequest.Pipeline))
                {
                    Utility.MessageProcessor.DispatchMessage(Sitecore.Context.ClientPage.ClientRequest, ViewState);
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Only the full page render deduplicates resources; event responses skip this pass.
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                CleanDuplicateScriptsAndStyles();
            }
            base.OnPreRender(e);
        }

        /// <summary>
        /// Keeps the first registration of each Src and removes later repeats. One set serves both
        /// loops, so a stylesheet whose Src matches a script is also removed. The index advances
        /// only when nothing was removed, because RemoveAt shifts the next entry into slot i.
        /// Example: scripts [a, b, a]: a kept (i=1), b kept (i=2), a removed, count is 2 and the
        /// loop ends.
        /// </summary>
        private void CleanDuplicateScriptsAndStyles()
        {
            HashSet<string> foundResources = new HashSet<string>();
            int i = 0;
            while ( i < PageScriptManager.ScriptFiles.Count )
            {
                ScriptFile scriptFile = PageScriptManager.ScriptFiles[ i ];
                if ( foundResources.Contains( scriptFile.Src ) )
                {
                    PageScriptManager.ScriptFiles.RemoveAt( i );
                    continue;
                }
                foundResources.Add( scriptFile.Src );
                i++;
            }

            i = 0;
            while ( i < PageScriptManager.StylesheetFiles.Count )
            {
                StylesheetFile styleSheetFile = PageScriptManager.StylesheetFiles[i];
                if ( foundResources.Contains( styleSheetFile.Src ) )
                {
                    PageScriptManager.StylesheetFiles.RemoveAt( i );
                    continue;
                }
                foundResources.Add( styleSheetFile.Src );
                i++;
            }
        }

        private void UpdatePivotDefaultsScript()
        {
            // With ShowCharacterCount true this emits "hhPivot.showCharacterCount(true);". Later
            // toggles send the same call through ShowCharacterCount_Click instead.
            PivotDefaultsScript.Text = "hhPivot.showCharacterCount(" + ( _userSettings.ShowCharacterCount ? "true" : "false" ) + ");";
        }

        private void LoadUserSettings()
        {
            _userSettings = UserSettingsManager.LoadUserSettings();
        }

        private void UpdatePivotConfig()
        {
            if (CurrentItem == null) return;
            // These inputs carry the language and root back in later requests, where SetPivotRoot
            // reads them from Request.Params. SetLanguage updates the "la" value on the client.
            scPivotConfig.Controls.Add(new LiteralControl("<input type=\"hidden\" id=\"la\" name=\"la\" value=\"" + CurrentItem.Language + "\" />"));
            scPivotConfig.Controls.Add(new LiteralControl("<input type=\"hidden\" id=\"root\" name=\"root\" value=\"" + CurrentItem.ID + "\" />"));
        }

        private void WriteLanguageAndBrowserCssClass()
        {
            // Replaces any class already set on the form with the browser and language classes,
            // separated by a space.
            Form.Attributes["class"] = string.Format("{0} {1}", UIUtil.GetBrowserClassString(),
              UIUtil.GetLanguageCssClassString());
        }

        /// <summary>
        /// Concatenates the switch, minimize, maximize and close buttons into one HTML string. The
        /// placeholder always receives the literal, which is empty when the mode rules exclude the
        /// buttons.
        /// </summary>
        private void BuildButtons()
        {

            var iBuilder = new ImageBuilder();
            var htmlString = string.Empty;

            var mode = WebUtil.GetQueryString("mo");
            // Window buttons are shown only in a normal shell window, not in preview or popup
            // mode, browser-window clients, or when "il" is "1"; otherwise nothing is added.
            if (mode != "preview" && mode != "popup" && !Sitecore.Configuration.State.Client.UsesBrowserWindows && WebUtil.GetQueryString("il") != "1")
            {
                iBuilder.ID = "SwitchMenu";
                iBuilder.Src = "Images/Window Management/page_switcher.png";
                iBuilder.Alt = Translate.Text("Change Application.");
                iBuilder.Class = "scWindowManagementButton";
                // The outer postEvent runs a javascript: body, which in turn posts the server
                // event "SwitchMenu_Click".
                iBuilder.OnClick = "javascript:return scForm.postEvent(this,event,'javascript:scForm.postEvent(this,evt,\\'SwitchMenu_Click\\')')";
                iBuilder.RollOver = true;
                htmlString += iBuilder.ToString();

                iBuilder = new ImageBuilder();
                iBuilder.Src = "Images/Window Management/page_minimize.png";
                iBuilder.Alt = Translate.Text("Minimize");
                iBuilder.Class = "scWindowManagementButton";
                iBuilder.OnClick = "javascript:return scForm.postEvent(this,event, 'javascript:scWin.minimizeWindow()')";
                iBuilder.RollOver = true;
                htmlString += iBuilder.ToString();

                iBuilder = new ImageBuilder();
                iBuilder.Src = "Images/Window Management/page_maximize.png";
                iBuilder.Alt = Translate.Text("Maximize/Restore");
                iBuilder.Class = "scWindowManagementButton";
                iBuilder.OnClick = "javascript:return scForm.postEvent(this,event,'javascript:scWin.maximizeWindow()')";
                iBuilder.RollOver = true;
                htmlString += iBuilder.ToString();

                iBuilder = new ImageBuilder();
                iBuilder.Src = "Images/Window Management/page_close.png";
                iBuilder.Alt = Translate.Text("Close");
                iBuilder.Class = "scWindowManagementButton";
                // Close is routed through hhPivot.closeWindow; the other buttons post scForm
                // events.
                iBuilder.OnClick = "javascript:return hhPivot.closeWindow(this, event)";
                iBuilder.RollOver = true;
                htmlString += iBuilder.ToString();
            }
            WindowButtonsPlaceholder.Controls.Add(new LiteralControl(htmlString));
        }

        #region Language Switching

        /// <summary>
        /// An unknown language name changes nothing. Otherwise CurrentItem is reloaded in the new
        /// language for this request only. The hidden "la" input is updated so the next request's
        /// SetPivotRoot picks the same language. Only a soft refresh follows, so the tree and table
        /// are not re-rendered here.
        /// </summary>
        internal void SetLanguage(string language)
        {
            Language newLanguage = LanguageManager.GetLanguage(language);
            if (newLanguage != null)
            {
                CurrentItem = CurrentItem.Database.GetItem(CurrentItem.ID, newLanguage);
                SheerResponse.SetAttribute("la", "value", language);

                SoftRefreshPage();
            }
        }

        internal Language GetSelectedLanguage()
        {
            // Null when no root item was found.
            return CurrentItem?.Language;
        }

        #endregion Language Switching

        #region Root Loading and Switching

        /// <summary>
        /// Chooses the database, language and root for this request. A "db" name that the lookup
        /// returns as null keeps the context content database.
        /// </summary>
        private void SetPivotRoot()
        {
            var db = Sitecore.Context.ContentDatabase;
            if (!String.IsNullOrEmpty(Page.Request.Params["db"]))
            {
                var newDb = Database.GetDatabase(Page.Request.Params["db"]);

                if (newDb != null)
                {
                    db = newDb;
                }
            }
            Language language = LanguageManager.DefaultLanguage;
            if (!String.IsNullOrEmpty(Page.Request.Params["la"]))
            {
                // An unknown "la" value keeps the default language.
                language = LanguageManager.GetLanguage(Page.Request.Params["la"]) ?? language;
            }

            Guid rootGuid;
            // A missing or non-GUID "root" falls back to the database root item; a GUID with no
            // item leaves CurrentItem null, which GetTreeHtml, UpdatePivotConfig and GetTableHtml
            // handle.
            if (Guid.TryParse(Page.Request.Params["root"], out rootGuid))
            {
                CurrentItem = db.GetItem(new ID(rootGuid), language);
            }
            else
            {
                CurrentItem = db.GetRootItem(language);
            }
        }

        #endregion Root Loading and Switching

        #region Tree Loading and Handling

        private void BuildInitialTree()
        {
            TreePlaceholder.Controls.Add(new LiteralControl(GetTreeHtml()));
        }

        /// <summary>
        /// Returns a "Tree root not found" div when CurrentItem is null. Otherwise it builds a
        /// fresh ContentTree each call, so RefreshPage always renders the tree from scratch. Clicks
        /// and right-clicks on the wrapper div go to hhPivot's client handlers.
        /// </summary>
        private string GetTreeHtml()
        {
            if (CurrentItem == null) return "<div>Tree root not found</div>";

            _tree = new ContentTree();
            _tree.Initialize(CurrentItem, 2, "Tree");

            return RenderUtils.HtmlTextWriterWrapper(writer =>
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentTree");
                writer.AddAttribute("onclick", "javascript:if (window.scGeckoActivate) window.scGeckoActivate(); return hhPivot.onTreeClick(this, event);");
                writer.AddAttribute("oncontextmenu", "javascript:return hhPivot.onTreeContextMenu(this, event);");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                _tree.RenderTree(writer);

                writer.RenderEndTag();
            });
        }

        protected int GetSplitterWidth()
        {
            // Falls back to 250 when settings were not loaded, as on the license early-return
            // paths.
            return _userSettings == null ? 250 : _userSettings.SplitterWidth;
        }

        /// <summary>
        /// The id posted by the client is a control id; GetID reduces it to an item id, which is
        /// looked up in CurrentItem's database. An id with no item shows no menu. Output is
        /// disabled while the menu is built, so the build writes nothing to the response. The menu
        /// is then filtered to supported commands and extended with Pivot entries.
        /// </summary>
        protected void Tree_ContextMenu(string id)
        {
            Assert.ArgumentNotNull(id, "id");
            id = GetID(id);

            var itemInContext = CurrentItem.Database.GetItem(id);
            if (itemInContext != null)
            {
                SheerResponse.DisableOutput();
                var commandContext = new CommandContext(itemInContext);
                Menu menu = ContextMenu.Build(commandContext);

                FilterMenuItemsForPivot(menu);
                AddPivotMenuItems(menu, id);

                SheerResponse.EnableOutput();

                //show the context menu, root dir is the treeview id
                SheerResponse.ShowContextMenu(Sitecore.Context.ClientPage.ClientRequest.Control, string.Empty, menu);
            }
        }

        /// <summary>
        /// Offsets are computed from dividerIndex, the position of the first divider. Each AddAt
        /// shifts later entries, so the sequence places Add Field Set, Edit Field Set, a divider
        /// and the Item Links submenu one after another. Example: [A, D1, D2, C] gives dividerIndex
        /// 1; Controls[2] is a divider, so none is added, and the result is [A, D1, Add, Edit, D,
        /// Links, D2, C]. The id embedded in each Click is read back by GetCurrentItem.
        /// </summary>
        private void AddPivotMenuItems(Menu menu, string id)
        {
            int dividerIndex = 0;
            for (int i = 0; i < menu.Controls.Count; i++)
            {
                if (menu.Controls[i] is MenuDivider)
                {
                    break;
                }
                dividerIndex++;
            }

            if (!( menu.Controls[dividerIndex + 1] is MenuDivider))
            {
                menu.Controls.AddAt(dividerIndex + 2, new MenuDivider());
            }

            menu.Controls.AddAt(dividerIndex + 1, new MenuItem
                {
                    Header = @"Add Field Set",
                    Icon = @"Business/16x16/table_add.png",
                    Click = "hhpivot:addfieldset(id=" + id + ")"
                });

            menu.Controls.AddAt(dividerIndex + 2, new MenuItem
            {
                Header = @"Edit Field Set",
                Icon = @"Business/16x16/table_edit.png",
                Click = "hhpivot:managefieldset(id=" + id + ")"
            });

            var referencesMenuItem = new MenuItem
            {
                Header = "Item Links",
                Icon = "Office/16x16/link.png"
            };
                
            referencesMenuItem.Controls.Add(new MenuItem()
            {
                Header = "Items linked to this",
                Icon = "Office/16x16/arrow_join.png",
                Click = "hhpivot:referringitems(id=" + id + ")"
            });
            referencesMenuItem.Controls.Add(new MenuItem()
            {
                Header = "Items this links to",
                Icon = "Office/16x16/arrow_spread.png",
                Click = "hhpivot:referenceditems(id="+id+")"
            });

            menu.Controls.AddAt(dividerIndex+3, new MenuDivider());
            menu.Controls.AddAt(dividerIndex+4, referencesMenuItem);
        }

        /// <summary>
        /// Returns false when the parent should remove this control. A leaf whose Click has a "("
        /// and whose command is not in the known set returns false. A known command is rewritten,
        /// for example "item:copyto(id=X)" becomes "hhpivot:copyto(id=X)". Leaves without "(" are
        /// kept unchanged. Removals are collected first and applied after the foreach, so the
        /// collection is not changed while it is enumerated.
        /// </summary>
        private bool FilterMenuItemsForPivot(Sitecore.Web.UI.HtmlControls.Control currentControl)
        {
            // the idea here is that if there is a sub menu with commands that we don't support
            // in the Pivot application, we should remove that sub menu item from the context menu themselves

            // 1) Go through the leaf menu items and figure out whether to rewrite the shell to to hhpivot
            if (currentControl is Sitecore.Web.UI.HtmlControls.MenuItem)
            {
                Sitecore.Web.UI.HtmlControls.MenuItem mi = currentControl as Sitecore.Web.UI.HtmlControls.MenuItem;
                if (!String.IsNullOrEmpty(mi.Click) && mi.Controls.Count == 0)
                {
                    String click = mi.Click;
                    int firstParen = click.IndexOf("(");
                    if (firstParen != -1)
                    {
                        var command = click.Substring(0, firstParen);
                        if (_knownContextMenuCommands.Contains(command))
                        {
                            // rewrite the idea to be handled by the Pivot app or common message handler in the same namespace as the shell app.
                            //
                            // item:new -> hhpivot:new
                            // item:cuttoclipboard -> hhpivot:cuttoclipboard
                            mi.Click = "hhpivot:" + command.Substring("item:".Length) +
                                       click.Substring(firstParen);
                        }
                        else
                        {
                            // 2) Rewrite the non-leaf items if they have no children and we can't handle the messages
                            return false;
                        }
                    }

                }
            }

            List<Sitecore.Web.UI.HtmlControls.Control> toBeRemoved = new List<Sitecore.Web.UI.HtmlControls.Control>();
            // 3) Go through sub elements
            foreach (Sitecore.Web.UI.HtmlControls.Control currentControlChild in currentControl.Controls)
            {
                if (!this.FilterMenuItemsForPivot(currentControlChild))
                {
                    toBeRemoved.Add(currentControlChild);
                }
            }
            toBeRemoved.ForEach(c => currentControl.Controls.Remove(c));

            // 4) not a leaf menu item and all child elements in the list or subcontrols have been removed.
            if (currentControl.Controls.Count == 0 && toBeRemoved.Any())
            {
                return false;
            }
            return true;
        }

        // note: copy/pasted from Sitecore.Web.UI.Sheer.MessageProcessor ... black magic with the janky ID format
        private static string GetID(string id)
        {
            Assert.ArgumentNotNull(id, "id");
            int separatorIndex = id.LastIndexOf("_", StringComparison.InvariantCulture);
            if (separatorIndex >= 0)
            {
                id = StringUtil.Mid(id, separatorIndex + 1);
            }
            if (ShortID.IsShortID(id))
            {
                id = ShortID.Decode(id);
            }
            return id;
        }
        #endregion Tree Loading and Handling

        #region Gutter Handlers

        /// <summary>
        /// Builds a check menu with one entry per gutter renderer item, checked when that renderer
        /// is active. Each entry posts SetGutterRenderer with the item's ID, and its own id is "M"
        /// plus the short ID. A Refresh entry that calls Gutter_Refresh follows a divider.
        /// </summary>
        protected void Gutter_ContextMenu()
        {

            var menu = new Menu();
            SheerResponse.DisableOutput();

            var ids = GutterManager.GetActiveRendererIDs();
            foreach (Item gutterItem in GutterManager.GetRendererItems())
            {
                menu.Add("M" + gutterItem.ID.ToShortID(), gutterItem["Header"], gutterItem.Appearance.Icon, string.Empty, "SetGutterRenderer(\"" + gutterItem.ID + "\")", ids.Contains(gutterItem.ID), string.Empty, MenuItemType.Check);
            }

            menu.AddDivider();
            menu.Add("__Refresh", "Refresh", "Office/16x16/refresh.png", string.Empty, "Gutter_Refresh", false, string.Empty, MenuItemType.Normal);

            SheerResponse.EnableOutput();
            SheerResponse.ShowContextMenu(Sitecore.Context.ClientPage.ClientRequest.Control, string.Empty, menu);
        }

        /// <summary>
        /// Flips the renderer between active and inactive in GutterManager, then has the client
        /// redraw the gutters.
        /// </summary>
        protected void SetGutterRenderer(string id)
        {
            Assert.ArgumentNotNullOrEmpty(id, "id");
            var itemId = Sitecore.Data.ID.Parse(id);
            GutterManager.ToggleActiveRendererID(itemId);

            Gutter_Refresh();
        }

        public void Gutter_Refresh()
        {
            SheerResponse.Eval("hhPivot.redrawGutters()");
        }

        #endregion Gutter Handlers

        #region FieldTable Loading and Handling

        private void LoadCurrentFieldSet()
        {
            // Must run before GetTableHtml, which reads CurrentFieldSet.
            CurrentFieldSet = FieldSetManager.GetCurrentFieldSet();
        }

        private void BuildInitialFieldTable()
        {
            FieldTablePlaceholder.Controls.Add(new LiteralControl(GetTableHtml()));
        }

        /// <summary>
        /// Returns an empty string when there is no root. Otherwise it builds a new FieldTable with
        /// the "Fields_" prefix and renders it through RenderFieldTable.
        /// </summary>
        private string GetTableHtml()
        {
            if (CurrentItem == null) return string.Empty;

            _fieldTable = new FieldTable();
            _fieldTable.Initialize("Fields_", CurrentFieldSet == null ? new List<PivotFieldSet.PivotField>() : CurrentFieldSet.Fields, CurrentViewState());

            return RenderUtils.HtmlTextWriterWrapper(RenderFieldTable);
        }

        #endregion FieldTable Loading and Handling

        #region Refresh Calls

        /// <summary>
        /// Reloads the field set first, since a message handler may have changed it. Output is
        /// disabled while the tree and table HTML are produced, so rendering writes nothing to the
        /// response. The ribbon is then refreshed, both regions are replaced, and hhPivot.onReload
        /// runs on the client.
        /// </summary>
        internal void RefreshPage()
        {
            LoadCurrentFieldSet();

            SheerResponse.DisableOutput();
            var treeHtml = GetTreeHtml();
            var fieldTableHtml = GetTableHtml();
            SheerResponse.EnableOutput();

            RefreshRibbon();
            
            SheerResponse.SetInnerHtml("ContentTree", treeHtml);
            SheerResponse.SetInnerHtml("FieldTable", fieldTableHtml);
            SheerResponse.Eval("hhPivot.onReload()");
        }

        /// <summary>
        /// Renders the ribbon on the server first. The client's getSelectedRibbonStrip call is
        /// queued before the redraw and HTML replacement, and restoreSelectedRibbonStrip is queued
        /// after them.
        /// </summary>
        private void RefreshRibbon()
        {
            string ribbonHtml = HtmlUtil.RenderControl(Ribbon);

            SheerResponse.Eval("hhPivot.getSelectedRibbonStrip()");
            SheerResponse.Redraw();
            SheerResponse.SetInnerHtml("Ribbon", ribbonHtml);
            SheerResponse.Eval("hhPivot.restoreSelectedRibbonStrip()");
        }

        /// <summary>
        /// Unlike RefreshPage, no tree or table HTML is rendered on the server; only the ribbon is
        /// replaced, and the rest is left to hhPivot.softRefreshPage.
        /// </summary>
        internal void SoftRefreshPage()
        {
            RefreshRibbon();
            SheerResponse.Eval("hhPivot.softRefreshPage()");
        }

        #endregion Refresh Calls

        #region MessageHandler Support

        public void HandleMessage(Message message)
        {
            // Messages carrying an "id", such as the hhpivot: clicks built for the context menu,
            // are dispatched with that item as context.
            Sitecore.Shell.Framework.Dispatcher.Dispatch(message, GetCurrentItem(message));
        }

        private Item GetCurrentItem(Message message)
        {
            String id = message["id"];
            if (!String.IsNullOrEmpty(id))
            {
                // Loads the message target from the page's database in its current language;
                // messages without an "id" dispatch with a null item.
                return CurrentItem.Database.GetItem(id, CurrentItem.Language);
            }
            return null;
        }

        #endregion MessageHandler Support

        #region Ribbon Events

        /// <summary>
        /// The toggled value is saved before the ribbon is re-rendered, so the ribbon reflects the
        /// new state.
        /// </summary>
        protected void CheckInOnSave_Click()
        {
            _userSettings.CheckInOnSave = !_userSettings.CheckInOnSave;
            UserSettingsManager.SaveUserSettings(_userSettings);
            RefreshRibbon();
        }

        protected void ShowWorkflow_Click()
        {
            // While CheckModified waits for the save dialog it returns false; the toggle runs when
            // the handler is entered again after the client posts back.
            if (CheckModified())
            {
                    _userSettings.ShowWorkflow = !_userSettings.ShowWorkflow;
                    UserSettingsManager.SaveUserSettings(_userSettings);
                    SoftRefreshPage();
                    SheerResponse.Eval("hhPivot.hideBusyIndicator();");
            }
        }

        protected void ShowCharacterCount_Click()
        {
            _userSettings.ShowCharacterCount = !_userSettings.ShowCharacterCount;
            UserSettingsManager.SaveUserSettings(_userSettings);
            RefreshRibbon();
            SheerResponse.Eval("hhPivot.showCharacterCount(" + _userSettings.ShowCharacterCount.ToString().ToLower() + ")");

        }

        protected void ShowRawValues_Click()
        {
            if (CheckModified())
            {
                // This is the content editor option from Sitecore.Shell.UserOptions, toggled
                // directly rather than through _userSettings, so UserSettingsManager does not save
                // it.
                ContentEditor.ShowRawValues = !ContentEditor.ShowRawValues;

                SoftRefreshPage();
                SheerResponse.Eval("hhPivot.hideBusyIndicator();");
            }
        }

        #endregion Ribbon Events

        #region Continuation Management

        /// <summary>
        /// Works in three states. If the page is modified on the first pass, the client is asked to
        /// save, the pipeline waits for a postback, and the method returns false. On that postback
        /// "__checkmodified" is set to "1", so later calls in the same pipeline return true at
        /// once, and a "cancel" result aborts the pipeline. An unmodified page returns true. Args
        /// come from CurrentPipelineArgs or, failing that, from the current ContinuationManager.
        /// </summary>
        internal static bool CheckModified()
        {
            var args = Sitecore.Context.ClientPage.CurrentPipelineArgs as ClientPipelineArgs;
            if (args == null)
            {
                var managerInstance = ContinuationManager.Current;
                if (managerInstance != null)
                {
                    args = managerInstance.CurrentArgs as ClientPipelineArgs;
                }
            }
            if (args.Parameters["__checkmodified"] == "1")
            {
                // already asked once, don't bother showing dialog again
                return true;
            }
            if (args.IsPostBack)
            {
                args.Parameters["__checkmodified"] = "1";
                args.IsPostBack = false;
                bool cancelled = args.Result == "cancel";
                if (cancelled)
                {
                    args.AbortPipeline();
                }
                return !cancelled;
            }
            if (Sitecore.Context.ClientPage.Modified)
            {
                // refresh is immediate, but save collects data in the background due to XHR delays.
                SheerResponse.Eval("hhPivot.saveIfModified(request)");
                args.WaitForPostBack();
                return false;
            }

            return true;
        }

        #endregion Continuation Management

        #endregion Protected Methods and Properties
    }
}
