/*
 * User preference values: splitter width, check-in-on-save, character count and workflow flags,
 * initial tree depth and a user-item creation time.
 */
using Sitecore.Data;
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class UserSettings
    {
        public int SplitterWidth { get; set; }
        public bool CheckInOnSave { get; set; }
        public bool ShowCharacterCount { get; set; }
        public int InitialTreeDepth { get; set; }
        public bool ShowWorkflow { get; set; }

        public DateTime UserItemCreated { get; set; }
    }
}
