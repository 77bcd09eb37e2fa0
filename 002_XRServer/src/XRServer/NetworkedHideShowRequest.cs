using System;

namespace XRServer
{
    /// <summary>
    /// A network class used for NetworkRPCs; a format used across all bespoke Remote Procedure Calls that will hide or show body parts
    /// </summary>
    public class NetworkedHideShowRequest
    {
        public bool Show;
        public string PartName;

        /// <summary>
        /// Create an object that packages together a bool, and a string, for use over the network during Remote Procedure Calls
        /// </summary>
        /// <param name="show"></param>
        /// <param name="partName"></param>
        public NetworkedHideShowRequest(bool show, string partName)
        {
            Show = show;
            PartName = partName;
        }

        /// <summary>
        /// convert a network string, back into form a NetworkedHideShowRequest
        /// </summary>
        /// <param name="networkString"></param>
        /// <returns></returns>
        public static NetworkedHideShowRequest GetRequestFromNetworkString(string networkString)
        {
            // Text with no comma is not a request and yields null rather than an exception.
            if (!networkString.Contains(",")) return null;
            // The part name may itself contain commas, so only the first comma separates the flag;
            // "true,Arm,Left" gives Show true and PartName "Arm,Left".
            var split = networkString.Split(",", 2);
            if (split.Length != 2) return null;
            if(bool.TryParse(split[0], out bool res))
            {
                return new NetworkedHideShowRequest(res, split[1]);
            }
            return null;
        }


        public override string ToString()
        {
            // This is the format GetRequestFromNetworkString reads back; the bool is written as
            // "True" or "False", which TryParse accepts in any case.
            return $"{Show},{PartName}";
        }
    }
}
