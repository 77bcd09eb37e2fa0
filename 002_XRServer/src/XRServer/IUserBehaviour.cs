/*
 * Declares what a user object exposes in a session: starting as server, client or local player,
 * and leaving. It also covers sending its transforms, loading experiences and documents, answering
 * host view requests by client id, and setting and announcing comment permissions.
 */
using UnityEngine;

namespace XRServer
{
	public interface IUserBehaviour
	{

		void StartServer();

		void StartClient();

		void StartLocalPlayer();

		void RemoveFromSession();

		void SetTransform(Vector3 position, Vector3 rotation);

		void Load(string itemId, ExperienceType expType, string expId, bool useLayoutHeightOffset, string[] additiveExperiences);

		void SetHostState(bool isHost);

		void SetAnchorCreator(float floorHeight, Vector3 position, Vector3 rotation);

		void RequestState();

		/// <summary>
		/// Takes two position and rotation pairs, one for each prefix.
		/// </summary>
		void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation);

		void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length);

		void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID);

		void DeletePointerPin(int index);

		void HostViewRequest(ulong clientId);

		/// <summary>
		/// Adds readiness, a connection string and a width and height to the client id.
		/// </summary>
		void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height);

		void LoadDocument(string documentId, long filesize, string documentName);

		void SetDefaultCommentsPermissions(CommentsPermissions defaultPermissions);

		void SetUserCommentsPermissions(CommentsPermissions permissions);

		void NotifyCommentsChanged();

		/// <summary>
		/// Overload of the parameterless form that adds a client id and a flag saying whether the
		/// comments listing changed.
		/// </summary>
		void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged);
	}
}
