/*
 * Lists action categories valued 0 to 11, with Undo fixed at 50.
 */
namespace XRServer
{
	public enum NetworkedActionType
	{
		None,
		Visualization,
		Layout,
		Snapshot,
		Animation,
		Measurement,
		HideShow,
		Manipulation,
		SwapMaterial,
		Waypoints,
		SwapComponent,
		ProductStructure,
		Undo = 50
	}
}
