/*
 * Per-user record: a Sitecore ID, a username, and last-use and creation timestamps.
 */
using Sitecore.Data;
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class UserDetails
    {
        public ID UserID { get; set; }
        public string Username { get; set; }
        public DateTime LastUse { get; set; }
        public DateTime Created { get; set; }
    }
}
