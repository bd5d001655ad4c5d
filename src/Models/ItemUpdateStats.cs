/*
 * Counters for skipped, updated, unaltered and total items, plus a log path and a re-export file
 * name.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class ItemUpdateStats
    {
        public int Skipped { get; set; }
        public int Updated { get; set; }
        public int Unaltered { get; set; }

        public int TotalItems { get; set; }

        public string LogPath { get; set; }

        public string ReExportFilename { get; set; }
    }
}
