/*
 * Keeps a single settings item in the core database and exposes its EULA checkbox. GetSettingsItem
 * creates that item under the Avtor settings root when it is missing, so the first read or write
 * of EulaAgree brings it into being.
 */
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.SecurityModel;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    public static class SettingsManager
    {
        private const string SETTINGS_STORAGE_ROOT = "/sitecore/system/Settings/Avtor/Settings";
        private static readonly ID SETTINGS_TEMPLATE_ID = new ID("{10AA3E10-408C-45D7-A4C6-9CA2EA01D741}");
        private const string AVTOR_SETTINGS_ROOT = "/sitecore/system/Settings/Avtor";

        public static bool EulaAgree
        {
            get
            {
                // The getter can create the settings item as well, but without disabling security.
                var item = GetSettingsItem();
                return ((CheckboxField)item.Fields["EulaAgree"]).Checked;
            }

            set
            {
                using (new SecurityDisabler())
                {
                    var item = GetSettingsItem();
                    // The edit runs inside a SecurityDisabler so the setter also works for users
                    // without write access to the item.
                    using (new EditContext(item))
                    {
                        ((CheckboxField)item.Fields["EulaAgree"]).Checked = value;
                    }
                }
            }
        }

        private static Item GetSettingsItem()
        {
            var db = Database.GetDatabase("core");
            var item = db.GetItem(SETTINGS_STORAGE_ROOT);

            if (item == null)
            {
                var root = db.GetItem(AVTOR_SETTINGS_ROOT);
                // The new item's name "Settings" under the Avtor root matches
                // SETTINGS_STORAGE_ROOT, so later lookups find it.
                return ItemManager.CreateItem("Settings", root, SETTINGS_TEMPLATE_ID);
            }
            return item;
        }
    }
}
