using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XRServer;

/*
 * HideShow (server side behaviour).
 * 
 * Used by State 
 * 
 * No client behaviour needed.
 * 
 * The network serialisation allows the latest hide/show requests to be 
 * applied synchronously to all clients.
 * 
 * Taking a snapshot of the object selection triggers changes on these objects
 * that affect all users. 
 * 
 */
public class NetworkedServerHideShow : BaseNetworkedBehaviour
{
    public override void ClearState() {
        _hideShowRequests.Clear();
    }

    /// <summary>
    /// Returns null rather than an empty payload when there are no requests.
    /// </summary>
    public override byte[] GetState() {
        if (_hideShowRequests == null || _hideShowRequests.Count < 1) {
            return null;
        }
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine("HideShowServerExperience:GetState() [hc={0}]", _hideShowRequests.Count);
        }


        // serialise hideshowrequests
        byte[] data = null;
        using (MemoryStream memoryStream = new MemoryStream()) {

            // Create a writer (byte by byte)
            using (BinaryWriter writer = new BinaryWriter(memoryStream)) {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

                if (_hideShowRequests.Count > 0) {
                    int count = 0;
                    foreach (NetworkedHideShowRequest objs in _hideShowRequests) {
                        // Requests are joined with "|", so a request's own text must not contain
                        // that character.
                        stringBuilder.Append(objs.ToString());
                        if (count < _hideShowRequests.Count - 1) {
                            stringBuilder.Append("|");
                        }
                        count++;
                    }
                }

                // BinaryWriter writes the string with a length prefix followed by UTF-8 bytes.
                writer.Write(stringBuilder.ToString());
                writer.Flush();
                data = memoryStream.ToArray();
            }
        }
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine("HideShowServerExperience:GetState() -> {0}", data == null ? "null" : data.Length.ToString());
        }

        return data;
    }

    public override void PerformBoolStringAction(int x, int actionId, bool bValue, string sValue) {

        switch (actionId) {
            // Action 0 appends a request; duplicates are kept, and order is preserved.
            case 0:
                _hideShowRequests.Add(new NetworkedHideShowRequest(bValue, sValue));
                break;

            // Action 1 clears all requests; any other action id is ignored.
            case 1:
                // clear
                if (_hideShowRequests.Count > 0) {
                    _hideShowRequests.Clear();
                }
                break;
        }
    }

    private List<NetworkedHideShowRequest> _hideShowRequests = new List<NetworkedHideShowRequest>();
}
