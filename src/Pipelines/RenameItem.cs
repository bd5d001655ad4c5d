/*
 * Overrides steps of the platform's rename pipeline. CheckPermissions and CheckShadows validate
 * the item, and GetNewName prompts for a name and stores it in the client page's server properties
 * under "Name". Execute renames the item with that stored name, and UpdateTreeCaption sends it to
 * the client tree. Each step reloads the item through GetItem and aborts with "Item not found."
 * when it is missing. GetNewName must run before Execute and UpdateTreeCaption, which read "Name"
 * back.
 */
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Validators;
using Sitecore.Data.Validators.ItemValidators;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Web.UI;
using Sitecore.Web.UI.Sheer;
using System.Web;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
  public class RenameItem : Sitecore.Shell.Framework.Pipelines.RenameItem
  {
    public override void CheckPermissions(ClientPipelineArgs args)
    {
      //Avtor: Check to make sure the user can save changes.
      if (Default.CheckModified())
      {
        var item = GetItem(args);
        if (item == null)
        {
          this.HandleItemNotFound(args);
          return;
        }
        if (!item.Access.CanRename())
        {
          SheerResponse.Alert(Translate.Text("You do not have permission to rename \"{0}\".", item.DisplayName), new string[0]);
          args.AbortPipeline();
          return;
        }
      }
    }

    public override void CheckShadows(ClientPipelineArgs args)
    {
      // On the postback, "yes" clears Result and IsPostBack so the next step starts fresh, "no"
      // aborts, and any other answer continues.
      if (args.IsPostBack)
      {
        if (args.Result == "yes")
        {
          args.Result = string.Empty;
          args.IsPostBack = false;
        }
        else if (args.Result == "no")
        {
          args.AbortPipeline();
        }
      }
      else
      {
        Item item = GetItem(args);
        if (item == null)
        {
          this.HandleItemNotFound(args);
          return;
        }
        string message = GetCheckShadowsMessage(item);
        if (!string.IsNullOrEmpty(message))
        {
          SheerResponse.Confirm(message);
          args.WaitForPostBack();
        }
      }
    }

    public override void GetNewName(ClientPipelineArgs args)
    {
      if (args.IsPostBack)
      {
        // A null or empty result, or the literal text "null" or "undefined", is taken as a
        // cancelled prompt.
        if (args.Result == null || args.Result.Length == 0 || args.Result == "null" || args.Result == "undefined")
        {
          args.AbortPipeline();
          return;
        }
        // A whitespace-only name such as "   " gets an alert and a fresh prompt with an empty
        // field instead of aborting.
        if (args.Result.Trim().Length == 0)
        {
          SheerResponse.Alert("The name cannot be blank.", new string[0]);
          SheerResponse.Input("Enter a new name for the item:", string.Empty, Settings.ItemNameValidation, "'$Input' is not a valid name.", Settings.MaxItemNameLength, "Rename");
          args.WaitForPostBack();
          return;
        }
        Item item = GetItem(args);
        if (item == null)
        {
          this.HandleItemNotFound(args);
          return;
        }
        // For language items, an invalid name brings the prompt back with the rejected text
        // prefilled; IsValidLanguage has already shown the reason.
        if (item.TemplateID == TemplateIDs.Language && !IsValidLanguage(args.Result))
        {
          SheerResponse.Input("Enter a name for the new item:", args.Result, Settings.ItemNameValidation, "'$Input' is not a valid name.", Settings.MaxItemNameLength, "Rename");
          args.WaitForPostBack();
          return;
        }
        // Execute and UpdateTreeCaption read the accepted name from this server property.
        Context.ClientPage.ServerProperties["Name"] = args.Result;
        args.IsPostBack = false;
        return;
      }
      else
      {
        Item currentItem = GetItem(args);
        if (currentItem == null)
        {
          this.HandleItemNotFound(args);
          return;
        }
        SheerResponse.Input("Enter a new name for the item:", currentItem.Name, Settings.ItemNameValidation, "'$Input' is not a valid name.", Settings.MaxItemNameLength, "Rename");
        args.WaitForPostBack();
        return;
      }
    }

    private void HandleItemNotFound(ClientPipelineArgs args)
    {
      SheerResponse.Alert("Item not found.", new string[0]);
      args.AbortPipeline();
    }

    /// <summary>
    /// The check fails when the name is already a language in the content database or when
    /// Language.CreateCultureInfo throws for it, and each failure shows its own alert before
    /// returning false.
    /// </summary>
    private static bool IsValidLanguage(string name)
    {
      if (LanguageManager.IsLanguageNameDefined(Context.ContentDatabase, name))
      {
        SheerResponse.Alert("The language is already defined in this database.", new string[0]);
        return false;
      }
      bool result = true;
      try
      {
        Language.CreateCultureInfo(name);
      }
      catch
      {
        result = false;
      }
      if (!result)
      {
        SheerResponse.Alert(string.Format("The name \"{0}\" is not a valid or supported culture identifier.", name), new string[0]);
        return false;
      }
      return true;
    }

    public override void Execute(ClientPipelineArgs args)
    {
      string newName = StringUtil.GetString(Context.ClientPage.ServerProperties["Name"]);
      // The same cancel values as in GetNewName are skipped, so nothing is renamed when no usable
      // name was stored.
      if (!string.IsNullOrEmpty(newName) && newName != "null" && newName != "undefined")
      {
        var item = GetItem(args);
        if (item == null)
        {
          this.HandleItemNotFound(args);
          return;
        }

        // Rename's return value is treated as an error message, and an empty string means success.
        string errorMessage = Rename(item, newName);
        if (!string.IsNullOrEmpty(errorMessage))
        {
          SheerResponse.Alert(errorMessage, new string[0]);
          args.AbortPipeline();
        }
      }
    }

    public void UpdateTreeCaption(ClientPipelineArgs args)
    {
      string newName = StringUtil.GetString(Context.ClientPage.ServerProperties["Name"]);
      ID id = new ID(args.Parameters["id"]);
      string shortenedId = id.ToShortID().ToString();
      // The short ID identifies the tree node, and JavaScriptStringEncode keeps quotes in the name
      // from breaking the evaluated call.
      SheerResponse.Eval("hhPivot.updateTreeCaption('" + shortenedId + "','" + HttpUtility.JavaScriptStringEncode(newName) + "')");
    }
  }
}
