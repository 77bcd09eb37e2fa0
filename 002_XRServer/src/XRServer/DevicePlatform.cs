/*
 * Names desktop and headset platforms; None is first, so it is the zero default.
 */
namespace XRServer {
    public enum DevicePlatform 
    { 
        None, 
        Desktop, 
        Vive, 
        Oculus, 
        WindowsMR,
        Index, 
        HoloLens,
        HoloLens2,
        MagicLeap,
        HTCFocus3
    }
}
