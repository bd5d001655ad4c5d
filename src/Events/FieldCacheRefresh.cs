using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Events;
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Events
{
	/// <summary>
	/// Clears the cached field list whenever a field definition item is saved.
	/// </summary>
	public class FieldCacheRefresh
	{
		private static readonly ID FIELD_TEMPLATE_TYPE = new ID("{455A3E98-A627-4B40-8035-E683A0331AC7}");

		public void OnItemSaved(object sender, EventArgs args)
		{
			// Takes the saved item from the first event parameter.
			var item = Event.ExtractParameter(args, 0) as Item;
			if (item.TemplateID == FIELD_TEMPLATE_TYPE)
			{
				FieldPicker.ClearFieldCache();
			}
		}
	}
}
