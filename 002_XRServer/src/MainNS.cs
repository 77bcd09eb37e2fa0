using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using XRServer;

/// <summary>
/// Main class for the XRServer program.
///
///		The XRServer is in charge of running the XRAlive client-server backend
///		Any XRAlive client can host or join a multiplayer session
/// 
/// </summary>
public class MainNS : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; any later instance destroys itself and leaves this unchanged.
    /// </summary>
    public static MainNS Instance { get; private set; }

    #region Startup

    /// <summary>
    /// Both are set from the command line in Awake; a port of 0 makes Start quit.
    /// </summary>
    public bool IsVerbose { get; private set; } = false;
    public ushort Port { get; private set; } = 0;

    [SerializeField] private NetworkManager networkManager = default;
    [SerializeField] private VersionSO version = default;

    [Header("Prefabs")]
    [SerializeField] private CADModelNetworkBehaviour CADModelPrefab = default;
    [SerializeField] private PointerNetworkBehaviour PointerPrefab = default;
    [SerializeField] private NetworkedBehaviourManager experiencePrefab = default;
    [SerializeField] private AnchorNetworkBehaviour anchorPrefab = default;

    [Header("Users")]
    [SerializeField] private Transform userContainer = default;
    [SerializeField] private Transform[] spawnPoints = default;
	[SerializeField] private Color[] userColours = default;

    // It is the process of loading the cad model, experiences and layout.
    public void LoadCADModel(string modelId, ExperienceType expType, string expId, Vector3 spawnPoint, bool useLayoutHeightOffset, string[] additiveExperiences)
    {
        // Any exception is swallowed and only logged in verbose mode, so a failed load leaves
        // earlier state in place.
        try {
            if (IsVerbose) {
                Debug.LogFormat("MainNS.LoadCADModel ({0}, {1}, {2}, {3})", modelId, expType, expId, spawnPoint);
            }
            var additiveExperiencesList = new List<string>();
            if (additiveExperiences != null) {
                foreach (var exp in additiveExperiences) {
                    additiveExperiencesList.Add(exp);
                }
            }

            // Create (or reuse) Network Behaviour Manager object
            if (_networkedBehaviourManager == null) {
                // The manager is spawned once and then reused; its states are cleared on every
                // load.
                _networkedBehaviourManager = Instantiate(experiencePrefab);
                var netObj = _networkedBehaviourManager.GetComponent<NetworkObject>();
                netObj.SpawnWithOwnership(_hostClientId);
            }

            // Clear existing app states ready to create new ones for the new                    
            _networkedBehaviourManager.ClearStates();

            // Create model network object (and attach accompanying logic)
            if (_cadModel == null) {
                _cadModel = Instantiate(CADModelPrefab, spawnPoint, Quaternion.identity);
                
                // The server logic component is added before spawning, so it travels with the
                // spawned object only on first creation.
                var modelLogic = _cadModel.gameObject.AddComponent<ServerCADModel>();

                // Network spawn the model (and logic)
                var netObj = _cadModel.GetComponent<NetworkObject>();
                netObj.SpawnWithOwnership(_hostClientId);

                // Experience data is set before model data in both branches; keep that order the
                // same in each.
                _cadModel.SetModelExperienceData(expType, expId, useLayoutHeightOffset, additiveExperiencesList);
                _cadModel.SetModelData(modelId);
            }
            else {
                _cadModel.SetModelExperienceData(expType, expId, useLayoutHeightOffset, additiveExperiencesList);
                _cadModel.SetModelData(modelId);
            }
        }
        catch(Exception e) {
            if (IsVerbose) {
                Debug.LogError("MainNS:LoadCADModel - Exception: " + e.Message + "\n" + e.StackTrace);
            }
        }
    }

    // Now change the networking stuff around to make this new client the new host and remove the old one.
    // We are told about the new host here (host is chosen by user on client side)
    // If all clients are still connected we choose this host.
    public void SetHost(ulong clientId) {
        // Authority of every shared object moves to the new host before the host id is recorded.
        try {
            if (IsVerbose) {
                Debug.Log($"MainNS.SetHost [{clientId}] Model={_cadModel}, Primary Pointer={_primaryPointer}, Secondary Pointer={_secondaryPointer}, Manager={_networkedBehaviourManager}");
            }

            // Null-conditional calls let this run before the model, pointers or manager exist.
            _cadModel?.SetAuthority(clientId);
            _primaryPointer?.SetAuthority(clientId);
            _secondaryPointer?.SetAuthority(clientId);
            _networkedBehaviourManager?.SetAuthority(clientId);

            _hostClientId = clientId;
        }
        catch(Exception e) {
            if (IsVerbose) {
                Debug.LogErrorFormat("MainNS:SetHost - Exception: {0}", e);
            }
        }
    }

    // Request for states from a client
    public void RequestState(ulong clientId) {
        // States can only be sent once LoadCADModel has created the manager.
        if (_networkedBehaviourManager != null) {
            _networkedBehaviourManager.SetStatesForUser(clientId);
        }
        else {
            Debug.Log($"RequestState({clientId}) Error: _networkedBehaviourManager is NULL");
        }
    }

    /// <summary>
    /// Each call instantiates and spawns a new anchor; the previous one stays spawned but is no
    /// longer referenced here.
    /// </summary>
    public void SetAnchorCreator(float floorLevel, Vector3 position, Vector3 rotation) {
        // Create the behaviour and get it up to date with the layout
        _anchor = Instantiate(anchorPrefab);
        _anchor.SetInitialData(floorLevel, position, rotation);

        // Now spawn the network object
        var netObj = _anchor.GetComponent<NetworkObject>();
        // Owned by whoever is host at the time of the call, which is 0 if no user has joined.
        netObj.SpawnWithOwnership(_hostClientId);
    }

    /// <summary>
    /// Stored so that users who join later start with the same default.
    /// </summary>
    public void SetDefaultCommentsPermissions(CommentsPermissions permissions) {
        _defaultPermissions = permissions;
        foreach (ulong clientId in _userConnections) {
            // FindClient can return null for an id that has disconnected but is not yet removed
            // from the list.
            NetworkClient client = NetworkManager.Singleton.FindClient(clientId);
            if (client != null) {
                client.PlayerObject.GetComponent<UserNetworkBehaviour>().SetDefaultCommentsPermissions(_defaultPermissions);
            }
        }
    }

    public void NotifyCommentsChanged() {
        foreach(ulong clientId in _userConnections) {
            NetworkClient client = NetworkManager.Singleton.FindClient(clientId);
            if (client != null) {
                client.PlayerObject.GetComponent<UserNetworkBehaviour>().NotifyCommentsChangedClientRpc();
            }
        }
    }

    /// <summary>
    /// The parameter clientID is the client whose comments changed; every connected user is told,
    /// including that one.
    /// </summary>
    public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
    {
        foreach (ulong clientId in _userConnections)
        {
            NetworkClient client = NetworkManager.Singleton.FindClient(clientId);
            if (client != null)
            {
                client.PlayerObject.GetComponent<UserNetworkBehaviour>().NotifyCommentsChangedClientRpc(clientID, commentsListingChanged);
            }
        }
    }

    private void ServerStartedHandler() {
        if (IsVerbose) {
            Debug.LogFormat("MainNS.ServerStartedHandler");
        }
    }

    private void ServerStoppedHandler(bool state) {
        if (IsVerbose) {
            Debug.Log($"MainNS.ServerStoppedHandler({state})");
        }
    }

    private void ClientStartedHandler() {
        if (IsVerbose) {
            Debug.LogFormat("MainNS.ClientStartedHandler");
        }
    }

    private void ClientStoppedHandler(bool state) {
        if (IsVerbose) {
            Debug.Log($"MainNS.ClientStoppedHandler({state})");
        }
    }

    private void AddPlayerHandler(ulong clientId) {
        try {
            if (IsVerbose) {
                Debug.Log($"MainNS.AddPlayerHandler ({clientId})");
            }

            // Duplicate connect callbacks are ignored so the user count stays equal to the list
            // size.
            if (_userConnections.Contains(clientId)) {
                Debug.LogError("Player ID has already been used!");
                return;
            }

            // Access the user NB
            NetworkClient client = networkManager.FindClient(clientId);
            var user = client.PlayerObject.GetComponent<UserNetworkBehaviour>();

            // Spawn points are used round robin; with three points users get 0, 1, 2, 0, ... An
            // empty array throws here.
            user.Initialise(spawnPoints[_spawnPoint].position, spawnPoints[_spawnPoint].eulerAngles);
            _spawnPoint = (_spawnPoint + 1) % spawnPoints.Length;

            // The colour index is advanced but not passed to the user here.
            _userColour = (_userColour + 1) % userColours.Length;

            // The first user to join becomes host, and shared objects below are spawned owned by
            // them.
            if (_userCount == 0) {
                _hostClientId = clientId;
                user.SetActiveHost();
            }

            user.transform.SetParent(userContainer);
            user.SetInitialCommentsPermissions(_defaultPermissions);
            user.SetDefaultCommentsPermissions(_defaultPermissions);
            _userCount++;
            _userConnections.Add(clientId);

            // Create the cad model if it doesn't exist
            if (_cadModel == null) {
                // Created without model data; LoadCADModel fills it in later.
                _cadModel = Instantiate(CADModelPrefab);
                var netObj = _cadModel.GetComponent<NetworkObject>();
                netObj.SpawnWithOwnership(_hostClientId);
            }
            else {
                // Get it in sync with whatever state is being used so far
                _cadModel.SetStateForUser(clientId);
            }

            // For input, just spawn a primary and 2nd pointer on the players server-side pseudo-representation            
            if (_primaryPointer == null) {
                _primaryPointer = Instantiate(PointerPrefab);
                // The flag is set before spawning so clients receive the right value in the spawn
                // data.
                _primaryPointer.IsPrimaryPointer.Value = true;
                var netObj = _primaryPointer.GetComponent<NetworkObject>();
                netObj.SpawnWithOwnership(_hostClientId);
            }
            if (_secondaryPointer == null) {
                _secondaryPointer = Instantiate(PointerPrefab);
                _secondaryPointer.IsPrimaryPointer.Value = false;
                var netObj = _secondaryPointer.GetComponent<NetworkObject>();
                netObj.SpawnWithOwnership(_hostClientId);
            }
        }
        catch(Exception e) {
            if (IsVerbose) {
                Debug.LogErrorFormat("MainNS:AddPlayerHandler - Exception: {0}", e);
            }
        }
    }

    #endregion Startup

    #region Shutdown

    private void RemovePlayerHandler(ulong clientId) {
        if (IsVerbose) {
            Debug.Log($"MainNS.RemovePlayerHandler [{clientId}]");
        }
        RemovePlayer(clientId);
    }

    private void RemovePlayer(ulong clientId) {
        if (IsVerbose) {
            Debug.Log($"MainNS.RemovePlayer - Users={_userCount}, Connections={ConnectionCount()}");
        }
        try {
            if (!_userConnections.Contains(clientId)) {
                if (IsVerbose) {
                    Debug.Log($"MainNS:RemovePlayer - Connection previously removed {clientId}");
                }
                // Perhaps this is the 2nd time we have been called for the same player as the framework can call us twice when connection issues occur.
                if(ConnectionCount() > 0) {
                    return;
                }
                // Resets the count so the shutdown check below fires even if it had drifted.
                _userCount = 0;
            }
            else if(_userConnections.Remove(clientId)) {
                _userCount--;
            }

            // If we still have users, remove team specific networked behaviours 
            if (_userCount > 0) {

                // change the host if the user who disconnects is the current host and we still have users
                if (clientId == _hostClientId) {
                    // The earliest remaining connection becomes host; the list keeps join order.
                    ulong newHostClientId = _userConnections[0];
                    SetHost(newHostClientId);
                    NetworkClient newClient = networkManager.FindClient(newHostClientId);
                    if (newClient != null) {
                        Debug.Log($"Change Host: newClient={newClient.PlayerObject.name}");
                        var newUser = newClient.PlayerObject.GetComponent<UserNetworkBehaviour>();
                        if (newUser != null) {
                            newUser.SetActiveHost();
                        }
                        else {
                            Debug.Log($"Change Host: failed to find user for client {newHostClientId}");
                        }
                    }
                    else {
                        Debug.Log($"Change Host: failed to find client {newHostClientId}");
                    }
                }

                // Remove selected networkobject authority
                _anchor?.RemoveAuthority(clientId);
                _cadModel?.RemoveAuthority(clientId);
                _primaryPointer?.RemoveAuthority(clientId);
                _secondaryPointer?.RemoveAuthority(clientId);
                _networkedBehaviourManager?.RemoveAuthority(clientId);
            }

            // Log
            if (IsVerbose) {
                Debug.Log($"MainNS.RemovePlayer - Removed Player objects: Users={_userCount}, Connections={ConnectionCount()}");
            }


            // Shutdown the session if we have no users left
            if (_userCount <= 0) {
                if (IsVerbose) {
                    Debug.Log("MainNS.RemovePlayer - about to end session...");
                }
                StartCoroutine(Shutdown());
            }
            else {                
                if (IsVerbose) {
                    Debug.Log("MainNS.RemovePlayer - player removed.");
                }
                var client = networkManager.FindClient(clientId);
                if (client != null) {
                    // Cleans up the player object after a short delay if the framework has not
                    // already done it.
                    StartCoroutine(CloseConnection(client));
                }
            }
           
        }
        catch(Exception e) {
            if (IsVerbose) {
                Debug.LogError($"MainNS:RemovePlayer - Exception: {e.Message}\n" + e.StackTrace);
            }
        }
    }

    private IEnumerator Shutdown() {        
        // Shutdown may already be running when the transport failed or a disconnect raced with it.
        if (!networkManager.ShutdownInProgress) {
            networkManager.Shutdown();            
        }

        // Give the networking stuff some time to shutdown before quitting the app (fire and forget)
        // Experience has shown this to be needed else the server can hang when restarting a session on the same port.
        float timeout = Time.time + 20f;
        Debug.Log($"MainNS.Shutdown - ending session (clients={networkManager.ConnectedClientsIds.Count})...");
        do {
            yield return new WaitForSeconds(0.5f);
        } while (networkManager.ShutdownInProgress && Time.time < timeout);
        // Duration adds back the 20 seconds: for example, quitting at time 112 with timeout 120
        // gives 112 - 120 + 20 = 8.
        Debug.Log($"MainNS.Shutdown - session ended (in progress={networkManager.ShutdownInProgress}, duration={Time.time - timeout + 20})");

        Application.Quit();
    }

    private IEnumerator CloseConnection(NetworkClient client) {
        // The delay lets the disconnect finish before the player object is checked.
        yield return new WaitForSeconds(0.5f);

        if (client == null) {
            yield break;
        }

        // check it's still around and connected. destroying it could cause an exception
        if (networkManager.HasClient(client.ClientId)) {
            if (IsVerbose) {
                Debug.Log($"MainNS:CloseConnection - Disconnecting connection {client.ClientId}");
            }

            // Disconnect client by despawning its player object
            if (client.PlayerObject != null && client.PlayerObject.IsSpawned) {
                client.PlayerObject.Despawn(true);
            }
        }
    }

    // This is a pretty bad error.  it's not recoverable because the server is unable to init the transport
    private void ErrorHandler() {
        // Logged only; no shutdown or quit follows from here.
        Debug.LogError("MainNS.ErrorHandler the network transport has failed");
    }

    #endregion Shutdown

    private void ClearEvents() {
        // The flag keeps handlers from being removed twice or before Start added them.
        if (_hasEvents) {
            _hasEvents = false;
            networkManager.OnServerStarted -= ServerStartedHandler;
            networkManager.OnServerStopped -= ServerStoppedHandler;
            networkManager.OnClientStarted -= ClientStartedHandler;
            networkManager.OnClientStopped -= ClientStoppedHandler;
            networkManager.OnClientConnectedCallback -= AddPlayerHandler;
            networkManager.OnClientDisconnectCallback -= RemovePlayerHandler;
            networkManager.OnTransportFailure -= ErrorHandler;
        }
    }

    private const int TIMEOUT = 20;
    
    private int ConnectionCount() {
        return networkManager.ConnectedClientsIds.Count;
    }

    #region Unity Events
    private void Awake() {
        try {
            if (Instance != null) {
                Debug.LogError("MainNS.Awake: Error - second instance created!");
                // Destroys only this component; the GameObject stays.
                Destroy(this);
                return;
            }
            Instance = this;

            UnityEngine.Debug.Log("");
            UnityEngine.Debug.LogFormat("SpinFire XRServer: Version {0}.{1}.{2}{3}", version.year, version.release, version.revision, version.extra);
            UnityEngine.Debug.Log(DateTime.Now.ToString(" ddd dd MMMM yyyy  HH:mm:ss"));

            string[] arguments = System.Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so count is the number of real arguments.
            int count = arguments.Length - 1;
            UnityEngine.Debug.LogFormat("MainNS.Awake: Running with arguments: [{0}]", string.Join("] [", arguments, 1, count));
            Port = 0;
            // A single argument is ignored, so "-verbose" alone does not switch verbose mode on.
            if (count > 1) {
                for (var n = 1; n <= count; n++) {
                    // The check n < count makes sure a value follows "-port".
                    if (arguments[n] == "-port" && n < count) {
                        n++;
                        // Throws on a value that is not a number or does not fit 0 to 65535; the
                        // exception is caught below and Port stays 0.
                        Port = ushort.Parse(arguments[n]);
                    }
                    else if (arguments[n] == "-verbose") {
                        IsVerbose = true;
                    }
                }
            }
        }
        catch(Exception e) {
            Debug.LogErrorFormat("MainNS:Awake - Exception: {0}", e);
        }
    }

    private void Start() {
        try {
            if (Port == 0) {
                Debug.LogError("MainNS.Start: Error: No port was specified");
                Application.Quit();
                return;
            }

            ClientServerManager.CreateInstance(new ServerManager());

            UnityTransport transport = networkManager.GetComponent<UnityTransport>();
            // Listens on all interfaces at the given port.
            transport.SetConnectionData("127.0.0.1", Port, "0.0.0.0");

            networkManager.OnServerStarted += ServerStartedHandler;
            networkManager.OnServerStopped += ServerStoppedHandler;
            networkManager.OnClientStarted += ClientStartedHandler;
            networkManager.OnClientStopped += ClientStoppedHandler;
            networkManager.OnClientConnectedCallback += AddPlayerHandler;
            networkManager.OnClientDisconnectCallback += RemovePlayerHandler;
            networkManager.OnTransportFailure += ErrorHandler;
            // Recorded so that OnDestroy removes exactly these handlers.
            _hasEvents = true;

            networkManager.StartServer();
            Debug.LogFormat("MainNS.Start: Listening on port: {0}", Port);
            // Set after StartServer; permissions for a client connected before this line would use
            // the previous default.
            _defaultPermissions = CommentsPermissions.None;
        }
        catch(Exception e) {
            if (IsVerbose) {
                Debug.LogErrorFormat("MainNS:Start - Exception: {0}", e);
            }
        }
    }

    private void OnDestroy() {
        ClearEvents();
    }
    #endregion Unity Events

    /// <summary>
    /// Join order matters: the first entry becomes the next host.
    /// </summary>
    private readonly List<ulong> _userConnections = new List<ulong>();
    private CADModelNetworkBehaviour _cadModel = null;
    private PointerNetworkBehaviour _primaryPointer = null;
    private PointerNetworkBehaviour _secondaryPointer = null;
    NetworkedBehaviourManager _networkedBehaviourManager = null;
    AnchorNetworkBehaviour _anchor = null;
    ServerAnchor _serverAnchor = null;
    /// <summary>
    /// Defaults to 0 until the first user joins.
    /// </summary>
    private ulong _hostClientId = 0;
    
    private bool _hasEvents = false;
    /// <summary>
    /// Kept equal to the size of _userConnections by the add and remove paths.
    /// </summary>
    private int _userCount = 0;

    private int _spawnPoint = 0;
    private int _userColour = 0;

    private CommentsPermissions _defaultPermissions = default;
}

static class NetworkIdentityExtensions
{
    public static void SetAuthority(this Component comp, ulong clientId)
    {
        var netObj = comp.GetComponent<NetworkObject>();
        // Skips the change when the client already owns the object, so no ownership message is
        // sent.
        if(netObj != null && netObj.OwnerClientId != clientId) {
            netObj.ChangeOwnership(clientId);
        }
    }

    public static void RemoveAuthority(this Component comp, ulong clientId)
    {
        var netObj = comp.GetComponent<NetworkObject>();
        // Only removes ownership from the given client, so other owners are left alone.
        if(netObj != null && netObj.OwnerClientId == clientId) {
            netObj.RemoveOwnership();
        }        
    }
}

/*
 * Animation (server side behaviour).
 * 
 * Used by ExplodeLayout, PlayPause and TrackBar.
 * 
 * No client behaviour needed.
 * 
 * The network serialisation allows the latest state of animation to be 
 * applied synchronously to all clients.
 * 
 * As the controls for animation are copies of the server side version,
 * its on the server that the animations play to make sure they are identical
 * for all clients.
 * 
 */
public class NetworkedServerAnimation : BaseNetworkedBehaviour
{
    enum AnimationCommandType
    {
        None = 0,
        Selection = 1,
        Playback = 2
    }

    /// <summary>
    /// Serialised as three shorts and a bool; values outside the short range are truncated.
    /// </summary>
    struct PlaybackStruct
    {
        public int PlaybackMode;
        public int FrameIndex;
        public bool Loop;
    }

    public override void ClearState() {
        _animationSelectionDictionary.Clear();
        _animationPlaybackDictionary.Clear();
    }

    /// <summary>
    /// Record layout: a command byte, a short model ref, then two shorts for a selection, or two
    /// shorts and a bool for playback.
    /// </summary>
    public override byte[] GetState() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine("NetworkedServerAnimation:GetState() [animSelection={0}, animPlayback={1}]", _animationSelectionDictionary.Count, _animationPlaybackDictionary.Count);
        }
        byte[] data = null;
        using (MemoryStream memoryStream = new MemoryStream()) {

            // Create a writer (byte by byte)
            using (BinaryWriter writer = new BinaryWriter(memoryStream)) {

                foreach (KeyValuePair<int, int[]> animation in _animationSelectionDictionary) {
                    writer.Write((byte)AnimationCommandType.Selection); // write cmd
                    writer.Write((short)animation.Key); //animation.model index

                    int[] vals = animation.Value;
                    // Readers expect exactly two values per selection, which PerformIntIntAction
                    // always stores.
                    foreach (int val in vals) { writer.Write((short)val); }
                }

                foreach (KeyValuePair<int, PlaybackStruct> animation in _animationPlaybackDictionary) {
                    writer.Write((byte)AnimationCommandType.Playback); // write cmd
                    writer.Write((short)animation.Key); //animation.model index
                    writer.Write((short)animation.Value.PlaybackMode);
                    writer.Write((short)animation.Value.FrameIndex);
                    writer.Write(animation.Value.Loop);
                }
                writer.Flush();
                data = memoryStream.ToArray();
            }
        }
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine("NetworkedServerAnimation:GetState() -> {0}", data == null ? "null" : data.Length.ToString());
        }
        return data;
    }

    /// <summary>
    /// Only action None with false does anything: it forgets both stored states for the model.
    /// </summary>
    public override void PerformBoolAction(int modelRef, int actionId, bool value) {
        // key is the ref of the object
        if(actionId == (int)AnimationCommandType.None) {
            if (!value) {
                // remove any previously stored selections (poses) and playback commands
                if (_animationSelectionDictionary.ContainsKey(modelRef)) {
                    _animationSelectionDictionary.Remove(modelRef);
                }
                if (_animationPlaybackDictionary.ContainsKey(modelRef)) {
                    _animationPlaybackDictionary.Remove(modelRef);
                }                
            }
        }
    }

    public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue) {

        // store the latest playback command for the targetted object (key is object._ref)
        PlaybackStruct playback = new PlaybackStruct();
        if (_animationPlaybackDictionary.ContainsKey(modelRef)) {
            playback = _animationPlaybackDictionary[modelRef];
            playback.PlaybackMode = actionId;
            playback.FrameIndex = iValue;
            playback.Loop = bValue;
            _animationPlaybackDictionary[modelRef] = playback;
        }
        else {
            playback = new PlaybackStruct();
            playback.PlaybackMode = actionId;
            playback.FrameIndex = iValue;
            playback.Loop = bValue;
            _animationPlaybackDictionary.Add(modelRef, playback);
        }
    }

    public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2) {

        // called when you select from the prefab animation selector buttons for animation (pose)
        // change the selection state in the animationSelection dictionary for a targetted object (key is object._ref)
        if (_animationSelectionDictionary.ContainsKey(modelRef)) {
            // The new selection replaces the earlier one, so one pose pair is kept per model.
            _animationSelectionDictionary[modelRef] = new int[] { iValue1, iValue2 };
        }
        else {
            _animationSelectionDictionary.Add(modelRef, new int[] { iValue1, iValue2 });
        }
    }

    private Dictionary<int, int[]> _animationSelectionDictionary = new Dictionary<int, int[]>();
    private Dictionary<int, PlaybackStruct> _animationPlaybackDictionary = new Dictionary<int, PlaybackStruct>();
}
