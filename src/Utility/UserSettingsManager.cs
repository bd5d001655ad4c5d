/*
 * Stores each user's settings as JSON in a custom property of the current user's profile, with
 * defaults when none are stored. It also exposes a ShowBucketItems option kept in the user
 * registry. ClearUserSettings blanks the property for a given user, so that user's next load
 * returns the defaults.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Newtonsoft.Json;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.ContentSearch;
using Sitecore.ContentSearch.Utilities;
using Sitecore.Security.Accounts;
using Sitecore.Web.UI.HtmlControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    public static class UserSettingsManager
    {
        public const string USER_SETTINGS_PROPERTY_NAME = "PivotUserSettings";

        public static UserSettings LoadUserSettings()
        {
            UserSettings userSettings = null;
            // Always reads Context.User, while ClearUserSettings takes an explicit user.
            string userSettingsJson = Context.User.Profile.GetCustomProperty(USER_SETTINGS_PROPERTY_NAME);
            if (!string.IsNullOrEmpty(userSettingsJson))
            {
                userSettings = JsonConvert.DeserializeObject<UserSettings>(userSettingsJson);
            }

            // An empty property, or stored JSON that deserializes to null, gives the defaults:
            // splitter width 250 and tree depth 2.
            if (userSettings == null)
            {
                userSettings = new UserSettings
                                   {
                                       SplitterWidth = 250,
                                       InitialTreeDepth = 2
                                   };
            }
            return userSettings;
        }

        public static void SaveUserSettings(UserSettings userSettings)
        {
            Context.User.Profile.SetCustomProperty(USER_SETTINGS_PROPERTY_NAME, JsonConvert.SerializeObject(userSettings));
            // The profile is saved right after each write.
            Context.User.Profile.Save();
        }
        public static bool ShowBucketItems
        {
            get
            {
                var contentSearchSettings = ContentSearchManager.Locator.GetInstance<IContentSearchConfigurationSettings>();
                // bucket items should be shown since they will not display otherwise! This is because they
                // are always hidden in the content tree
                if (!contentSearchSettings.ItemBucketsEnabled())
                {
                    // While item buckets are disabled the getter always returns true, whatever is
                    // stored, though the setter still writes the registry value.
                    return true;
                }

                // Returns false when no value has been stored.
                return Registry.GetBool("/Current_User/UserOptions.View.ShowBucketItems", false);
            }
            set { Registry.SetBool("/Current_User/UserOptions.View.ShowBucketItems", value); }
        }

        internal static void ClearUserSettings(User user)
        {
            // An empty string makes LoadUserSettings fall back to the defaults on the next load.
            user.Profile.SetCustomProperty(UserSettingsManager.USER_SETTINGS_PROPERTY_NAME, string.Empty);
            user.Profile.Save();
        }
    }

}
