using System;
using UnityEngine;
using XRServer;

public class ServerUser : MonoBehaviour, IUserBehaviour {
    /// <summary>
    /// Stays 0 until SetConnection is called.
    /// </summary>
    private ulong _clientId;
    private UserNetworkBehaviour _userNetworkBehaviour;
    private Vector3 _targetPosition;
    private Vector3 _targetRotation;
    private Vector3 _targetPrimaryControllerPosition;
    private Vector3 _targetPrimaryControllerRotation;
    private Vector3 _targetSecondaryControllerPosition;
    private Vector3 _targetSecondaryControllerRotation;
    private bool _updateTransform = false;
    private bool _updateControllerTransform = false;
    private bool _updatePointerTransform = false;
    private bool _transmitPointer;
    private Vector3 _pointerPosition = Vector3.zero;
    private Vector3 _pointerRotation = Vector3.zero;
    /// <summary>
    /// These initial values are never sent, because the pointer flag only becomes true in
    /// SetPointerTransform.
    /// </summary>
    private float _pointerLength = float.NaN;

    public void SetConnection(ulong clientId) {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.SetConnection({clientId})");
        }
        this._clientId = clientId;
    }

    public void StartServer() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.StartServer [{_clientId}]");
        }
        // Only the server path starts the send timer. StartClient and StartLocalPlayer just log.
        InvokeRepeating("UpdateClientTransform", 0.0f, 0.1f);
    }

    public void StartClient() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.StartClient [{_clientId}]");
        }
    }

    public void StartLocalPlayer() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.StartLocalPlayer [{_clientId}]");
        }
    }

    public void RemoveFromSession() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.RemoveFromSession [{_clientId}]");
        }
        // Destroying the GameObject runs OnDestroy, which stops the repeating send.
        Destroy(gameObject);
    }

    public void SetTransform(Vector3 position, Vector3 rotation) {
        _targetPosition = position;
        _targetRotation = rotation;
        _updateTransform = true;
    }

    public void Load(string modelId, ExperienceType expType, string expId, bool useLayoutHeightOffset, string[] additiveExperiences) {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser:Load({modelId}, {expType}, {expId}) [{_clientId}]");
        }
        // Places the model 2 units in front of the last buffered head pose, even if that pose has
        // not been sent yet. For example, position (0,1.6,0) with rotation (0,90,0) turns forward
        // into (1,0,0), which gives (2,1.6,0). With no prior SetTransform the result is (0,0,2).
        Vector3 startPos = _targetPosition + Quaternion.Euler(_targetRotation) * Vector3.forward * 2;
        MainNS.Instance.LoadCADModel(modelId, expType, expId, startPos, useLayoutHeightOffset, additiveExperiences);
    }

    public void SetHostState(bool isHost) {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.SetHostState({isHost}) [{_clientId}]");
        }
        // Only true promotes this client, while false changes nothing on MainNS.
        if (isHost) {
            MainNS.Instance.SetHost(_clientId);
        }
    }

    public void SetAnchorCreator(float floorLevel, Vector3 position, Vector3 rotation) {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser.SetAnchorCreator({floorLevel}, {position}, {rotation}) [{_clientId}]");
        }
        MainNS.Instance.SetAnchorCreator(floorLevel, position, rotation);
    }

    public void RequestState() {
        MainNS.Instance.RequestState(_clientId);
    }

    public void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation) {
        _targetPrimaryControllerPosition = pPosition;
        _targetPrimaryControllerRotation = pRotation;
        _targetSecondaryControllerPosition = sPosition;
        _targetSecondaryControllerRotation = sRotation;
        _updateControllerTransform = true;
    }

    public void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length) {
        _transmitPointer = transmit;
        _pointerPosition = position;
        _pointerRotation = rotation;
        _pointerLength = length;
        _updatePointerTransform = true;
    }

    public void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID) {
        // Pin, document and host-view calls bypass the buffering and send immediately, so they
        // need Start to have already found _userNetworkBehaviour.
        _userNetworkBehaviour.CreateClientPointerPinClientRpc(meshName, index, position, rotation, componentInstanceID);
    }

    public void DeletePointerPin(int index) {
        _userNetworkBehaviour.DeleteClientPointerPinClientRpc(index);
    }


    public void LoadDocument(string documentId, long filesize, string documentName) {
        _userNetworkBehaviour.LoadDocumentClientRpc(documentId, filesize, documentName);
    }

    public void HostViewRequest(ulong clientId) {
        _userNetworkBehaviour.HostViewRequestClientRpc(clientId);
    }

    public void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height) {
        _userNetworkBehaviour.HostViewResponseClientRpc(clientId, connectionReady, connectionString, width, height);
    }

    public void SetDefaultCommentsPermissions(CommentsPermissions defaultPermissions) {
        MainNS.Instance.SetDefaultCommentsPermissions(defaultPermissions);
    }

    public void SetUserCommentsPermissions(CommentsPermissions permissions) {
    }

    public void NotifyCommentsChanged() {
        MainNS.Instance.NotifyCommentsChanged();
    }

    public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged) {
        MainNS.Instance.NotifyCommentsChanged(clientID, commentsListingChanged);
    }

    /// <summary>
    /// One tick sends head, then controllers, then pointer, each only when its flag is set. If the
    /// head RPC throws, the outer catch skips the controller and pointer sends for that tick, but
    /// their flags remain set for the next tick.
    /// </summary>
    private void UpdateClientTransform() {
        try {
            if (_updateTransform) {
                // The flag is cleared before sending, so a pose whose RPC throws is lost until the
                // next SetTransform.
                _updateTransform = false;
                _userNetworkBehaviour.ClientTransformClientRpc(_targetPosition, _targetRotation);
            }
            UpdateControllerTransform();
            UpdatePointerTransform();
        } catch (Exception e) {
            if (MainNS.Instance.IsVerbose) {
                Console.WriteLine("ServerUser:UpdateClientTransform - Exception: {0}", e);
            }
        }
    }

    private void UpdateControllerTransform() {
        try {
            if (_updateControllerTransform) {
                _updateControllerTransform = false;
                _userNetworkBehaviour.ClientControllerTransformClientRpc(_targetPrimaryControllerPosition, _targetPrimaryControllerRotation, _targetSecondaryControllerPosition, _targetSecondaryControllerRotation);
            }
        } catch (Exception e) {
            if (MainNS.Instance.IsVerbose) {
                Console.WriteLine("ServerUser:UpdateControllerTransform - Exception: {0}", e);
            }
        }
    }

    private void UpdatePointerTransform() {
        try {
            if (_updatePointerTransform) {
                _updatePointerTransform = false;
                _userNetworkBehaviour.ClientPointerClientRpc(_transmitPointer, _pointerPosition, _pointerRotation, _pointerLength);
            }
        } catch (Exception e) {
            if (MainNS.Instance.IsVerbose) {
                Console.WriteLine("ServerUser:UpdatePointerTransform - Exception: {0}", e);
            }
        }
    }

    void Start() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser:Start Created Client [{_clientId}]");
        }
        // Looked up once, and every RPC-forwarding method depends on this lookup having succeeded.
        _userNetworkBehaviour = GetComponent<UserNetworkBehaviour>();
    }

    void OnDestroy() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine($"ServerUser:OnDestroy [{_clientId}]");
        }
        // Stops the repeating UpdateClientTransform started in StartServer.
        CancelInvoke();
    }
}
