using System;
using System.Globalization;

namespace FlexLm1117 {
/// <summary>
/// What the licence source says about one feature: its count and expiry date.
/// </summary>
public class FlexLmLicenseFeatureData {
  public string Feature;
  public float Version;
  public int Count;
  /// <summary>
  /// Null when the feature never expires or the date could not be read.
  /// </summary>
  public DateTime? ExpiryDate;

  public unsafe FlexLmLicenseFeatureData(string flexLicence, string feature, float version, ref string error) {
      this.Feature = feature;
      this.Version = version;
      lm_handle* job;
      Module1.flc_new_job(flexLicence, 0, 1, &job);
      try {
          int count;
          sbyte* expiry;
          if (Module1.flc_feature_count(job, feature, FlexLmNetClass.VersionText(version), &count, &expiry) != 0) {
              error = new string(Module1.flc_errstring(job));
              return;
          }
          this.Count = count;
          DateTime date = DateTime.MinValue;
          CultureInfo culture = null;
          if (Module1.TryParseDate(Module1.TakeClientString(expiry), ref date, ref culture)) {
              this.ExpiryDate = date;
          }
      }
      finally {
          Module1.flc_free_job(job);
      }
  }
}

}
