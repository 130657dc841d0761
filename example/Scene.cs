// The loader's and the game's part, which cannot be had here: the plugin created as the loader
// creates it, and a round with a started network manager, the HUD, the local player (camera, grab
// reach, interactable mask, cursor tip) and a baby with its grabbable prop in front of the camera.
using GameNetcodeStuff;
using HarmonyLib;
using ManeaterCandy;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class Scene
{
    public const int InteractableLayer = 6;

    public NetworkManager Network;
    public StartOfRound Round;
    public HUDManager Hud;
    public PlayerControllerB Player;
    public CaveDwellerAI Baby;
    public CaveDwellerPhysicsProp BabyProp;

    // As the loader does: Awake binds the settings and patches.
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // Whether the plugin holds the baby calm now.
    public static bool IsCalm(CaveDwellerAI baby) => Traverse.Create(typeof(Plugin)).Method("IsCalm", baby).GetValue<bool>();

    // The local game, as host or as a client; the player stands at the origin and looks along z at
    // the baby, 3 m away, whose eye looks back.
    public Scene(bool asHost = true)
    {
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (asHost)
        {
            Network.StartHost();
        }
        else
        {
            Network.StartClient();
        }
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

        Player = Spawn<PlayerControllerB>("Player", Vector3.zero);
        Player.NetworkObject.ChangeOwnership(Network.LocalClientId);
        Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        Player.gameplayCamera.transform.position = new Vector3(0f, 1.5f, 0f);
        Player.gameplayCamera.transform.parent = Player.transform;
        Player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
        Player.grabDistance = 5f;
        Player.interactableObjectsMask = 1 << InteractableLayer;
        Round.allPlayerScripts = new[] { Player };
        Player.ConnectClientToPlayerObject();

        Baby = Spawn<CaveDwellerAI>("CaveDweller", new Vector3(0f, 0f, 3f));
        Baby.agent = Baby.gameObject.AddComponent<NavMeshAgent>();
        Baby.babyCreatureAnimator = Baby.gameObject.AddComponent<Animator>();
        Baby.babyVoice = Baby.gameObject.AddComponent<AudioSource>();
        Baby.biteSFX = new AudioClip();
        Baby.spine2 = new GameObject("spine.002").transform;
        Baby.BabyEye = new GameObject("BabyEye").transform;
        Baby.BabyEye.position = new Vector3(0f, 1f, 3f);
        Baby.BabyEye.forward = new Vector3(0f, 0f, -1f);
        Baby.sittingDown = true;
        BabyProp = Item<CaveDwellerPhysicsProp>("Maneater", new Vector3(0f, 1.5f, 3f));
        BabyProp.transform.parent = Baby.transform;
        BabyProp.caveDwellerScript = Baby;
    }

    public static T Spawn<T>(string name, Vector3 position) where T : NetworkBehaviour, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<NetworkObject>();
        var behaviour = go.AddComponent<T>();
        behaviour.NetworkObject.Spawn();
        return behaviour;
    }

    // A spawned item that the player's ray can hit.
    public static T Item<T>(string itemName, Vector3 position) where T : GrabbableObject, new()
    {
        var item = Spawn<T>(itemName, position);
        item.gameObject.layer = InteractableLayer;
        item.gameObject.AddComponent<Collider>();
        item.itemProperties = new Item { itemName = itemName };
        return item;
    }

    // A new item in the player's hand, kept out of the camera's ray.
    public GrabbableObject Give(string itemName)
    {
        var item = Item<GrabbableObject>(itemName, Player.transform.position);
        item.isHeld = true;
        item.playerHeldBy = Player;
        Player.currentlyHeldObjectServer = item;
        return item;
    }

    public static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds - 0.001f; t += 0.1f)
        {
            Time.Frame(0.1f);
        }
    }
}
