/*
 * Serves as a managed target for reconnect callbacks. The constructor allocates a GCHandle to the
 * listener itself, and GetIntPointer turns that handle into an IntPtr that can be carried as an
 * opaque value and turned back into this object. The two Fire methods invoke whatever subscribers
 * the matching events hold, passing all five arguments on unchanged. Dispose frees the handle, and
 * after that the IntPtr no longer refers to this object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FlexLm1117 {
internal class FlexLmReconnectionListener : IDisposable {
  private FlexLmReconnectionListener.ReconnectExHandler reconnectExHandlers;
  private FlexLmReconnectionListener.ReconnectExHandler reconnectDoneExHandlers;
  /// <summary>
  /// While this handle exists, the garbage collector cannot reclaim the listener, even if no
  /// managed reference to it remains.
  /// </summary>
  private GCHandle gcHandle;

  public event FlexLmReconnectionListener.ReconnectExHandler OnReconnectEx {
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      this.reconnectExHandlers = (FlexLmReconnectionListener.ReconnectExHandler)Delegate.Combine(this.reconnectExHandlers, value);
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      this.reconnectExHandlers = (FlexLmReconnectionListener.ReconnectExHandler)Delegate.Remove(this.reconnectExHandlers, value);
    }
  }

  public event FlexLmReconnectionListener.ReconnectExHandler OnReconnectDoneEx {
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      this.reconnectDoneExHandlers = (FlexLmReconnectionListener.ReconnectExHandler)Delegate.Combine(this.reconnectDoneExHandlers, value);
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      this.reconnectDoneExHandlers = (FlexLmReconnectionListener.ReconnectExHandler)Delegate.Remove(this.reconnectDoneExHandlers, value);
    }
  }
  
  public FlexLmReconnectionListener() {
      // GCHandle.Alloc(object) makes a Normal handle: the object stays alive but is not pinned, so
      // the IntPtr names the handle rather than the object's address.
      GCHandle gCHandle = GCHandle.Alloc(this);
      this.gcHandle = gCHandle;
  }
  
  private void FreeHandle() {
      // Freeing a handle that has already been freed throws InvalidOperationException, so this
      // must run only once.
      this.gcHandle.Free();
  }
  
  public IntPtr GetIntPointer() {
      // GCHandle.FromIntPtr on this value gives back the listener, but only until Dispose frees
      // the handle.
      return GCHandle.ToIntPtr(this.gcHandle);
  }
  
  public unsafe void FireReconnectEx(lm_handle* job, string feature, int pass, int total_attempts, int interval) {
      // The local copy keeps a concurrent unsubscribe from nulling the delegate between the check
      // and the call.
      FlexLmReconnectionListener.ReconnectExHandler reconnectExHandler = this.reconnectExHandlers;
      if (reconnectExHandler != null) {
          reconnectExHandler(job, feature, pass, total_attempts, interval);
      }
  }
  
  public unsafe void FireReconnectDoneEx(lm_handle* job, string feature, int pass, int total_attempts, int interval) {
      FlexLmReconnectionListener.ReconnectExHandler reconnectExHandler = this.reconnectDoneExHandlers;
      if (reconnectExHandler != null) {
          reconnectExHandler(job, feature, pass, total_attempts, interval);
      }
  }
  
  protected virtual void Dispose(bool disposing) {
      if (disposing) {
          this.FreeHandle();
      }
  }
  
  public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The signature carries a raw lm_handle pointer, so every subscriber must be declared in an
  /// unsafe context.
  /// </summary>
  public unsafe delegate void ReconnectExHandler(lm_handle* job, string feature, int pass, int total_attempts, int interval);
}

}
