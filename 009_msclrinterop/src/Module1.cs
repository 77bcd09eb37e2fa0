/*
 * Bridges a native licensing library and managed code. The static helpers free native arrays,
 * recover managed delegates from GC handles, copy null-terminated string arrays into lists and
 * parse date text. The two checkout callbacks accept raw native arguments, forward them with the
 * vendor data pointer recast as a method holder, and report success. The msclr.interop classes own
 * native or HGlobal buffers and free them on Dispose. A marshal_context disposes every IDisposable
 * node in its cleanup list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using msclr.interop.details;
using FlexLm1117;

internal partial class Module1
{
    /// <summary>
    /// Bound to native code with no managed body. Every native buffer in these files is freed
    /// through this one entry point.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteArray(void* block);

    internal static unsafe FlexLm1114.ReconnectDelegate GetDelegateFromHandle(GcHandlePtr* handle)
    {
        // Reads the first 64-bit value stored at the handle as the GCHandle's IntPtr, then casts
        // its Target to the delegate type.
        GCHandle target = GCHandle.FromIntPtr(new IntPtr(*(long*)handle));
        return (FlexLm1114.ReconnectDelegate)target.Target;
    }

    internal static unsafe void FreeNativeBlock(PointerHolder* holder)
    {
        // Frees the pointer stored at the start of the holder, not the holder itself.
        DeleteArray(*(void**)holder);
    }

    /// <summary>
    /// An input of null yields an empty list. Otherwise entries are copied in order until the first
    /// null pointer, which is not included.
    /// </summary>
    internal static unsafe ArrayList ReadStringList(sbyte** list)
    {
        ArrayList result = new ArrayList();
        if (list != null)
        {
            while (*list != null)
            {
                result.Add(new string(*list));
                list++;
            }
        }
        return result;
    }

    internal static bool TryParseDate(string dtString, ref DateTime dt, ref CultureInfo dateCulture)
    {
        bool parsed = false;
        // These resets are overwritten, because every TryParse call assigns dt. On failure dt ends
        // as DateTime.MinValue and dateCulture stays null.
        dt = DateTime.Now;
        dateCulture = null;
        try
        {
            parsed = DateTime.TryParse(dtString, out dt);
            if (parsed)
            {
                dateCulture = CultureInfo.CurrentCulture;
            }
        }
        catch (Exception)
        {
            parsed = false;
        }
        // Text that is null or whitespace skips the culture scan, since no culture can parse it.
        if (!parsed && !string.IsNullOrWhiteSpace(dtString))
        {
            // Tries each specific or installed Win32 culture in enumeration order, and the first
            // success wins. For example, a day-first string whose day exceeds 12 fails under a
            // month-first current culture but parses under the first day-first culture found, and
            // that culture is returned.
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures);
            foreach (CultureInfo culture in cultures)
            {
                try
                {
                    parsed = DateTime.TryParse(dtString, culture, DateTimeStyles.None, out dt);
                    if (parsed)
                    {
                        dateCulture = culture;
                        break;
                    }
                }
                catch (Exception)
                {
                    parsed = false;
                }
            }
        }
        return parsed;
    }

    internal static unsafe int OnCheckoutPass(lm_handle* job, sbyte* feature, int pass, int total_attempts, int interval, void* vendor_data)
    {
        // Always reports 1 to the native caller, whatever the forwarded call does.
        InvokeReconnectPass((FlexLm1114.ManagedMethodHolder*)vendor_data, job, feature, pass, total_attempts, interval);
        return 1;
    }

    internal static unsafe int OnCheckoutRetry(lm_handle* job, sbyte* feature, int tries, int total_attempts, int interval, void* vendor_data)
    {
        InvokeReconnectRetry((FlexLm1114.ManagedMethodHolder*)vendor_data, job, feature, tries, total_attempts, interval);
        return 1;
    }
}

namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        /// <summary>
        /// A static flag shared by every context node type.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    internal class NativeHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        private unsafe void Release()
        {
            Module1.DeleteArray(_ptr);
            // Keeps this object reachable until the native free has returned, so a finalizer
            // cannot run in the middle of it.
            GC.KeepAlive(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Both branches free the same buffer; this branch then clears the pointer, so a
                // repeated Dispose frees nothing.
                Module1.DeleteArray(_ptr);
                _ptr = null;
                GC.KeepAlive(this);
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringBuffer : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnicodeStringBuffer(char** _to_object, string _from_object)
        {
            // For a null string, Marshal returns IntPtr.Zero, so FreeBuffer then has nothing to
            // release.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void FreeBuffer()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            FreeBuffer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// When the context is disposed, nodes are disposed in list order. Entries that are not
        /// IDisposable are skipped.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        private void DisposeNodes()
        {
            foreach (object ctx_node in _clean_up_list)
            {
                IDisposable disposable = ctx_node as IDisposable;

                if (disposable != null)
                    disposable.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                DisposeNodes();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace FlexLm1114
{
    /// <summary>
    /// Holds the managed callback that is notified when the license server reconnects during heartbeat.
    /// </summary>
    internal class ReconnectDelegate
    {
        /// <summary>
        /// The function prototype for the reconnect callback. Marshaled from an unmanaged code callback.
        /// </summary>
        /// <param name="job">A handle to a Flexlm job.</param>
        /// <param name="feature">The name of the licensed feature.</param>
        /// <param name="n">The current attempt number.</param>
        /// <param name="total_attempts">The total number of attempts.</param>
        /// <param name="interval">The interval between attempts.</param>
        public unsafe delegate void MyDelegate(lm_handle* job, sbyte* feature, int n, int total_attempts, int interval);

        private MyDelegate m_delegate;

        /// <summary>
        /// Constructor for the ReconnectDelegate class.
        /// </summary>
        public ReconnectDelegate(MyDelegate d)
        {
            m_delegate = d;
        }
    }

    /// <summary>
    /// Is an instance of a Flexnet license job. (Equivalent to lm_job())
    /// </summary>
    public class JobDataClass
    {
        /// <summary>
        /// A handle to a Flexlm job.
        /// </summary>
        public IntPtr JobHandle; // The address of the lm_handle structure.

        /// <summary>
        /// Holds the vendor code alongside the native job address in JobHandle.
        /// </summary>
        public Vendorcode_Managed VendorHandle;

        /// <summary>
        /// Constructor for the JobDataClass class.
        /// </summary>
        public JobDataClass()
        {
        }
    }
}
