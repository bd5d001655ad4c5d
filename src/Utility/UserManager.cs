/*
 * Tracks which users may use the features, as items under a user folder, and keeps the number of
 * users within the total of valid license seats. ValidateUserAccess works under a lock. It loads
 * the users and the seat total and rejects everyone when the users outnumber the seats. For a
 * known user it refreshes the last-use stamp at most every two hours and resets the current user's
 * settings when the stored creation time differs. An unknown user is added only if a seat is free.
 * The reset clears profile settings and field sets and records the new item's creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Exceptions;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.SecurityModel;
using Sitecore;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    public static class UserManager 
    {
        private const string USER_STORAGE_ROOT = "/sitecore/system/Settings/Avtor/Users";
        private static readonly ID USER_TEMPLATE_ID = new ID("{D3972EA4-B18C-462A-B157-05ACCF9F060C}");

        /// <summary>
        /// Serializes ValidateUserAccess within this process.
        /// </summary>
        private static object UserAccessLock = new object();

        public static void ValidateUserAccess(string username)
        {
            lock (UserAccessLock) // protect against a race on ResetUserSettings
            {
                var users = GetAllUsers();
                var totalLicenses = LicenseManager.GetTotalLicenses();

                // Example: 3 seats and 4 users make this throw for every caller, including users
                // already registered.
                if (totalLicenses < users.Count())
                {
                    throw new LicenseManagerException("The total number of users exceeds the number of available licenses.\n\n" +
                                                      "Access to all Avtor features will be denied until the number of users is decreased to the number of available licenses.\n\n" +
                                                      "Please use the 'Avtor License Manager' located under 'Security Tools' in the desktop start menu to update the users or licenses.");
                }

                // Matching ignores case, and the first match wins.
                var user =
                    users.Where(u => u.Username.ToLower() == username.ToLower()).
                        FirstOrDefault();

                if (user != null)
                {
                    // Example: with LastUse at 09:00, a call at 10:30 writes nothing, while a call
                    // at 11:01 stores the new time. This limits writes to at most one every two
                    // hours.
                    if (user.LastUse.AddHours(2) < DateTime.Now)
                    {
                        user.LastUse = DateTime.Now;
                        UpdateUser(user);
                    }
                    // handle the issue that, should this user be re-added, we want to delete her settings
                    // so that she doesn't see something new
                    var us = UserSettingsManager.LoadUserSettings();
                    // LoadUserSettings reads the context user's profile. A creation time that
                    // differs from the user item's, as after that item was deleted and created
                    // again, resets those settings.
                    if (user.Created != us.UserItemCreated)
                    {
                        ResetUserSettings(user.Created);
                    }
                }
                else
                {
                    // Example: with 3 seats and 3 users a new name is denied; with 3 seats and 2
                    // users it is added, making 3.
                    if (totalLicenses == users.Count())
                    {
                        throw new LicenseManagerException("Access to Avtor features for user '" + username + "' is denied.\n\n" +
                                                          "The number of licenses does not allow this user access to Avtor features.\n\n" +
                                                          "Please use the 'Avtor License Manager' located under 'Security Tools' in the desktop start menu to add additional licenses or remove access from other users.");
                    }

                    // AddUser throws an ApplicationException if an item with the lower-cased name
                    // already exists.
                    AddUser(username);

                }
            }
        }

        /// <summary>
        /// Returns a materialized list, so callers can enumerate it more than once without querying
        /// the database again.
        /// </summary>
        internal static IEnumerable<UserDetails> GetAllUsers()
        {
            using (new SecurityDisabler())
            {
                var db = Database.GetDatabase("core");
                var userFolder = db.GetItem(USER_STORAGE_ROOT);

                return
                    userFolder.Children.Where(i => i.TemplateID == USER_TEMPLATE_ID).Select(
                        i => CreateUserDetails(i)).ToList();
            }
        }

        private static UserDetails CreateUserDetails(Item userDetailsItem)
        {
            // LastUse keeps the full time of day, which the two-hour check needs. Created is the
            // item's creation time and serves as its identity stamp.
            var result = new UserDetails()
                             {
                                 LastUse= ((DateField)userDetailsItem.Fields["LastUse"]).DateTime,
                                 UserID = userDetailsItem.ID,
                                 Username = userDetailsItem["Username"],
                                 Created = userDetailsItem.Statistics.Created
                             };
            return result;
        }

        private static void UpdateUser(UserDetails user)
        {
            using (new SecurityDisabler())
            {
                var db = Database.GetDatabase("core");
                var userItem = db.GetItem(user.UserID);
                using (new EditContext(userItem))
                {
                    userItem["LastUse"] = DateUtil.ToIsoDate(user.LastUse);
                }
            }
        }

        internal static void RemoveUser(ID userID)
        {
            using (new SecurityDisabler())
            {
                var db = Database.GetDatabase("core");
                var userItem = db.GetItem(userID);
                userItem.Delete();
            }
        }

        internal static void AddUser(string username)
        {
            using (new SecurityDisabler())
            {
                var db = Database.GetDatabase("core");
                var userFolder = db.GetItem(USER_STORAGE_ROOT);
                // The item is named by the lower-cased username, so names that differ only in case
                // collide; the Username field keeps the original casing.
                var userName = username.ToLower();
                if (userFolder.Children[userName] != null)
                {
                    throw new ApplicationException("Username '" + username + "' already exists.");
                }

                var newUserItem = ItemManager.CreateItem(userName, userFolder, USER_TEMPLATE_ID);
                using (new EditContext(newUserItem))
                {
                    newUserItem["Username"] = username;
                    // A new user's LastUse starts at the time of creation.
                    newUserItem["LastUse"] = DateUtil.IsoNow;
                }

                // Settings are reset only when the added user is the current context user, because
                // ResetUserSettings always works on Context.User.
                if (Context.User.Name.ToLower() == userName)
                {
                    ResetUserSettings(newUserItem.Statistics.Created);
                }

            }
        }

        private static void ResetUserSettings(DateTime userSettingsCreated)
        {
            // if we create a user item with the same name as a deleted user, there might be
            // user settings associated with the user that still exist. Thus, if we create the item and the
            // current user has one of the names, clear the user profile so the user doesn't get stuff that
            // we don't expect - and to do this here so it's consistent 
            UserSettingsManager.ClearUserSettings(Context.User);
            // After the clear the property is empty, so this returns the defaults, which are then
            // stamped with the creation time and saved.
            var us = UserSettingsManager.LoadUserSettings();
            us.UserItemCreated = userSettingsCreated;
            UserSettingsManager.SaveUserSettings(us);
            FieldSetManager.ClearFieldSets(Context.User);
        }
    }
}
