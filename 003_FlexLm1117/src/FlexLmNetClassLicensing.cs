using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using FlexLm1114;

namespace FlexLm1117 {
public partial class FlexLmNetClass {
  /// <summary>
  /// When false, every new job reads the licence environment variables afresh instead of the
  /// values the client read first.
  /// </summary>
  public bool useCachedLicenseServerValues = true;
  /// <summary>
  /// When true, only flexLicence is searched and the licence environment variables are skipped.
  /// </summary>
  public bool ignoreEnvVarLicenseValue = false;

  // Static so the client's function pointers stay valid for the life of the process.
  private static readonly unsafe Module1.ClientCallback attemptCallback = Module1.OnCheckoutPass;
  private static readonly unsafe Module1.ClientCallback doneCallback = Module1.OnCheckoutRetry;
  private IntPtr methodHolder;

  internal static string VersionText(float version) {
      return version.ToString("0.0##", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// A new client job on flexLicence, with the reconnection callbacks routed to this instance's
  /// listener.
  /// </summary>
  private unsafe lm_handle* NewJob() {
      if (this.methodHolder == IntPtr.Zero) {
          this.methodHolder = Marshal.AllocHGlobal(sizeof(ManagedMethodHolder));
          ((ManagedMethodHolder*)this.methodHolder)->Listener.Handle = this.reconnectionListener.GetIntPointer().ToInt64();
      }
      lm_handle* job;
      Module1.flc_new_job(this.flexLicence, this.ignoreEnvVarLicenseValue ? 1 : 0, this.useCachedLicenseServerValues ? 1 : 0, &job);
      Module1.flc_set_callbacks(job, attemptCallback, doneCallback, (void*)this.methodHolder);
      return job;
  }

  private static unsafe string FirstLine(lm_handle* job) {
      return new string(Module1.flc_errstring(job)).Split('\n')[0];
  }

  /// <summary>
  /// Checks out count seats of the feature in one job kept until check-in. Returns the seats
  /// checked out; features lists what the licence source names, errors the client's refusal.
  /// </summary>
  public unsafe int CheckoutLicenseFeatures(string feature, float version, int count, ref string features, ref string errors, ref List<FlexLmLicenseFeatureData> details) {
      JobDataClass held;
      bool isNew = !this.featureHandleDictionary.TryGetValue(feature, out held);
      lm_handle* job = isNew ? this.NewJob() : (lm_handle*)held.JobHandle;
      sbyte** list = Module1.flc_feature_list(job);
      ArrayList names = Module1.ReadStringList(list);
      Module1.flc_free_list(list);
      features = string.Format("Features in licence source: {0}", names.Count == 0 ? "none" : string.Join(", ", names.ToArray()));
      if (Module1.flc_checkout(job, feature, VersionText(version), count) != 0) {
          errors = new string(Module1.flc_errstring(job));
          if (isNew) {
              Module1.flc_free_job(job);
          }
          return 0;
      }
      if (isNew) {
          this.featureHandleDictionary[feature] = new JobDataClass { JobHandle = (IntPtr)job };
      }
      string error = null;
      details.Add(this.GetFeatureInfo(feature, version, ref error));
      return count;
  }

  /// <summary>
  /// Checks in the feature's job; returns count when it was held, else 0 with the reason in
  /// features.
  /// </summary>
  public unsafe int CheckinLicenseFeatures(string feature, float version, int count, ref string features) {
      JobDataClass held;
      if (!this.featureHandleDictionary.TryGetValue(feature, out held)) {
          features = string.Format("Feature {0} v{1} is not checked out by this client.", feature, VersionText(version));
          return 0;
      }
      lm_handle* job = (lm_handle*)held.JobHandle;
      int result = Module1.flc_checkin(job, feature);
      features = result == 0 ? string.Format("Checked in {0} v{1}.", feature, VersionText(version)) : new string(Module1.flc_errstring(job));
      this.featureHandleDictionary.Remove(feature);
      Module1.flc_free_job(job);
      return result == 0 ? count : 0;
  }

  /// <summary>
  /// The licence source's count of the feature; 0 on a refusal, with its first line in error and
  /// the whole text in errors. expiryDate is only changed when the source gives a readable date.
  /// </summary>
  public unsafe int GetLicenseFeatureCount(string feature, float version, ref string error, ref string errors, ref DateTime expiryDate) {
      lm_handle* job = this.NewJob();
      try {
          int count;
          sbyte* expiry;
          if (Module1.flc_feature_count(job, feature, VersionText(version), &count, &expiry) != 0) {
              error = FirstLine(job);
              errors = new string(Module1.flc_errstring(job));
              return 0;
          }
          DateTime date = DateTime.MinValue;
          CultureInfo culture = null;
          if (Module1.TryParseDate(Module1.TakeClientString(expiry), ref date, ref culture)) {
              expiryDate = date;
          }
          return count;
      }
      finally {
          Module1.flc_free_job(job);
      }
  }

  public unsafe string GetCompositeHostId(ref string error) {
      lm_handle* job = this.NewJob();
      try {
          sbyte* hostId;
          if (Module1.flc_composite_hostid(job, &hostId) != 0) {
              error = new string(Module1.flc_errstring(job));
              return null;
          }
          return Module1.TakeClientString(hostId);
      }
      finally {
          Module1.flc_free_job(job);
      }
  }

  public unsafe string GetClientFlexVersion() {
      return new string(Module1.flc_client_version());
  }

  public unsafe string GetServerFlexVersion(ref string error) {
      lm_handle* job = this.NewJob();
      try {
          sbyte* version;
          if (Module1.flc_server_version(job, &version) != 0) {
              error = new string(Module1.flc_errstring(job));
              return null;
          }
          return Module1.TakeClientString(version);
      }
      finally {
          Module1.flc_free_job(job);
      }
  }

  /// <summary>
  /// True when the FlexNet Licensing Service is installed and running on this machine.
  /// </summary>
  public bool CheckFlexNetPublisherService() {
      try {
          return ServiceController.GetServices().Any(s => s.ServiceName == "FlexNet Licensing Service" && s.Status == ServiceControllerStatus.Running);
      }
      catch (Exception) {
          return false;
      }
  }

  /// <summary>
  /// One seat of the feature; result1 lists what the licence source names, result2 holds the
  /// refusal.
  /// </summary>
  public bool CheckoutLicense(string feature, float version, ref string result1, ref string result2) {
      List<FlexLmLicenseFeatureData> details = new List<FlexLmLicenseFeatureData>();
      return this.CheckoutLicenseFeatures(feature, version, 1, ref result1, ref result2, ref details) == 1;
  }

  public bool CheckinLicense(string feature) {
      string features = null;
      return this.CheckinLicenseFeatures(feature, 0f, 1, ref features) == 1;
  }

  /// <summary>
  /// Checks in and frees every job still held, then the callback holder and the listener.
  /// </summary>
  private unsafe void ReleaseResources() {
      foreach (KeyValuePair<string, JobDataClass> held in this.featureHandleDictionary) {
          Module1.flc_checkin((lm_handle*)held.Value.JobHandle, held.Key);
          Module1.flc_free_job((lm_handle*)held.Value.JobHandle);
      }
      this.featureHandleDictionary.Clear();
      if (this.methodHolder != IntPtr.Zero) {
          Marshal.FreeHGlobal(this.methodHolder);
          this.methodHolder = IntPtr.Zero;
      }
      this.reconnectionListener.Dispose();
  }
}

}
