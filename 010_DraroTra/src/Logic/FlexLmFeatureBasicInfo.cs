/*
 * Holds a feature's name, count and optional expiry date, fixed in the constructor and exposed
 * only through read-only properties.
 */
using System;

namespace DraroTra.Logic
{
    public class FlexLmFeatureBasicInfo
    {
        private string _name;
        private int _count;
        /// <summary>
        /// Null when the constructor was given no expiry date.
        /// </summary>
        private DateTime? _expiryDate;

        public string Name
        {
            get { return _name; }
        }

        public int Count
        {
            get { return _count; }
        }

        public DateTime? ExpiryDate
        {
            get { return _expiryDate; }
        }

        public FlexLmFeatureBasicInfo(string name, int count, DateTime? expiryDate)
        {
            _name = name;
            _count = count;
            _expiryDate = expiryDate;
        }
    }
}
