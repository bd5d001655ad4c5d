/*
 * Handles item saves: when the saved item, taken from the first event parameter, uses the
 * template-field template, the FieldPicker field cache is cleared.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Events;
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Events
{
	public class FieldCacheRefresh
	{
		public void OnItemSaved(object sender, EventArgs args)
		{
			var item = Event.ExtractParameter(args, 0) as Item;
			if (item.TemplateID == TemplateIDs.TemplateField)
			{
				FieldPicker.ClearFieldCache();
			}
		}
	}
}
