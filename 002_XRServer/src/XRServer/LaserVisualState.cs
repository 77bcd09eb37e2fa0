using UnityEngine;

using Unity.Collections;
using Unity.Netcode;
using System.Net.NetworkInformation;
using static UnityEngine.GraphicsBuffer;

namespace XRServer
{
	/// <summary>
	/// Beam display modes for a hand-held pointer; NotSet is a request to revert, not a drawable
	/// mode.
	/// </summary>
	public enum LaserVisualState
	{
		FullLaser,		// Line from hand to contact point
        PartialLaser,	// Shortened dotted line from hand towards contact point
        NoLaser,			// no laser between hand and contact point
        NotSet			// Back to last laser state
    };
}
