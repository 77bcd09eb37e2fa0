/*
 * Builds a single shared list of two-letter region codes paired with English region names, taken
 * from the .NET specific cultures, and answers lookups against it. The first call to GetInstance
 * creates the instance, and its constructor fills the list, so every later call reads the same
 * list, sorted by English name. Some methods work with codes carrying the "Country_" prefix, such
 * as "Country_FR", and add or strip the prefix around a match on the bare code. Matches are exact
 * and case-sensitive; a miss gives null or false.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraroTra.Logic
{
    public class CountrySelectionHelper
    {
        /// <summary>
        /// Holds code and name pairs ordered by name, replaced once by SetCountryList and read by
        /// every lookup.
        /// </summary>
        private List<KeyValuePair<string, string>> countryCodesAndEnglishNameList;
        private static CountrySelectionHelper Instance;

        public static CountrySelectionHelper GetInstance()
        {
            if (Instance == null) Instance = new CountrySelectionHelper();

            return Instance;
        }

        private string isoPrefix = "Country_";

        private CountrySelectionHelper()
        {
            countryCodesAndEnglishNameList = new List<KeyValuePair<string, string>>();
            SetCountryList();
        }

        public string GetIsoPrefix()
        {
            return isoPrefix;
        }

        private void SetCountryList()
        {
            // Keyed by region code, so when several cultures share a region, such as en-US and
            // es-US, only the first name seen is kept.
            SortedDictionary<string, string> uniqueMap = new SortedDictionary<string, string>();
            List<KeyValuePair<string, string>> valList;
            foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo regionInfo = new RegionInfo(cultureInfo.Name);
                // Regions whose English name is "World" are left out.
                if (!uniqueMap.ContainsKey(regionInfo.TwoLetterISORegionName) &&
                    !regionInfo.EnglishName.Equals("World"))
                    uniqueMap.Add(regionInfo.TwoLetterISORegionName, regionInfo.EnglishName);
            }

            // The dictionary's key order is replaced here by a sort on English name, using
            // string.CompareTo and so the current culture's rules.
            valList = uniqueMap.ToList();

            //sort by value
            valList.Sort(delegate(KeyValuePair<string, string> key, KeyValuePair<string, string> value)
            {
                return key.Value.CompareTo(value.Value);
            });

            countryCodesAndEnglishNameList = valList;
        }

        public List<KeyValuePair<string, string>> GetCountryList()
        {
            // Returns the stored list itself, so a caller's changes are seen by every user of the
            // instance.
            return countryCodesAndEnglishNameList;
        }

        public string GetISOCodeFromCountryName(string country)
        {
            return countryCodesAndEnglishNameList.Where(a => a.Value.Equals(country)).Select(a => a.Key)
                .FirstOrDefault();
        }

        public string GetCountryFolderUserIdFromISOCode(string isoCode)
        {
            bool contains = countryCodesAndEnglishNameList.Where(a => a.Key.Equals(isoCode)).Any();
            // Only a listed code gains the prefix, so "FR" becomes "Country_FR" and an unlisted
            // code yields null.
            if (contains) return isoPrefix + isoCode;

            return null;
        }

        public string GetCountryNameFromISOCode(string IsoCode)
        {
            return countryCodesAndEnglishNameList.Where(a => a.Key.Equals(IsoCode)).Select(a => a.Value)
                .FirstOrDefault();
        }

        public string GetCountryNameFromStrippedIsoCode(string isoCode)
        {
            // Assumes a prefixed input and drops its first eight characters unchecked, so
            // "Country_FR" is looked up as "FR".
            string strippedIsoCode = isoCode.Substring(isoPrefix.Length, isoCode.Length - isoPrefix.Length);

            return countryCodesAndEnglishNameList.Where(a => a.Key.Equals(strippedIsoCode)).Select(a => a.Value)
                .FirstOrDefault();
        }

        public List<string> GetListOfISOCodes()
        {
            return countryCodesAndEnglishNameList.Select(a => a.Key).ToList();
        }

        public List<string> GetListOfPrefixedISOCodes()
        {
            List<string> newList = new List<string>();

            foreach (string val in countryCodesAndEnglishNameList.Select(a => a.Key).ToList())
                newList.Add(isoPrefix + val);

            return newList;
        }

        public List<string> GetListOfCountryNames()
        {
            return countryCodesAndEnglishNameList.Select(a => a.Value).ToList();
        }

        public bool CompareStringToISOCodes(string code)
        {
            return countryCodesAndEnglishNameList.Select(a => a.Key).ToList().Contains(code);
        }

        public bool CompareStringToCountryName(string countryName)
        {
            return countryCodesAndEnglishNameList.Select(a => a.Value).ToList().Contains(countryName);
        }

        public bool ComparePrefixedIsoCodes(string code)
        {
            bool returnBool = false;

            // A bare code such as "FR" returns false, while "Country_FR" returns true when FR is
            // listed.
            if (code.StartsWith(isoPrefix))
            {
                string strippedIsoCode = code.Substring(isoPrefix.Length);

                returnBool = countryCodesAndEnglishNameList.Where(a => a.Key == strippedIsoCode).Any();
            }

            return returnBool;
        }
    }
}
