/*
 * Describes one changed item: its ID, version, revision string, changed fields and a workflow
 * command ID.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class ChangedItemInfo
    {
        public string ItemID { get; set; }
        public int Version { get; set; }
        public string Revision { get; set; }
        public ChangedFieldInfo[] Fields { get; set; }
        public string WorkflowCommandID { get; set; }
    }
}
