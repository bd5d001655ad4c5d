// Stand-in for the maker's licensing client (Cyrebex.LicensingV3), which cannot be had here.
// It always refuses: no activation ever verifies, so the add-on's licence check stays in force.
using System;
using System.Collections.Generic;
using System.Text;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.LicensingV3.Contracts.Models
{
    public class ActivatedMultiLicense
    {
        public string ActivationKey { get; set; }
        public DateTime ActivationKeyExpireDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public int LicenseCount { get; set; }
        public string LicenseType { get; set; }
    }

    public class WorkstationProfile
    {
        public string ApplicationName { get; set; }
        public string LicenseKey { get; set; }
        public string MachineName { get; set; }
        public string Extra { get; set; }

        public override string ToString()
        {
            return ApplicationName + "|" + LicenseKey + "|" + MachineName + "|" + Extra;
        }
    }
}

namespace Cyrebex.LicensingV3.Validator.Support
{
    public static class WorkstationProfileSupport
    {
        public static WorkstationProfile CreateWorkstationProfile(string applicationName, string licenseKey, string machineName, string extra)
        {
            return new WorkstationProfile { ApplicationName = applicationName, LicenseKey = licenseKey, MachineName = machineName, Extra = extra };
        }

        /// <summary>The stand-in never verifies an activation.</summary>
        public static bool VerifyActivatedLicense(ActivatedMultiLicense license, WorkstationProfile profile, List<string> validationErrors)
        {
            validationErrors.Add("The licensing stand-in verifies no activation.");
            return false;
        }
    }
}

namespace Cyrebex.LicensingV3.Client
{
    public static class LicenseValidator
    {
        /// <summary>Plain bytes of the profile: there is no licence server here to read it.</summary>
        public static byte[] EncryptProfile(WorkstationProfile profile)
        {
            return Encoding.UTF8.GetBytes(profile.ToString());
        }
    }
}
