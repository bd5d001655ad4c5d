/*
 * Keeps the current user's pivot field sets in their profile: all sets are stored as one JSON list
 * under PivotFieldSets, and the selected set's name under PivotSelectedFieldSet. Each read
 * deserializes the list anew, so callers edit a copy and must save it back through SaveFieldSet or
 * SaveFieldSets for the change to last. GetCurrentFieldSet matches the selected name exactly,
 * while SaveFieldSet matches names ignoring case.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    using System.Collections.Generic;
    using System.Linq;
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    using Newtonsoft.Json;
    using Sitecore;
    using Sitecore.Security.Accounts;

    public static class FieldSetManager
    {
        public const string FIELD_SET_USER_PROPERTY_NAME = "PivotFieldSets";
        public const string SELECTED_FIELDSET_PROPERTY_NAME = "PivotSelectedFieldSet";

        public static List<PivotFieldSet> LoadFieldSets()
        {
            List<PivotFieldSet> returnValue;
            // A missing or empty property gives an empty list, so callers never receive null from
            // this method.
            var savedFieldSets = Context.User.Profile.GetCustomProperty(FIELD_SET_USER_PROPERTY_NAME);
            if (!string.IsNullOrEmpty(savedFieldSets))
            {
                returnValue = JsonConvert.DeserializeObject<List<PivotFieldSet>>(savedFieldSets);
            }
            else
            {
                returnValue = new List<PivotFieldSet>();
            }
            return returnValue;
        }

        /// <summary>
        /// Saves all fieldsets for the user as a single json blob
        /// </summary>
        /// <param name="fieldSets"></param>
        public static void SaveFieldSets(List<PivotFieldSet> fieldSets)
        {
            Context.User.Profile.SetCustomProperty(FIELD_SET_USER_PROPERTY_NAME, JsonConvert.SerializeObject(fieldSets));
            // Saving an empty list also clears the selected name, so no selection points at a set
            // that no longer exists.
            if (!fieldSets.Any())
            {
                Context.User.Profile.SetCustomProperty(SELECTED_FIELDSET_PROPERTY_NAME, "");
            }
            Context.User.Profile.Save();
        }

        public static void SelectFieldSet(string selectedFieldSet)
        {
            Sitecore.Context.User.Profile.SetCustomProperty(FieldSetManager.SELECTED_FIELDSET_PROPERTY_NAME, selectedFieldSet);
            Sitecore.Context.User.Profile.Save();
        }

        public static string GetSelectedFieldSetName()
        {
            // A user with nothing stored gets "" instead of null.
            return Sitecore.Context.User.Profile.GetCustomProperty(FieldSetManager.SELECTED_FIELDSET_PROPERTY_NAME) ?? "";
        }

        public static PivotFieldSet GetCurrentFieldSet()
        {
            var selectedFieldSet = FieldSetManager.GetSelectedFieldSetName();
            // Exact, case-sensitive match; returns null when nothing is selected or the named set
            // is not in the stored list.
            return FieldSetManager.LoadFieldSets().Where(cs =>
                  cs.FieldSetName == selectedFieldSet).FirstOrDefault();
        }

        public static void SaveFieldSet(string updatedFieldSetName, PivotFieldSet editedFieldSet)
        {
            // For example, saving "Main" replaces a stored "MAIN"; the edited set is then inserted
            // at the front under its own name.
            updatedFieldSetName = updatedFieldSetName.ToLower();
            var fieldSets = FieldSetManager.LoadFieldSets();
            var existingfieldSet = fieldSets.Where(cs => cs.FieldSetName.ToLower() == updatedFieldSetName).FirstOrDefault();
            if (existingfieldSet != null)
            {
                fieldSets.Remove(existingfieldSet);
            }

            fieldSets.Insert(0, editedFieldSet);
            FieldSetManager.SaveFieldSets(fieldSets);
        }

        /// <summary>
        /// Acts on the given user rather than the context user, emptying both properties before
        /// saving the profile.
        /// </summary>
        internal static void ClearFieldSets(User user)
        {
            user.Profile.SetCustomProperty(FieldSetManager.SELECTED_FIELDSET_PROPERTY_NAME, "");
            user.Profile.SetCustomProperty(FieldSetManager.FIELD_SET_USER_PROPERTY_NAME, "");
            user.Profile.Save();
        }
    }
}
