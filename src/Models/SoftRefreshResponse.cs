/*
 * Serializable table header and rows strings, settable only within this assembly.
 */
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    [Serializable]
    public class SoftRefreshResponse
    {
        public string TableHeader { get; internal set; }
        public string TableRows { get; internal set; }
    }
}
