/*
 * Declares the native licence client's C entry points and the glue that carries its callbacks back
 * into managed code. Jobs come from flc_new_job and are released with flc_free_job. Strings the
 * client allocates for expiry, host id and server version are copied and freed through
 * TakeClientString, while the callers read flc_errstring and flc_client_version without freeing
 * them. A job's vendor data points at a ManagedMethodHolder whose Listener stores a GCHandle as a
 * 64-bit value; the Invoke methods turn that value back into the FlexLmReconnectionListener and
 * fire its reconnect events.
 */
using System;
using System.Runtime.InteropServices;
using msclr.interop.details;

internal partial class Module1
{
    /// <summary>
    /// Every DllImport below loads this library, and all its entry points use cdecl.
    /// </summary>
    private const string Client = "FlexLmClient";

    /// <summary>
    /// The client calls back with the job, feature, pass, total attempts, interval and the vendor
    /// data registered with the job.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int ClientCallback(lm_handle* job, sbyte* feature, int pass, int total_attempts, int interval, void* vendor_data);

    /// <summary>
    /// Writes the new job through the out pointer; ignore_env and use_cache take 0 or 1, which the
    /// callers derive from bool flags.
    /// </summary>
    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_new_job([MarshalAs(UnmanagedType.LPStr)] string license, int ignore_env, int use_cache, lm_handle** job);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void flc_free_job(lm_handle* job);

    /// <summary>
    /// The vendor data is passed back on each callback, and the delegates must stay alive while the
    /// job can call them, which is why the callers keep them in static fields.
    /// </summary>
    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void flc_set_callbacks(lm_handle* job, ClientCallback on_attempt, ClientCallback on_done, void* vendor_data);

    /// <summary>
    /// Returns 0 on success; with any other value, the callers read the reason from flc_errstring
    /// on the same job.
    /// </summary>
    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_checkout(lm_handle* job, [MarshalAs(UnmanagedType.LPStr)] string feature, [MarshalAs(UnmanagedType.LPStr)] string version, int count);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_checkin(lm_handle* job, [MarshalAs(UnmanagedType.LPStr)] string feature);

    /// <summary>
    /// Fills count and a client-allocated expiry string, which the callers release through
    /// TakeClientString.
    /// </summary>
    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_feature_count(lm_handle* job, [MarshalAs(UnmanagedType.LPStr)] string feature, [MarshalAs(UnmanagedType.LPStr)] string version, int* count, sbyte** expiry);

    /// <summary>
    /// The returned client-allocated list is read first and then released with flc_free_list.
    /// </summary>
    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte** flc_feature_list(lm_handle* job);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void flc_free_list(sbyte** list);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* flc_errstring(lm_handle* job);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* flc_client_version();

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_server_version(lm_handle* job, sbyte** version);

    [DllImport(Client, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int flc_composite_hostid(lm_handle* job, sbyte** hostid);

    /// <summary>
    /// Bound to flc_free under a managed name; it releases blocks the client allocated, such as the
    /// strings TakeClientString copies.
    /// </summary>
    [DllImport(Client, EntryPoint = "flc_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void FreeClientString(void* block);

    /// <summary>
    /// Copies a string the client allocated and frees the client's copy; null stays null.
    /// </summary>
    internal static unsafe string TakeClientString(sbyte* text)
    {
        if (text == null)
            return null;
        // Copying must come before the free, because the managed string cannot read the block once
        // flc_free releases it.
        string result = new string(text);
        FreeClientString(text);
        return result;
    }

    private static unsafe FlexLm1117.FlexLmReconnectionListener GetListener(FlexLm1114.ManagedMethodHolder* holder)
    {
        // Handle holds the GCHandle's IntPtr as a long; FromIntPtr restores it and Target is cast
        // to the listener, so the handle must still be allocated when a callback arrives.
        return (FlexLm1117.FlexLmReconnectionListener)GCHandle.FromIntPtr(new IntPtr(holder->Listener.Handle)).Target;
    }

    internal static unsafe void InvokeReconnectPass(FlexLm1114.ManagedMethodHolder* holder, lm_handle* job, sbyte* feature, int pass, int total_attempts, int interval)
    {
        // The feature is copied into a managed string, and the pass, attempt total and interval go
        // to FireReconnectEx unchanged.
        GetListener(holder).FireReconnectEx(job, new string(feature), pass, total_attempts, interval);
    }

    internal static unsafe void InvokeReconnectRetry(FlexLm1114.ManagedMethodHolder* holder, lm_handle* job, sbyte* feature, int tries, int total_attempts, int interval)
    {
        // Mirrors the pass routing for the done callback, giving the tries count to
        // FireReconnectDoneEx.
        GetListener(holder).FireReconnectDoneEx(job, new string(feature), tries, total_attempts, interval);
    }
}

namespace msclr.interop.details
{
    /// <summary>
    /// A GCHandle kept as a 64-bit value in unmanaged memory.
    /// </summary>
    internal struct GcHandlePtr
    {
        /// <summary>
        /// A long stays 64 bits in any process, so the holder's layout does not depend on pointer
        /// size.
        /// </summary>
        public long Handle;
    }

    internal unsafe struct PointerHolder
    {
        public void* Block;
    }
}

namespace FlexLm1114
{
    /// <summary>
    /// The vendor data handed to the client with a job: it leads the client's callbacks back to the
    /// reconnection listener.
    /// </summary>
    internal struct ManagedMethodHolder
    {
        /// <summary>
        /// NewJob allocates sizeof(ManagedMethodHolder) in unmanaged memory and writes the
        /// listener's handle into this field.
        /// </summary>
        public GcHandlePtr Listener;
    }
}
