/*
 * Declares data shapes: an opaque four-byte lm_handle used as a pointer target, a pair of job and
 * vendor IntPtr handles, and managed vendor-code and public-key records.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Size = 4 fixes the struct at exactly one int, so lm_handle pointers step and marshal as four
/// bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct lm_handle {
    private int handle;
}

namespace FlexLm1117 {
public struct JobData {
    public IntPtr JobHandle;
    public IntPtr VendorHandle;
}

public class VendorcodePubKeyInfo_Managed {
    public int[] pubkeysize;
    public string[] pubkey;
    public IntPtr pubkey_fptr;
    public int strength;
    public int sign_level;
}

public class Vendorcode_Managed {
    private short type;
    private uint[] data;
    private uint[] keys;
    private short flexlm_version;
    private short flexlm_revision;
    private string flexlm_patch;
    private string behavior_ver;
    private uint[] trlkeys;
    private int signs;
    private int strength;
    private int sign_level;
    private VendorcodePubKeyInfo_Managed[] pubkeyinfo;
}

}
