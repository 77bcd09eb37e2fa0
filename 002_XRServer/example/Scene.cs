using System.Reflection;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;
using XRServer;

namespace XRServerHost
{
    /// <summary>
    /// What the engine's scenes would hold: the objects and prefabs the scripts expect, with the fields the
    /// editor would have filled in.
    /// </summary>
    public static class Scene
    {
        /// <summary>The session server's scene: the NetworkManager, MainNS and its prefabs. Awake runs here; Start on the first frame.</summary>
        public static MainNS BuildSessionServer()
        {
            var network = new GameObject("NetworkManager");
            network.AddComponent<UnityTransport>();
            var manager = network.AddComponent<NetworkManager>();
            manager.NetworkConfig.PlayerPrefab = Prefab<UserNetworkBehaviour>("User").gameObject;

            var users = new GameObject("Users").transform;
            var spawnPoints = new Transform[2];
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                spawnPoints[i] = new GameObject("SpawnPoint" + i).transform;
                spawnPoints[i].position = new Vector3(2 * i, 0, 0);
            }

            var main = new GameObject("Main");
            // The fields are set before MainNS's Awake runs, as the engine loads them with the scene.
            main.SetActive(false);
            var ns = main.AddComponent<MainNS>();
            Set(ns, "networkManager", manager);
            Set(ns, "version", ScriptableObject.CreateInstance<VersionSO>());
            Set(ns, "CADModelPrefab", Prefab<CADModelNetworkBehaviour>("CADModel"));
            Set(ns, "PointerPrefab", Prefab<PointerNetworkBehaviour>("Pointer"));
            Set(ns, "experiencePrefab", Prefab<NetworkedBehaviourManager>("Experiences"));
            Set(ns, "anchorPrefab", Prefab<AnchorNetworkBehaviour>("Anchor"));
            Set(ns, "userContainer", users);
            Set(ns, "spawnPoints", spawnPoints);
            Set(ns, "userColours", new[] { Color.white, Color.black });
            main.SetActive(true);

            var voice = new GameObject("DissonanceSetup");
            voice.SetActive(false);
            Set(new GameObject("Dissonance").AddComponent<DissonanceManager>(), "dissonanceSetup", voice);
            return ns;
        }

        /// <summary>The converter's scene: FBXFileParser with the loader, builder, exporter, log and licence check it calls.</summary>
        public static FBXFileParser BuildConverter()
        {
            var go = new GameObject("Converter");
            go.SetActive(false);
            go.AddComponent<LicenseCheck>();
            go.AddComponent<ConversionLoggerScript>();
            go.AddComponent<FBXExporter>().lights = new Light[0];
            go.AddComponent<ProcessManager>();
            var builder = new GameObject("Model");
            builder.SetActive(false);
            var model = builder.AddComponent<ModelBuilder>();
            model.defaultMaterial = model.baseMaterial = model.TransparentMaterial = new Material { name = "Default", color = Color.white };
            var loader = go.AddComponent<ModelLoader>();
            var panel = new GameObject("Progress");
            var progress = panel.AddComponent<ProgressPanelViewModel>();
            progress.progressPanel = panel.transform;
            progress.progressBar = panel.AddComponent<Image>();
            progress.progressMessage = panel.AddComponent<Text>();
            progress.indeterminateIndicator = new GameObject("Indicator").AddComponent<RectTransform>();
            loader.progressPanelVM = progress;
            var parser = go.AddComponent<FBXFileParser>();
            Set(parser, "_screenText", new GameObject("Screen").AddComponent<Text>());
            builder.SetActive(true);
            go.SetActive(true);
            return parser;
        }

        static T Prefab<T>(string name) where T : NetworkBehaviour
        {
            var prefab = Engine.CreatePrefab(name);
            prefab.AddComponent<NetworkObject>();
            return prefab.AddComponent<T>();
        }

        /// <summary>Fills a serialised field, as the engine does when it loads a scene.</summary>
        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
