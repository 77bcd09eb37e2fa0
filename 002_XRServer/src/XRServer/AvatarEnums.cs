/*
 * Declares avatar appearance options: combinable body-part flags plus single-choice eyewear,
 * gender and headwear values.
 */
using System;

namespace XRServer {
    [Flags]
    public enum AvatarBody {
        None = 0,
        Head = 1 << 0, 
        /// <summary>
        /// Head and Torso are separate bits, so both together give 3.
        /// </summary>
        Torso = 1 << 1
    }

    public enum AvatarEyewear {
        None,
        Glasses, 
        HMD
    }

    public enum AvatarGender {
        Neutral,
        Male,
        Female
    }

    public enum AvatarHeadwear {
        None,
        Hair, 
        Cap, 
        CapWithHair
    }
}
