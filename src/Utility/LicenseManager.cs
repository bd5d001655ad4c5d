/*
 * Stores license records as items under a fixed folder in the core database and checks each one
 * against the local machine. GetLicenses reads the matching child items lazily and turns each into
 * a LicenseDetails. It sets IsValid through ValidateLicense, which rejects a missing activation
 * key or a license expiring within a day, then passes the rest to the licensing library together
 * with a workstation profile. GetTotalLicenses sums the seat counts of valid licenses only.
 * UpdateLicense finds a license item by ID, then by key, or else creates one, and writes its
 * fields with security disabled; RemoveLicense deletes by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Exceptions;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.LicensingV3.Client;
using Cyrebex.LicensingV3.Contracts.Models;
using Cyrebex.LicensingV3.Validator.Support;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.SecurityModel;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    public static class LicenseManager
    {
        private const string LICENSE_STORAGE_ROOT = "/sitecore/system/Settings/Avtor/Licenses";
        /// <summary>
        /// Only children of the storage folder that use this template count as licenses; loading
        /// and key lookups both skip every other child.
        /// </summary>
        private static readonly ID LICENSE_TEMPLATE_ID =
            new ID("{79E168C1-B94C-448A-BDC3-5C566D5D3412}");
        /// <summary>
        /// Passed into every workstation profile built here, so profiles are tied to this
        /// application name.
        /// </summary>
        private const string APPLICATION_NAME = "Avtor";
       
        
        /// <summary>
        /// This is a lazy iterator, so each enumeration reads the database again and validates each
        /// license again, including any failure logging. Items reach the caller with IsValid
        /// already set.
        /// </summary>
        public static IEnumerable<LicenseDetails> GetLicenses()
        {
            var licenses = LoadLicenses();
            foreach (var licenseDetails in licenses)
            {
                // be sure to validate the licenses
                licenseDetails.IsValid = ValidateLicense(licenseDetails);
                yield return licenseDetails;
            }
        }

        /// <summary>
        /// Gets the total number of licenses available to users.
        /// </summary>
        internal static int GetTotalLicenses()
        {
            // Example: a valid license with 5 seats and an invalid one with 10 give 5; no licenses
            // give 0.
            return GetLicenses().Where(l => l.IsValid).Select(l => l.LicenseCount).Sum();
        }

        /// <summary>
        /// Reads only the direct children of the storage folder, in child order.
        /// </summary>
        private static IEnumerable<LicenseDetails> LoadLicenses()
        {
            var db = Database.GetDatabase("core");
            var licenseFolder = db.GetItem(LICENSE_STORAGE_ROOT);
            foreach (Item license in licenseFolder.Children)
            {
                if (license.TemplateID == LICENSE_TEMPLATE_ID)
                {
                    yield return CreateLicenseDetails(license);
                }
            }
        }

        private static LicenseDetails CreateLicenseDetails(Item license)
        {
            int licenseCount = 0;
            // A blank or non-numeric count leaves licenseCount at 0, so that license adds no seats
            // to the total.
            int.TryParse(license["LicenseCount"], out licenseCount);

            // Dates are cut to the day with .Date. IsValid starts false here and is set afterwards
            // by GetLicenses.
            var result = new LicenseDetails
                             {
                                 ActivationKey = license["ActivationKey"],
                                 ActivationKeyExpireDate = ((DateField)license.Fields["ActivationKeyExpireDate"]).DateTime.Date,
                                 ExpireDate = ((DateField)license.Fields["ExpireDate"]).DateTime.Date,
                                 LastRefresh = ((DateField)license.Fields["LastRefresh"]).DateTime.Date,
                                 IsValid = false,
                                 LicenseCount = licenseCount,
                                 LicenseID = license.ID,
                                 LicenseKey = license["LicenseKey"],
                                 LicenseType = license["LicenseType"],
                             };
            return result;
        }
        
        public static void UpdateLicense(LicenseDetails licenseDetails)
        {
            Assert.ArgumentNotNull(licenseDetails,"LicenseDetails");

            var db = Database.GetDatabase("core");

            var licenseFolder = db.GetItem(LICENSE_STORAGE_ROOT);
            Item license = null;
            // Lookup order is the stored item ID first, then the first license item with an equal
            // LicenseKey, and only then a new item. This updates an existing record instead of
            // adding a duplicate.
            if(licenseDetails.LicenseID != null && licenseDetails.LicenseID != ID.Null)
            {
                license = db.GetItem(licenseDetails.LicenseID);
            }
            if(license == null)
            {
                license =
                    licenseFolder.Children.Where(
                        i =>
                        i.TemplateID == LICENSE_TEMPLATE_ID && i["LicenseKey"] == (licenseDetails.LicenseKey)).
                        FirstOrDefault();
            }

            if(license == null)
            {
                // The item name is the key with hyphens turned into underscores, e.g. "AB-12"
                // becomes "AB_12". LicenseKey is dereferenced here, so it must not be null when a
                // new item is needed.
                license = ItemManager.CreateItem(
                    licenseDetails.LicenseKey.Replace("-", "_"),
                    licenseFolder, LICENSE_TEMPLATE_ID);
            }

            // Both dates are converted to universal time and stored as ISO strings;
            // CreateLicenseDetails reads them back and keeps only the date part.
            string activationKeyExpireDate = DateUtil.ToIsoDate(DateUtil.ToUniversalTime(licenseDetails.ActivationKeyExpireDate));
            string expireDate = DateUtil.ToIsoDate(DateUtil.ToUniversalTime(licenseDetails.ExpireDate));

            Log.Info("ActivationKeyExpireDate " + activationKeyExpireDate + ", ExpireDate: " + expireDate, new object());

            // Security is disabled so the write succeeds whatever rights the current user has.
            using (new SecurityDisabler())
            {
                using (new EditContext(license, true, false))
                {
                    license["ActivationKey"] = licenseDetails.ActivationKey;
                    license["ActivationKeyExpireDate"] = activationKeyExpireDate;
                    license["ExpireDate"] = expireDate;
                    license["LicenseCount"] = licenseDetails.LicenseCount.ToString();
                    license["LicenseKey"] = licenseDetails.LicenseKey;
                    license["LicenseType"] = licenseDetails.LicenseType;
                    // LastRefresh is stamped with the current date on every update, whatever the
                    // caller passed.
                    license["LastRefresh"] = DateUtil.IsoNowDate;
                }
            }
        }

        /// <summary>
        /// Deletes only the first license item whose LicenseKey matches; an unknown key does
        /// nothing.
        /// </summary>
        internal static void RemoveLicense(string licenseKey)
        {
            var db = Database.GetDatabase("core");
            var licenseFolder = db.GetItem(LICENSE_STORAGE_ROOT); 
            var license = licenseFolder.Children.Where(i => i.TemplateID == LICENSE_TEMPLATE_ID && i["LicenseKey"] == licenseKey).FirstOrDefault();
            if(license != null) {
                license.Delete();
            }
        }

        private static bool ValidateLicense(LicenseDetails licenseDetails)
        {
            if (string.IsNullOrEmpty(licenseDetails.ActivationKey))
            {
                return false;
            }

            // A license must expire at least one day from now. Example: at 10:00 on day D, an
            // ExpireDate of D+1 (midnight) is before D+1 10:00 and is rejected, while D+2 passes
            // this check.
            if (licenseDetails.ExpireDate < DateTime.Now.AddDays(1))
            {
                return false;
            }

            // Copies the stored fields into the library's model. LicenseKey is not copied here; it
            // reaches the check through the workstation profile.
            var eml = new ActivatedMultiLicense
                            {
                                ActivationKey = licenseDetails.ActivationKey,
                                ActivationKeyExpireDate = licenseDetails.ActivationKeyExpireDate,
                                ExpireDate = licenseDetails.ExpireDate,
                                LicenseCount = licenseDetails.LicenseCount,
                                LicenseType = licenseDetails.LicenseType,
                            };

            var validationErrors = new List<string>();
           
            var profile = CreateWorkstationProfile(licenseDetails.LicenseKey); 
           
            // The library fills validationErrors with reasons. A failure logs the profile and each
            // reason, while a success logs nothing.
            var hasValidation = WorkstationProfileSupport.VerifyActivatedLicense(eml, profile, validationErrors);

            if(!hasValidation)
            {
                Log.Info(
                    string.Format("Validating license with profile {0}, {1}, {2}, {3}", profile,
                                  eml.ActivationKeyExpireDate, eml.LicenseType, eml.ExpireDate),
                    new object());

                validationErrors.ForEach(m =>
                {
                    Log.Error("Failed to activate license '" + licenseDetails.LicenseKey + "'. Reason: " + m, licenseDetails);
                });
            }
            return hasValidation;

        }
            
       

        /// <summary>
        /// Built from the application name, the license key, this machine's name and an empty last
        /// argument. Both validation and outside callers use it, so servers with different machine
        /// names produce different profiles.
        /// </summary>
        internal static WorkstationProfile CreateWorkstationProfile(string licenseKey)
        {
            return WorkstationProfileSupport.CreateWorkstationProfile(
                APPLICATION_NAME,
                licenseKey,
                MainUtil.GetMachineName(),
                "");
        }

        internal static byte[] EncryptProfile(WorkstationProfile profile)
        {
            return LicenseValidator.EncryptProfile(profile);
        }
    }
}
