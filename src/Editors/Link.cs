/*
 * Edits a link field whose value is XML: the Value setter accepts raw XML or base64-encoded XML,
 * parses it into _xmlValue, and SetValue puts a readable path or URL into the visible text box.
 * RenderControl adds a hidden input holding the base64 XML, and Update and UndoChange keep that
 * input in step with the visible box on the client. ProcessEvent routes toolbar events; the dialog
 * events go through Insert, which starts the InsertLink client pipeline. That pipeline first shows
 * a modal dialog, then on postback replaces _xmlValue with the dialog result. Follow opens the
 * linked item or URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Collections.Specialized;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using Sitecore.Collections;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Link editor field.
    /// </summary>
    public class Link : Text
    {
        #region Fields
        /// <summary>
        /// Parsed link XML shared by SetValue, GetXmlValue, GetHandle and Follow; it is assigned by
        /// the Value setter and by the InsertLink postback. GetHandle and Follow read it without a
        /// null check, so they assume Value has been assigned first.
        /// </summary>
        private XmlValue _xmlValue;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the name of the undo event.
        /// </summary>
        /// <value>The name of the undo event.</value>
        public override string UndoEventName
        {
            get
            {
                // Matches the "contentlink:undo" entry in GetHandledEvents, which ProcessEvent
                // routes to UndoChange.
                return "contentlink:undo";
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field type should be counted when rendering the character count statistics.
        /// </summary>
        protected override bool SupportCharCount
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Link" /> class.
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public Link(StateBag viewState) : base(viewState)
        {
            Class = "scContentControl hhLinkEditor";
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            // The two field type IDs this editor is registered for.
            return new[] { new ID("{5833222D-D676-475D-9E85-0ECEF2D60AAA}"), new ID("{DDB9A128-5662-4314-8B79-6D859A708B69}") };
        }

        /// <summary>
        /// Returns a list of events that this control subscribes to
        /// </summary>
        /// <returns>String list of events</returns>
        public override string[] GetHandledEvents()
        {
            // Each name here is a case in ProcessEvent, so adding an event means changing both
            // lists.
            return new[] { "contentlink:bucketlink", "contentlink:internallink", "contentlink:media", "contentlink:externallink", "contentlink:anchorlink", "contentlink:mailto", "contentlink:javascript", "contentlink:follow", "contentlink:clear", "contentlink:undo" };
        }
        
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public override string Value
        {
            get
            {
                return base.Value;
            }

            set
            {
                string xml = value;
                // A value not starting with "<" is taken as base64, the form GetXmlValue writes
                // into the hidden input; "<link ...>" markup passes through unchanged.
                if (!string.IsNullOrEmpty(xml) && !value.StartsWith("<", StringComparison.InvariantCulture))
                {
                    try
                    {
                        // Turns spaces back into '+', which base64 uses and which can arrive as
                        // spaces after URL or form encoding. If decoding fails, the empty catch
                        // keeps xml as the original string.
                        xml = Encoding.UTF8.GetString(Convert.FromBase64String(xml.Replace(' ', '+')));
                    }
                    catch
                    {
                    }
                }

                this._xmlValue = new XmlValue(xml, "link");
                // SetValue overwrites base.Value with display text, so the Value getter returns a
                // path or URL, not the XML.
                this.SetValue();
            }
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        private void SetValue()
        {
            // An empty path after the switch means the display falls back to the url attribute.
            string path = string.Empty;
            string linkType = this._xmlValue.GetAttribute("linktype");
            if (!string.IsNullOrEmpty(linkType))
            {
                string id = string.Empty;
                switch (linkType)
                {
                    case "internal":
                        id = this._xmlValue.GetAttribute("id");
                        // IsID screens out malformed text before new ID is built; an empty or
                        // invalid id leaves path empty.
                        if (!string.IsNullOrEmpty(id) && Sitecore.Data.ID.IsID(id))
                        {
                            var item = Sitecore.Client.ContentDatabase.GetItem(new ID(id));
                            if (item == null)
                            {
                                // When the item is not in the content database, the raw id is
                                // shown so the box is not blank.
                                path = id;
                            }
                            else
                            {
                                string itemPath = item.Paths.Path;
                                // Worked case: "/sitecore/content/Home/About" becomes
                                // "/Home/About", then "/Home/About.aspx" when LinkManager adds the
                                // .aspx extension.
                                if (itemPath.StartsWith("/sitecore/content", StringComparison.InvariantCulture))
                                {
                                    itemPath = itemPath.Substring("/sitecore/content".Length);
                                }

                                if (Sitecore.Links.LinkManager.AddAspxExtension)
                                {
                                    itemPath += ".aspx";
                                }

                                path = itemPath;
                            }
                        }

                        break;
                    case "media":
                        id = this._xmlValue.GetAttribute("id");
                        if (!string.IsNullOrEmpty(id) && Sitecore.Data.ID.IsID(id))
                        {
                            Item mediaItem = Sitecore.Client.ContentDatabase.GetItem(new ID(id));
                            if (mediaItem == null)
                            {
                                path = id;
                            }
                            else
                            {
                                string mediaPath = mediaItem.Paths.Path;
                                // Worked case: "/sitecore/media library/Images/logo" becomes
                                // "/Images/logo"; media paths never get ".aspx".
                                if (mediaPath.StartsWith("/sitecore/media library", StringComparison.InvariantCulture))
                                {
                                    mediaPath = mediaPath.Substring("/sitecore/media library".Length);
                                }

                                path = mediaPath;
                            }
                        }
                        break;
                }
            }

            // External, anchor, mailto and javascript links, and any link type not listed, leave
            // path empty, so they display their url attribute.
            if (path != String.Empty)
            {
                base.Value = path;
            }
            else
            {
                base.Value = this._xmlValue.GetAttribute("url");
            }
        }
        
        /// <summary>
        /// Renders the control to the specified HmtlTextWriter.
        /// </summary>
        /// <param name="writer">The output stream.</param>

        public override void RenderControl(HtmlTextWriter writer)
        {
            // The base renders the visible box; the hidden input that follows has the id ID +
            // "_xml", which Update and UndoChange address by that id.
            base.RenderControl(writer);
            
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_xml");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            // Base64 keeps the XML markup intact inside the attribute, and the Value setter
            // decodes this same form.
            writer.AddAttribute(HtmlTextWriterAttribute.Value, this.GetXmlValue());
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Gets the XML value.
        /// </summary>
        /// <returns>The XML value.</returns>
        private string GetXmlValue()
        {
            // Returns an empty string before any XML is loaded.
            if (this._xmlValue != null && this._xmlValue.Xml != null)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(this._xmlValue.ToString()));
            }

            return string.Empty;
        }

        /// <summary>
        /// Handle a client page event
        /// </summary>
        /// <param name="message">The client page event message</param>
        public override void ProcessEvent(FrontEndEvent message)
        {
            var eventHandler = message.EventHandler;

            // The dialog cases pass a dialog URL and size values that reach InsertLink as
            // args.Parameters; the internal link dialog sets only a width, most others only a
            // height.
            switch (eventHandler)
            {
                case "contentlink:bucketlink":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Bucket link.aspx",
                        new NameValueCollection {{"width", "1300"}, {"height", "700"}});
                    break;
                case "contentlink:internallink":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Internal link.aspx",
                        new NameValueCollection {{"width", "685"}});
                    break;
                case "contentlink:media":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Media link.aspx",
                        new NameValueCollection {{"umwn", "1"}});
                    break;
                case "contentlink:externallink":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/External link.aspx",
                        new NameValueCollection {{"height", "425"}});
                    break;
                case "contentlink:anchorlink":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Anchor link.aspx",
                        new NameValueCollection {{"height", "335"}});
                    break;
                case "contentlink:mailto":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Mail link.aspx",
                        new NameValueCollection {{"height", "335"}});
                    break;
                case "contentlink:javascript":
                    Insert(
                        "/sitecore/shell/Applications/Dialogs/Javascript link.aspx",
                        new NameValueCollection {{"height", "418"}});
                    break;
                case "contentlink:follow":
                    this.Follow();
                    break;
                case "contentlink:clear":
                    // Clearing goes through the Value setter, which rebuilds _xmlValue from an
                    // empty string and resets the display text. Update then sends both the visible
                    // and the hidden value to the client.
                    this.Value = string.Empty;
                    this.Update();
                    this.NotifyClientOfChange();
                    break;
                case "contentlink:undo":
                    this.UndoChange();
                    break;
            }
        }

        /// <summary>
        /// Inserts a link.
        /// </summary>
        /// <param name="dialogUrl">The dialog URL.</param>
        /// <param name="parameters">The parameters.</param>
        private void Insert(string dialogUrl, NameValueCollection parameters)
        {
            // The dialog URL rides in the same collection so InsertLink can read it as
            // args.Parameters["url"].
            parameters.Add("url", dialogUrl);
            
            // Starts a client pipeline that calls this control's InsertLink method; SetPipeline
            // passes the pipeline ID to the response so the dialog postback resumes it.
            Sitecore.Pipelines.Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "InsertLink", parameters);
            SheerResponse.SetPipeline(pipeline.ID);
        }

        /// <summary>
        /// Inserts a link.
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        protected void InsertLink(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // InsertLink runs twice. The first pass opens the dialog and waits; the postback pass
            // receives the dialog result.
            if (args.IsPostBack)
            {
                // An empty result or the text "undefined" leaves the field and _xmlValue
                // unchanged.
                if (!string.IsNullOrEmpty(args.Result) && (args.Result != "undefined"))
                {
                    // The result is parsed as XML directly, with no base64 step as in the Value
                    // setter.
                    _xmlValue = new XmlValue(args.Result, "link");
                    SetValue();
                    this.Update();
                    this.NotifyClientOfChange();
                }

                return;
            }

            // Null width or height values are passed on as they are to ShowModalDialog.
            var url = new UrlString(args.Parameters["url"]);
            string width = args.Parameters["width"];
            string height = args.Parameters["height"];
            // The handle carries root, folder, database, language and the current XML (see
            // GetHandle), and it is attached to the dialog URL.
            var handle = this.GetHandle();
            handle.Add(url);
            url.Append("ro", this.Source);
            url.Add("la", this.ItemLanguage.ToString());
            // Passes the current request's sc_content query value through to the dialog.
            url.Append("sc_content", WebUtil.GetQueryString("sc_content"));
            SheerResponse.ShowModalDialog(url.ToString(), width, height, string.Empty, true);
            args.WaitForPostBack();
        }

        /// <summary>
        /// Updates this instance.
        /// </summary>
        private void Update()
        {
            // Pushes the visible text and the base64 XML to their two client elements and marks
            // the item modified.
            SheerResponse.EnableOutput();
            SheerResponse.SetAttribute(this.ID, "value", this.Value);
            SheerResponse.SetAttribute(this.ID + "_xml", "value", this.GetXmlValue());
            SheerResponse.SetModified(true);
        }

        /// <summary>
        /// Gets the handle.
        /// </summary>
        /// <returns>A URL handle.</returns>
        protected virtual UrlHandle GetHandle()
        {
            // The ro and fo values come from GetRootAndFolder; va is the current link XML, so
            // _xmlValue must be set.
            string root;
            string folder;
            this.GetRootAndFolder(out root, out folder);

            var handle = new UrlHandle();
            handle["ro"] = root;
            handle["fo"] = folder;
            handle["db"] = Sitecore.Client.ContentDatabase.Name;
            handle["la"] = this.ItemLanguage.Name;
            handle["va"] = this._xmlValue.ToString();
            return handle;
        }

        /// <summary>
        /// Gets the root and folder.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <param name="folder">The folder.</param>
        protected virtual void GetRootAndFolder(out string root, out string folder)
        {
            string source = this.Source;
            root = folder = string.Empty;
            bool folderOnly = false;
            // A leading "~" sets folder only. For "~/sitecore/content/Home", folder becomes Home's
            // ID and root stays empty; without "~", root and folder both get that ID. If the path
            // does not resolve, both stay empty.
            if (source.StartsWith("~", StringComparison.InvariantCulture))
            {
                source = StringUtil.Mid(source, 1);
                folderOnly = true;
            }

            Item item = Sitecore.Client.ContentDatabase.GetItem(source);
            if (item != null)
            {
                folder = item.ID.ToString();
                if (!folderOnly)
                {
                    root = folder;
                }
            }
        }

        /// <summary>
        /// Follows this linl.
        /// </summary>
        private void Follow()
        {
            // Internal and media links open the Content editor at the item id; external and mailto
            // links open their url in a new window. Javascript and anchor links show an alert, and
            // any other type does nothing.
            string linkType = this._xmlValue.GetAttribute("linktype");
            switch (linkType)
            {
                case "internal":
                case "media":
                    {
                        string id = this._xmlValue.GetAttribute("id");
                        if (string.IsNullOrEmpty(id))
                        {
                            return;
                        }

                        Sitecore.Shell.Framework.Windows.RunApplication("Content editor", "fo=" + id);
                        return;
                    }

                case "external":
                case "mailto":
                    {
                        string url = this._xmlValue.GetAttribute("url");
                        if (string.IsNullOrEmpty(url))
                        {
                            return;
                        }

                        // Backslashes and single quotes are escaped so the url fits inside the
                        // single-quoted string in window.open.
                        string escapedUrl = url.Replace("\\", "\\\\").Replace("'", "\\'");
                        SheerResponse.Eval("window.open('" + escapedUrl + "', '_blank')");
                        return;
                    }

                case "javascript":
                    SheerResponse.Alert(Sitecore.Globalization.Translate.Text("You cannot follow a Javascript link."));
                    break;
                case "anchor":
                    SheerResponse.Alert(Sitecore.Globalization.Translate.Text("You cannot follow an Anchor link."));
                    break;
            }
        }

        /// <summary>
        /// Undoes a change.
        /// </summary>
        protected override void UndoChange()
        {
            // After the base undo, the hidden input is resent from _xmlValue so the client XML
            // matches.
            base.UndoChange();
            SheerResponse.SetAttribute(this.ID + "_xml", "value", GetXmlValue());
        }
        #endregion
    }
}
