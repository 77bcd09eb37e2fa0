/*
 * Plain data holder that pairs a retention rule with two deletion flags and a day count.
 */
namespace DraroTra.Logic
{
    public class DataRetentionSetting
    {
        public DataRetentionRule Rule;

        public bool DeleteNow;
        public bool DeleteAfterDays;
        public int Days;
    }
}
