/*
 * Serializable pair of strings for treeview children and field columns.
 */
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	[Serializable]
	public class GetTreeviewChildrenResponse
	{
		public string TreeviewChildren { get; set; }
		public string FieldColumns { get; set; }
	}
}
