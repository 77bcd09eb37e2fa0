/*
 * Declares one member that sets a pointer's position, rotation and length.
 */
using UnityEngine;

namespace XRServer
{
	public interface IPointerBehaviour
	{
		void SetTransform(Vector3 position, Vector3 rotation, float length);
	}
}
