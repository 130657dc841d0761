// Stand-in for the game's own classes that src/Plugin.cs uses (global namespace; the player in
// GameNetcodeStuff), not the game: the player's grab and hover tip, items, the round, the HUD, and
// the baby cave creature with a small loop of its own, so that what the plugin stops can be seen.
// Each method that the plugin patches is kept from inlining, and none of their names is overloaded.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject currentlyHeldObjectServer;
        public TextMeshProUGUI cursorTip;
        public Camera gameplayCamera;
        public float grabDistance = 3f;
        public int interactableObjectsMask;
        public bool isPlayerDead;
        public DeadBodyInfo deadBody;

        private GrabbableObject AimedItem()
        {
            var cam = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out var hit, grabDistance, interactableObjectsMask))
            {
                return null;
            }
            return hit.collider.GetComponentInParent<GrabbableObject>();
        }

        // E: picks up what the camera's ray hits; for the baby's prop, the player now holds the baby.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            var item = AimedItem();
            if (item == null)
            {
                return;
            }
            item.isHeld = true;
            item.playerHeldBy = this;
            currentlyHeldObjectServer = item;
            if (item is CaveDwellerPhysicsProp prop)
            {
                prop.caveDwellerScript.holdingBaby = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            cursorTip.text = AimedItem() != null ? "Grab : [E]" : "";
        }

        /// <summary>
        /// Runs only the hover-tip refresh for the owner, whereas the game's player Update also
        /// drives movement, looking and much other per-frame work.
        /// </summary>
        private void Update()
        {
            if (IsOwner)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        // Makes this the local player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            var round = StartOfRound.Instance;
            GameNetworkManager.Instance.localPlayerController = this;
            round.ClientPlayerList[NetworkManager.Singleton.LocalClientId] = System.Array.IndexOf(round.allPlayerScripts, this);
        }
    }
}

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isHeldByEnemy;
    public PlayerControllerB playerHeldBy;

    public void DestroyObjectInHand(PlayerControllerB playerHolding)
    {
        playerHolding.currentlyHeldObjectServer = null;
        isHeld = false;
        playerHeldBy = null;
        Destroy(gameObject);
    }
}

public class CaveDwellerPhysicsProp : GrabbableObject
{
    public CaveDwellerAI caveDwellerScript;
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    // Client id to the index of that client's player in allPlayerScripts.
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();

    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    // The last tip shown, for a reader.
    public string tipHeader;
    public string tipBody;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only records the header and body for a reader and ignores isWarning, useSave and prefsKey,
    /// whereas the game's HUD shows the tip on screen and uses those arguments.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipHeader = headerText;
        tipBody = bodyText;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public NavMeshAgent agent;
    public float stunNormalizedTimer;

    public virtual void Update()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null && agent != null)
        {
            agent.SetDestination(targetPlayer.transform.position);
        }
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }

    /// <summary>
    /// Only marks the enemy dead and ignores destroy, whereas the game's version also runs its
    /// death handling and, with destroy set, removes the enemy.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        NetworkObject.ChangeOwnership(newOwnerClientId);
    }

    public void StopSearch(AISearchRoutine routine, bool clear = true)
    {
        routine.inProgress = false;
    }

    // In range of the eye, and near it or inside its view cone (width in degrees). Nothing blocks
    // the view.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var eye = overrideEye != null ? overrideEye : transform;
        float distance = Vector3.Distance(eye.position, objectPosition);
        return distance <= range
            && (distance < proximityAwareness || Vector3.Angle(eye.forward, objectPosition - eye.position) <= width / 2f);
    }
}

// The baby. As owner, in state 0, it runs DoBabyAIInterval every 0.2 s.
public class CaveDwellerAI : EnemyAI
{
    public bool holdingBaby;
    public bool babyCrying;
    public bool babyRunning;
    public bool sittingDown;
    public bool rolledOver;
    public float lonelinessMeter;
    public float stressMeter;
    public Animator babyCreatureAnimator;
    public AudioSource babyVoice;
    public AudioClip biteSFX;
    public Transform spine2;
    public Transform BabyEye;
    public AISearchRoutine babySearchRoutine = new AISearchRoutine();
    public PlayerControllerB observingPlayer;

    private int playersSeen;
    private int scrapEaten;
    private float timeSinceBiting;
    private float currentActivityTimer;
    private float fallOverWhileSittingChanceInterval;
    private bool pathingTowardsNearestPlayer;
    private float nextInterval;
    private readonly List<PlayerControllerB> seenPlayers = new List<PlayerControllerB>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (IsOwner && !isEnemyDead && currentBehaviourStateIndex == 0 && Time.time >= nextInterval)
        {
            nextInterval = Time.time + 0.2f;
            DoBabyAIInterval();
        }
    }

    // Counts the players it sees, grows lonely and cries with nobody in sight, and after some seconds
    // of one activity gets up and follows the nearest player it has seen. Full stress grows it up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBabyAIInterval()
    {
        if (stressMeter >= 1f)
        {
            currentBehaviourStateIndex = 1;
            return;
        }

        observingPlayer = null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead || !CheckLineOfSightForPosition(player.transform.position, 120f, 20, 2f, BabyEye))
            {
                continue;
            }
            observingPlayer = player;
            if (!seenPlayers.Contains(player))
            {
                seenPlayers.Add(player);
                playersSeen++;
            }
        }

        if (observingPlayer == null)
        {
            lonelinessMeter += 0.1f;
            if (lonelinessMeter >= 1f && !babyCrying)
            {
                SetBabyCryingServerRpc(true);
            }
        }
        else
        {
            lonelinessMeter = 0f;
        }

        if (seenPlayers.Count > 0 && Time.realtimeSinceStartup - currentActivityTimer > 5f)
        {
            currentActivityTimer = Time.realtimeSinceStartup;
            fallOverWhileSittingChanceInterval = Time.realtimeSinceStartup;
            sittingDown = false;
            pathingTowardsNearestPlayer = true;
            targetPlayer = seenPlayers.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).First();
            movingTowardsTargetPlayer = true;
        }
    }

    // Runs off from a position, crying, and grows more stressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScareBaby(Vector3 from)
    {
        sittingDown = false;
        movingTowardsTargetPlayer = false;
        babyRunning = true;
        stressMeter += 0.35f;
        SetBabyCryingServerRpc(true);
        if (agent != null)
        {
            agent.SetDestination(transform.position + (transform.position - from).normalized * 10f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        ScareBaby(noisePosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (!isEnemyDead)
        {
            ScareBaby(playerWhoHit != null ? playerWhoHit.transform.position : transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCryingLocalClient(bool setCrying)
    {
        babyCrying = setCrying;
    }

    /// <summary>
    /// Sets crying at once on whichever side calls it, whereas in the game a ServerRpc is sent over
    /// the network and runs on the server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBabyCryingServerRpc(bool setCrying)
    {
        SetCryingLocalClient(setCrying);
    }

    public void SetBabyRunningServerRpc(bool setRunning)
    {
        babyRunning = setRunning;
    }

    public void SetBabySittingServerRpc(bool setSitting)
    {
        sittingDown = setSitting;
    }

    public void ClearBabyObservingClientRpc(bool clear)
    {
        if (clear)
        {
            observingPlayer = null;
        }
    }
}
