/*
 * Tests whether a license feature is available by checking it out and immediately back in through
 * the FlexLm native libraries. Each public check sets licFeature to its own feature name and calls
 * the 11.14 library first; if that call throws, it repeats the same steps with the 11.10 library.
 * A failed checkout stores the native error pointer in PreviousErrorMessage, which
 * LicenseServerError later reads, and a success clears it. The five check methods differ only in
 * feature name and log label.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class LicenseCheck : MonoBehaviour
{
    public static LicenseCheck Instance;
    /// <summary>
    /// Passed as the feature version in every checkout.
    /// </summary>
    public float licFeatureVersion = 19.2f;

    /// <summary>
    /// Passed unchanged as the first argument of every native call; nothing in this class assigns
    /// it.
    /// </summary>
    public  string licFile;

    /// <summary>
    /// Overwritten by each check method before use, so any value set beforehand does not affect the
    /// checks.
    /// </summary>
    public string licFeature;

    /// <summary>
    /// Error pointer from the most recent failed checkout. It is zero after a success or before any
    /// check, and a check where both libraries throw leaves it unchanged.
    /// </summary>
    IntPtr PreviousErrorMessage = new IntPtr(0);

    /// <summary>
    /// Native checkout that returns true when the feature is granted. Otherwise it writes a pointer
    /// to an ANSI error string into error, which callers release with the same library's
    /// FreeBuffer.
    /// </summary>
    [DllImport("FlexLm1114Native", EntryPoint = "CheckoutLicense", CallingConvention = CallingConvention.Cdecl)]
    static extern bool CheckoutLicense_11_14(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature,
        float version,
        ref IntPtr error);

    /// <summary>
    /// Native check-in that hands the feature back so the availability test does not keep it.
    /// </summary>
    [DllImport("FlexLm1114Native", EntryPoint = "CheckinLicense", CallingConvention = CallingConvention.Cdecl)]
    static extern bool CheckinLicense_11_14(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature);

    [DllImport("FlexLm1114Native", EntryPoint = "GetFeatureUserCount", CallingConvention = CallingConvention.Cdecl)]
    static extern bool GetFeatureUserCount_11_14(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature,
        int version);

    /// <summary>
    /// Releases an error string allocated by the 11.14 library; each failed checkout calls it once,
    /// after PtrToStringAnsi has copied the text.
    /// </summary>
    [DllImport("FlexLm1114Native", EntryPoint = "FreeBuffer", CallingConvention = CallingConvention.Cdecl)]
    static extern void FreeBuffer_11_14(IntPtr stringPointer);

    //==================================================

    [DllImport("FlexLm1110Native", EntryPoint = "CheckoutLicense", CallingConvention = CallingConvention.Cdecl)]
    static extern bool CheckoutLicense_11_10(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature,
        float version,
        ref IntPtr error);

    /// <summary>
    /// These 11.10 bindings mirror the 11.14 ones and are used only when a call into the 11.14
    /// library throws.
    /// </summary>
    [DllImport("FlexLm1110Native", EntryPoint = "CheckinLicense", CallingConvention = CallingConvention.Cdecl)]
    static extern bool CheckinLicense_11_10(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature);

    [DllImport("FlexLm1110Native", EntryPoint = "GetFeatureUserCount", CallingConvention = CallingConvention.Cdecl)]
    static extern bool GetFeatureUserCount_11_10(
        [MarshalAs(UnmanagedType.LPStr)] string licFile,
        [MarshalAs(UnmanagedType.LPStr)] string feature,
        int version);

    [DllImport("FlexLm1110Native", EntryPoint = "FreeBuffer", CallingConvention = CallingConvention.Cdecl)]
    static extern void FreeBuffer_11_10(IntPtr stringPointer);

    /// <summary>
    /// Keeps the first instance as the shared Instance; later copies leave it unchanged.
    /// </summary>
    void Start()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    /// <summary>
    /// True when the last failed checkout left a non-zero error pointer. Update uses this after a
    /// failed check to decide between quitting and skipping the request.
    /// </summary>
    public bool LicenseServerError()
    {
        if (PreviousErrorMessage == new IntPtr(0))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks FBX_DEFAULT, the feature Update requires before each poll and again before each
    /// conversion.
    /// </summary>
    public bool CheckForUnityLicense()
    {
        IntPtr error = new IntPtr(0);
        licFeature = "FBX_DEFAULT";
        bool result;
        try
        {
            // A granted license is checked in at once, so the check holds no seat; only
            // availability is tested.
            if (CheckoutLicense_11_14(licFile, licFeature, licFeatureVersion,
                    ref error))
            {
                CheckinLicense_11_14(licFile, licFeature);

                Debug.Log("Valid licence found - Unity");
                PreviousErrorMessage = new IntPtr(0);;
                result = true;
            }
            else
            {
                // The pointer is kept for LicenseServerError, then its text is logged and the
                // buffer released through the library that produced it.
                PreviousErrorMessage = error;
                var str = Marshal.PtrToStringAnsi(error);
                Debug.Log("Valid licence was not found\r\n" + str);
                FreeBuffer_11_14(error);
                result = false;
            }
        }
        catch
        {
            // Any exception from the 11.14 call, such as the library or entry point failing to
            // load, leads here to the 11.10 library with the same steps.
            try
            {
                Debug.Log("Falling back to Flex 11.10 logic");
                // Fallback checkout against the 11.10 library with the same file, feature and
                // version.
                if (CheckoutLicense_11_10(licFile, licFeature, licFeatureVersion,
                    ref error))
                {
                    CheckinLicense_11_10(licFile, licFeature);

                    Debug.Log("Valid licence found - Unity");
                    PreviousErrorMessage = new IntPtr(0);;
                    result = true;

                }
                else
                {
                    PreviousErrorMessage = error;
                    var str = Marshal.PtrToStringAnsi(error);
                    Debug.Log("Valid licence was not found\r\n" + str);
                    FreeBuffer_11_10(error);
                    result = false;
                }
            }
            catch
            {
                // When the fallback throws too, the result is false and PreviousErrorMessage keeps
                // its earlier value.
                Debug.Log("Flex 11.10 Failed");
                return false;
            }
            
        }

        return result;
    }


    /// <summary>
    /// Same checkout, check-in and fallback steps as CheckForUnityLicense for the FBX_UNREAL
    /// feature, logging "Unreal" on success; the result and PreviousErrorMessage follow the same
    /// rules.
    /// </summary>
    public bool CheckForUnrealLicense()
    {
        IntPtr error = new IntPtr(0);
        licFeature = "FBX_UNREAL";
        bool result;
        try
        {
            if (CheckoutLicense_11_14(licFile, licFeature, licFeatureVersion,
                    ref error))
            {
                CheckinLicense_11_14(licFile, licFeature);

                Debug.Log("Valid licence found - Unreal");
                PreviousErrorMessage = new IntPtr(0);
                result = true;
            }
            else
            {
                PreviousErrorMessage = error;
                var str = Marshal.PtrToStringAnsi(error);
                Debug.Log("Valid licence was not found\r\n" + str);
                FreeBuffer_11_14(error);
                result = false;
            }
        }
        catch
        {
            try
            {
                Debug.Log("Falling back to Flex 11.10 logic");
                if (CheckoutLicense_11_10(licFile, licFeature, licFeatureVersion,
                    ref error))
                {
                    CheckinLicense_11_10(licFile, licFeature);

                    Debug.Log("Valid licence found - Unreal");
                    PreviousErrorMessage = new IntPtr(0);
                    result = true;

                }
                else
                {
                    PreviousErrorMessage = error;
                    var str = Marshal.PtrToStringAnsi(error);
                    Debug.Log("Valid licence was not found\r\n" + str);
                    FreeBuffer_11_10(error);
                    result = false;
                }
            }
            catch
            {
                Debug.Log("Flex 11.10 Failed");
                return false;
            }
            
        }

        return result;
    }


    /// <summary>
    /// Same checkout, check-in and fallback steps as CheckForUnityLicense for the FBX_VRED feature,
    /// logging "VRED" on success; the result and PreviousErrorMessage follow the same rules.
    /// </summary>
    public bool CheckForVREDLicense() 
    {
        IntPtr error = new IntPtr(0);
        licFeature = "FBX_VRED";
        bool result;
        try
        {
            if (CheckoutLicense_11_14(licFile, licFeature, licFeatureVersion,
                    ref error))
            {
                CheckinLicense_11_14(licFile, licFeature);

                Debug.Log("Valid licence found - VRED");
                PreviousErrorMessage = new IntPtr(0);;
                result = true;
            }
            else
            {
                PreviousErrorMessage = error;
                var str = Marshal.PtrToStringAnsi(error);
                Debug.Log("Valid licence was not found\r\n" + str);
                FreeBuffer_11_14(error);
                result = false;
            }
        }
        catch
        {

            Debug.Log("Falling back to Flex 11.10 logic");

            try
            {
                if (CheckoutLicense_11_10(licFile, licFeature, licFeatureVersion,
                    ref error))
                {
                    CheckinLicense_11_10(licFile, licFeature);

                    Debug.Log("Valid licence found - VRED");
                    PreviousErrorMessage = new IntPtr(0);;
                    result = true;

                }
                else
                {
                    PreviousErrorMessage = error;
                    var str = Marshal.PtrToStringAnsi(error);
                    Debug.Log("Valid licence was not found\r\n" + str);
                    FreeBuffer_11_10(error);
                    result = false;
                }
            }
            catch
            {
                Debug.Log("Flex 11.10 Failed");
                return false;
            }
            
        }

        return result;
    }

    /// <summary>
    /// Same checkout, check-in and fallback steps as CheckForUnityLicense for the FBX_MAYA feature,
    /// logging "Maya" on success; the result and PreviousErrorMessage follow the same rules.
    /// </summary>
    public bool CheckForMAYALicense()
    {
        IntPtr error = new IntPtr(0);
        licFeature = "FBX_MAYA";
        bool result;
        try
        {
            if (CheckoutLicense_11_14(licFile, licFeature, licFeatureVersion,
                    ref error))
            {
                CheckinLicense_11_14(licFile, licFeature);

                Debug.Log("Valid licence found - Maya");
                PreviousErrorMessage = new IntPtr(0);;
                result = true;
            }
            else
            {
                PreviousErrorMessage = error;
                var str = Marshal.PtrToStringAnsi(error);
                Debug.Log("Valid licence was not found\r\n" + str);
                FreeBuffer_11_14(error);
                result = false;
            }
        }
        catch
        {

            Debug.Log("Falling back to Flex 11.10 logic");

            try
            {
                if (CheckoutLicense_11_10(licFile, licFeature, licFeatureVersion,
                    ref error))
                {
                    CheckinLicense_11_10(licFile, licFeature);

                    Debug.Log("Valid licence found - Maya");
                    PreviousErrorMessage = new IntPtr(0);;
                    result = true;

                }
                else
                {
                    PreviousErrorMessage = error;
                    var str = Marshal.PtrToStringAnsi(error);
                    Debug.Log("Valid licence was not found\r\n" + str);
                    FreeBuffer_11_10(error);
                    result = false;
                }
            }
            catch
            {
                Debug.Log("Flex 11.10 Failed");
                return false;
            }
            
        }

        return result;
    }

    /// <summary>
    /// Same checkout, check-in and fallback steps as CheckForUnityLicense for the FBX_ALIAS
    /// feature, logging "Alias" on success; the result and PreviousErrorMessage follow the same
    /// rules.
    /// </summary>
    public bool CheckForALIASLicense()
    {
        IntPtr error = new IntPtr(0);
        licFeature = "FBX_ALIAS";
        bool result;
        try
        {
            if (CheckoutLicense_11_14(licFile, licFeature, licFeatureVersion,
                    ref error))
            {
                CheckinLicense_11_14(licFile, licFeature);

                Debug.Log("Valid licence found - Alias");
                PreviousErrorMessage = new IntPtr(0);
                result = true;
            }
            else
            {
                PreviousErrorMessage = error;
                var str = Marshal.PtrToStringAnsi(error);
                Debug.Log("Valid licence was not found\r\n" + str);
                FreeBuffer_11_14(error);
                result = false;
            }
        }
        catch
        {

            Debug.Log("Falling back to Flex 11.10 logic");

            try
            {
                if (CheckoutLicense_11_10(licFile, licFeature, licFeatureVersion,
                    ref error))
                {
                    CheckinLicense_11_10(licFile, licFeature);

                    Debug.Log("Valid licence found - Alias");
                    PreviousErrorMessage = new IntPtr(0);
                    result = true;

                }
                else
                {
                    PreviousErrorMessage = error;
                    var str = Marshal.PtrToStringAnsi(error);
                    Debug.Log("Valid licence was not found\r\n" + str);
                    FreeBuffer_11_10(error);
                    result = false;
                }
            }
            catch
            {
                Debug.Log("Flex 11.10 Failed");
                return false;
            }
            
        }

        return result;
    }

}
