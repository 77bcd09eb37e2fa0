/*
 * Holds a licence string and relays reconnection notices from a reconnection listener to its own
 * subscribers. The constructor creates the listener and subscribes two private handlers to it.
 * When the listener fires, each handler passes only the feature name and the pass count on to the
 * matching public event; the job pointer, total attempts and interval are dropped. GetFeatureInfo
 * builds feature data from the stored licence. Dispose(true) calls ReleaseResources and suppresses
 * finalization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FlexLm1114;

namespace FlexLm1117 {
public partial class FlexLmNetClass : IDisposable {
  public string flexLicence;
  /// <summary>
  /// Combined delegate list behind OnLicenseServerReconnectAttempt; it is null while nobody is
  /// subscribed.
  /// </summary>
  private FlexLmNetClass.ReconnectionHandler reconnectAttemptHandlers;
  private FlexLmNetClass.ReconnectionHandler reconnectedHandlers;
  private Dictionary<string, JobDataClass> featureHandleDictionary;
  private FlexLmReconnectionListener reconnectionListener;
  
  public unsafe FlexLmNetClass(string flexLicence) {
      this.flexLicence = flexLicence;
      this.featureHandleDictionary = new Dictionary<string, JobDataClass>();
      this.reconnectionListener = new FlexLmReconnectionListener();
      // Both listener events are wired here, so every callback the listener fires reaches this
      // instance's handlers.
      this.reconnectionListener.OnReconnectEx += new FlexLmReconnectionListener.ReconnectExHandler(this.HandleReconnectExEvent);
      this.reconnectionListener.OnReconnectDoneEx += new FlexLmReconnectionListener.ReconnectExHandler(this.HandleReconnectDoneExEvent);
  }
  
  /// <summary>
  /// The stored licence goes along with the feature and version, and error is passed by ref to the
  /// feature-data constructor, which may set it.
  /// </summary>
  public FlexLmLicenseFeatureData GetFeatureInfo(string feature, float version, ref string error) {
      return new FlexLmLicenseFeatureData(this.flexLicence, feature, version, ref error);
  }

  public event FlexLmNetClass.ReconnectionHandler OnLicenseServerReconnectAttempt {
    // Synchronized accessors lock the instance, so two threads subscribing at once cannot
    // overwrite each other's Combine result.
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      this.reconnectAttemptHandlers = (FlexLmNetClass.ReconnectionHandler)Delegate.Combine(this.reconnectAttemptHandlers, value);
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      this.reconnectAttemptHandlers = (FlexLmNetClass.ReconnectionHandler)Delegate.Remove(this.reconnectAttemptHandlers, value);
    }
  }
  
  public event FlexLmNetClass.ReconnectionHandler OnLicenseServerReconnected {
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      this.reconnectedHandlers = (FlexLmNetClass.ReconnectionHandler)Delegate.Combine(this.reconnectedHandlers, value);
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      this.reconnectedHandlers = (FlexLmNetClass.ReconnectionHandler)Delegate.Remove(this.reconnectedHandlers, value);
    }
  }
  
  private unsafe void HandleReconnectExEvent(lm_handle* job, string feature, int pass, int total_attempts, int interval) {
      // Copying the field to a local first means an unsubscribe between the null check and the
      // call cannot turn the call into a null invocation. For example, pass 3 of 5 reaches
      // subscribers as retryAttempt 3.
      FlexLmNetClass.ReconnectionHandler reconnectionHandler = this.reconnectAttemptHandlers;
      if (reconnectionHandler != null) {
          reconnectionHandler(feature, pass);
      }
  }
  
  private unsafe void HandleReconnectDoneExEvent(lm_handle* job, string feature, int pass, int total_attempts, int interval) {
      // Same local-copy pattern; the completion notice forwards the pass count reached when
      // reconnection finished.
      FlexLmNetClass.ReconnectionHandler reconnectionHandler = this.reconnectedHandlers;
      if (reconnectionHandler != null) {
          reconnectionHandler(feature, pass);
      }
  }
  
  /// <summary>
  /// When disposing is false, nothing is released.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
      if (disposing) {
          this.ReleaseResources();
      }
  }
  
  public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
  }

  /// <summary>
  /// retryAttempt receives the listener's pass value unchanged.
  /// </summary>
  public delegate void ReconnectionHandler(string feature, int retryAttempt);
}

}
