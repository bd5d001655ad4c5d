/*
 * Serves a download of a Sitecore item subtree as CSV or XML, with everything chosen by query
 * parameters. Page_Load reads the root item, a named pivot field set and the export options. It
 * then picks a renderer from the f parameter and ends the response, so any other f value writes no
 * body. Both renderers share RenderRow, which walks the tree and hands each language version that
 * passes the filters to a format-specific callback. Field values and the extra computed columns
 * come from the IItemExporter created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Shell;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service
{
  public class ExportItems : System.Web.UI.Page
  {
      private IItemExporter _itemExporter;

      public ExportItems()
      {
          _itemExporter = new ItemExporter();
      }

      protected void Page_Load(object sender, EventArgs e)
      {
          var item = GetRootItem();
          var fieldSet = GetFieldSet();
          var options = GetExportOptions();

          switch (GetFormat())
          {
              case "csv":
                  RenderCsv(item, fieldSet, options);
                  break;
              case "xml":
                  RenderXml(item, fieldSet, options);
                  break;
          }

          Response.End();
      }

      private void RenderCsv(Item rootItem, PivotFieldSet fieldSet, ExportOptions options)
      {
          Response.ContentType = "text/csv";
          Response.AppendHeader("content-disposition", "attachment;filename=ItemExport.csv");

          RenderCsvHeader(rootItem, fieldSet, options);
          // Each row is the quoted ID and full path, then the custom-field values, then the
          // field-set values, joined by commas and ended with CRLF. The comma after the custom
          // block is written only when that block is non-empty, so no blank cell sits between the
          // path and the fields.
          RenderRow(rootItem, fieldSet, options, true, (item, customFieldInfos, fieldInfos) =>
            {
                Response.Write(RenderCsvValue(item.ID.ToString()) + "," + RenderCsvValue(item.Paths.FullPath) + ",");

                if (customFieldInfos.Any())
                {
                  Response.Write(string.Join(",", customFieldInfos.Select(v => RenderCsvValue(v.Value))) + ",");
                }
                Response.Write(string.Join(",", fieldInfos.Select(v => RenderCsvValue(v.Value))) + "\r\n");
            });
      }

      private void RenderCsvHeader(Item rootItem, PivotFieldSet fieldSet, ExportOptions options)
      {
          Response.OutputStream.WriteByte(239);
          Response.OutputStream.WriteByte(187);
          Response.OutputStream.WriteByte(191);

          Response.Write(RenderCsvValue("ID") + "," + RenderCsvValue("Path"));

          // Custom-field names are written unquoted, one column per name; an option whose name
          // list is null adds no column.
          foreach (var option in options.CustomFields)
          {
            var customFieldNames = _itemExporter.GetCustomFieldNames(option);
            if (customFieldNames != null)
            {
              foreach (var name in customFieldNames)
              {
                Response.Write("," + name);
              }
            }
          }

          foreach (var pivotField in fieldSet.Fields)
          {
              // A header cell holds the display name of the field's definition item, looked up by
              // ID in the root item's database. A field whose item is not found gets no header
              // cell.
              var field = rootItem.Database.GetItem(new ID(pivotField.FieldID));

              if (field != null)
              {
                  Response.Write("," + RenderCsvValue(field.DisplayName));
              }
          }
          Response.Write("\r\n");
      }

      private string RenderCsvValue(string value)
      {
        // Null or empty values become an empty quoted cell. Otherwise quotes are doubled and CR
        // and LF become a backslash followed by r or n, so a value with a line break still takes
        // one line of the file.
        if (string.IsNullOrEmpty(value))
        {
          return "\"\"";
        }

        return "\"" + value.Replace("\"", "\"\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
      }

      private void RenderXml(Item rootItem, PivotFieldSet fieldSet, ExportOptions options)
      {
          Response.ContentType = "application/xml";
          Response.AppendHeader("content-disposition", "attachment;filename=ItemExport.xml");

          // Disposing the writer at the end of the using block flushes everything, including the
          // closing ItemExport element, before Response.End; XML passes false for
          // includeEmptyField.
          using (var writer = new XmlTextWriter(Response.OutputStream, Encoding.UTF8))
          {
              writer.WriteStartElement("ItemExport");
              RenderRow(rootItem, fieldSet, options, false, (item, customFieldInfos, fieldInfos) =>
              {
                  _itemExporter.ExportItemAsXml(item, customFieldInfos, fieldInfos, writer, null);
              });
              writer.WriteEndElement();
          }
      }

      /// <summary>
      /// Handles the item first and then each child recursively, giving pre-order output over the
      /// whole subtree. For each requested language the item is reloaded in that language, which
      /// gives its latest version there. A language with no versions is skipped for this item only,
      /// and its children are still visited.
      /// </summary>
      private void RenderRow(Item item, PivotFieldSet fieldSet, ExportOptions options, bool includeEmptyField, Action<Item, List<ExportFieldInfo>, List<ExportFieldInfo>> renderItem)
      {
        foreach(var lang in options.Languages)
        {
          var langItem = item.Database.GetItem(item.ID, lang);
          if (langItem.Versions.Count == 0)
          {
            continue;
          }
          var itemVersionsToCheck = new List<Item>{langItem};
          // When lp=1, the version valid for publishing now is added as a second row unless it has
          // the same version number as the latest one, so a language yields one or two rows.
          if (options.IncludeLastPublishedVersion)
          {
            var lastPublishedVersion = langItem.Publishing.GetValidVersion(DateTime.Now, true);
            if (lastPublishedVersion != null && lastPublishedVersion.Version != langItem.Version)
            {
              itemVersionsToCheck.Add(lastPublishedVersion);
            }
          }

          foreach(var versionedItem in itemVersionsToCheck)
          {
            var fieldInfos = _itemExporter.GetFieldValues(versionedItem, fieldSet.Fields.Select(f => new ID(f.FieldID)), includeEmptyField);
          
            var customFieldInfos = _itemExporter.GetCustomFieldValues(versionedItem, options, Request.Url.Scheme, Request.Url.DnsSafeHost);

            // With ex=1, a version whose field-set values are all null is dropped; custom-field
            // values do not count toward this check.
            if (options.ExcludeItemsWithNoFields && !fieldInfos.Where(v => v.Value != null).Any())
            {
              continue;
            }

            renderItem(versionedItem, customFieldInfos, fieldInfos);
          }
        }

        foreach (Item child in item.Children)
        {
          RenderRow(child, fieldSet, options, includeEmptyField, renderItem);
        }
      }

      private ExportOptions GetExportOptions()
      {
        var exportOptions = new ExportOptions
        {
          ExcludeItemsWithNoFields = GetExcludeItemsWithNoFields(),
          Languages = GetLanguages(),
          CustomFields = GetCustomFields(),
          IncludeLastPublishedVersion = GetIncludeLastPublishedVersion()
        };

        // Each insert goes to index 0, so the last one inserted ends up first. With two languages,
        // lp=1 and dn=1 the list becomes Language, Version, IsLastPublishedVersion, DisplayName.
        // Version is always present, and Language only when more than one language loaded.
        if (exportOptions.IncludeLastPublishedVersion)
        {
          exportOptions.CustomFields.Insert(0, CustomField.IsLastPublishedVersion);
        }

        exportOptions.CustomFields.Insert(0, CustomField.Version);

        if (exportOptions.Languages.Count() > 1)
        {
          exportOptions.CustomFields.Insert(0, CustomField.Language);
        }

        return exportOptions;
      }

      private bool GetIncludeLastPublishedVersion()
      {
        return Request.Params["lp"] == "1";
      }

      private IList<CustomField> GetCustomFields()
      {
        var fields = new List<CustomField>();

        // A column is added only when its parameter is exactly "1", and columns keep this fixed
        // order whatever order the parameters have in the URL.
        AddFieldsFromParameter(fields, "dn", CustomField.DisplayName);
        AddFieldsFromParameter(fields, "tn", CustomField.TemplateName);
        AddFieldsFromParameter(fields, "st", CustomField.Statistics);
        AddFieldsFromParameter(fields, "pb", CustomField.Publishable);
        AddFieldsFromParameter(fields, "ws", CustomField.WorkflowState);
        AddFieldsFromParameter(fields, "pu", CustomField.PreviewUrl);
        AddFieldsFromParameter(fields, "ceu", CustomField.ContentEditorUrl);

        return fields;
      }

      private void AddFieldsFromParameter(List<CustomField> customFields, string parameter, CustomField customField)
      {
        if (Request.Params[parameter] == "1")
        {
          customFields.Add(customField);
        }
      }

      private IList<Language> GetLanguages()
      {
        var languages = new List<Language>();
        var languageParam = Request.Params["la"];
        // A missing or empty la falls back to the context language. A value such as "," splits to
        // nothing and gives an empty list, so no item rows are rendered.
        if (string.IsNullOrEmpty(languageParam))
        {
          languages.Add(Sitecore.Context.Language);
        }
        else
        {
          var languageNames = languageParam.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
          foreach (var languageName in languageNames)
          {
            // A name that fails to load is logged and skipped, so the other languages still export
            // and fewer languages count toward the Language column check.
            try
            {
              languages.Add(LanguageManager.GetLanguage(languageName));
            }
            catch(Exception ex)
            {
              Log.Error("Export items couldnt load language " + languageName, ex, this);
            }
          }
        }

        return languages;
      }

      private Item GetRootItem()
      {
          var database = Database.GetDatabase(Request.Params["db"]);
          return database.GetItem(Request.Params["id"]);
      }

      private PivotFieldSet GetFieldSet()
      {
          // Both sides are lower-cased, so the match ignores case, and the first field set with
          // that name wins; without fs the name sought is empty.
          var fieldSetName = (Request.Params["fs"] ?? string.Empty).ToLower();
          // With no such field set the export holds no field columns, as the grid shows none.
          return FieldSetManager.LoadFieldSets().Where(pfs => pfs.FieldSetName.ToLower() == fieldSetName).FirstOrDefault() ?? new PivotFieldSet { Fields = new List<PivotFieldSet.PivotField>() };
      }

      private bool GetExcludeItemsWithNoFields()
      {
          return Request.Params["ex"] == "1";
      }

      private string GetFormat()
      {
          return Request.Params["f"];
      }
  }
}
