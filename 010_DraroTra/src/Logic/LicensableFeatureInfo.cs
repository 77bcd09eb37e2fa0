/*
 * Describes one licensable feature whose limit and expiry date are filled from saved FlexLM
 * feature data, looked up by name through Global.FlexLicManager while the object is built. The
 * per-license feature, when named and found, supplies its count as Limit and its expiry date. A
 * required feature, when named but missing or with a count of zero, forces Limit back to 0. Every
 * value is fixed once the constructor returns, since no property has a setter.
 */
using System;

namespace DraroTra.Logic
{
    public class LicensableFeatureInfo
    {
        private String _id;
        private String _name;
        private String _description;
        private int _limit;
        private DateTime? _expiryDate;
        private String _perLicenseFlexLmFeature;
        private String _requiresFlexLmFeature;

        public String Id
        {
            get { return _id; }
        }

        public String Name
        {
            get { return _name; }
        }

        public String Description
        {
            get { return _description; }
        }

        public int Limit
        {
            get { return _limit; }
        }

        public DateTime? ExpiryDate
        {
            get { return _expiryDate; }
        }

        public String PerLicenseFlexLmFeature
        {
            get { return _perLicenseFlexLmFeature; }
        }

        public String RequiresFlexLmFeature
        {
            get { return _requiresFlexLmFeature; }
        }

        public LicensableFeatureInfo(String id, String name, String description, String perLicenseFlexLmFeature, String requiresFlexLmFeature)
        {
            _id = id;
            _name = name;
            _description = description;
            _perLicenseFlexLmFeature = perLicenseFlexLmFeature;
            // Limit starts at 0, so an unnamed or unfound per-license feature leaves this feature
            // with no licenses.
            _limit = 0;
            _requiresFlexLmFeature = requiresFlexLmFeature;

            if (perLicenseFlexLmFeature != null)
            {
                var feature = Global.FlexLicManager.GetSavedFeatureBasicInfo(perLicenseFlexLmFeature);
                if (feature != null)
                {
                    _limit = feature.Count;
                    _expiryDate = feature.ExpiryDate;
                }
            }

            if (requiresFlexLmFeature != null)
            {
                var requiresFeature = Global.FlexLicManager.GetSavedFeatureBasicInfo(requiresFlexLmFeature);
                // Example: with a per-license count of 5, a required feature with count 0 makes
                // Limit 0, while a required count of 3 leaves Limit at 5.
                if (requiresFeature == null || requiresFeature.Count == 0)
                {
                    // The required FlexLM feature is not available, so this feature is not available either.
                    _limit = 0;

                    // Enforce the expiration date of the required feature as well.
                    if (requiresFeature != null && requiresFeature.ExpiryDate != null && requiresFeature.ExpiryDate < _expiryDate)
                    {
                        // If _expiryDate is still null, the lifted < comparison gives false, so
                        // that null date is not replaced here.
                        _expiryDate = requiresFeature.ExpiryDate;
                    }
                }
            }
        }
    }
}
