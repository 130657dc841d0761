/*
 * Puts a baby Maneater (CaveDwellerAI) into a timed calm state when it is fed an item from a
 * configurable list, using Harmony patches on the game's AI and player methods. On the player's
 * own client, BeginGrabPrefix turns an E press into a feed request. The host handles that request
 * directly, or receives it as a Netcode named message, validates it and sends back a result code.
 * On success the client destroys the held item. Per-baby state lives in a ConditionalWeakTable
 * that only the server fills. The server's Update postfix expires, checks and enforces the calm,
 * while prefixes block crying, scaring, noise reactions and ownership changes during it.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ManeaterCandy
{
    /// <summary>
    /// All fields are static, so one food list, one rate limit and one message registration are
    /// shared by every baby and every player on this machine.
    /// </summary>
    [BepInPlugin("ManeaterCandy", "ManeaterCandy", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake before any patch is applied, so every patched method can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Read when StartCalm runs, so a changed value only affects later feedings.
        /// </summary>
        internal static ConfigEntry<float> CalmSeconds;
        /// <summary>
        /// Comma-separated and matched by IsFood after trimming, ignoring case. On a client, the
        /// host's list in hostFoodItems replaces it once it arrives.
        /// </summary>
        internal static ConfigEntry<string> FoodItems;
        /// <summary>
        /// Checked only by the host in HandleFeedRequest, against the feeding player's position.
        /// </summary>
        internal static ConfigEntry<float> FeedDistance;
        internal static ConfigEntry<bool> FeedByDropping;
        /// <summary>
        /// Used only by TryFeedDropped, which runs only when FeedByDropping is true.
        /// </summary>
        internal static ConfigEntry<float> FeedRadius;
        internal static ConfigEntry<float> WitnessRadius;
        /// <summary>
        /// Compared against CalmState.BodyWatched, which adds up seconds in CheckWitness.
        /// </summary>
        internal static ConfigEntry<float> BodyWatchSeconds;
        internal static ConfigEntry<bool> EatingEffects;

        /// <summary>
        /// Host and clients must use identical names. RequestMsg and SettingsRequestMsg are handled
        /// only on the server.
        /// </summary>
        private const string RequestMsg = "ManeaterCandy.FeedRequest";
        private const string ResultMsg = "ManeaterCandy.FeedResult";
        private const string SettingsRequestMsg = "ManeaterCandy.SettingsRequest";
        private const string SettingsMsg = "ManeaterCandy.Settings";

        /// <summary>
        /// Null means IsFood uses the local FoodItems. EnsureHandlers resets it to null for each
        /// new messaging manager, so a list from an earlier session is not reused.
        /// </summary>
        private static string hostFoodItems;
        /// <summary>
        /// The manager the handlers were last registered on. A different instance, such as in a new
        /// session, causes registration again.
        /// </summary>
        private static CustomMessagingManager registeredFor;
        /// <summary>
        /// Time.time before which this machine sends no new feed request, which gives one request
        /// per second.
        /// </summary>
        private static float nextRequestAllowed;

        /// <summary>
        /// Binds config first, because patched methods read it. A method that cannot be found only
        /// logs an error and leaves that feature off.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            CalmSeconds = Config.Bind("General", "CalmSeconds", 240f, "How many seconds the baby Maneater stays calm (sitting, no following, no crying) after eating.");
            FoodItems = Config.Bind("General", "FoodItems", "Candy", "Item names the baby will eat, separated by commas. Must match the in-game item name exactly (e.g. Candy,Rubber Ducky).");
            FeedDistance = Config.Bind("General", "FeedDistance", 6f, "Safety check on the host: the player feeding the baby must be within this many meters of it.");
            FeedByDropping = Config.Bind("General", "FeedByDropping", false, "If true, food dropped on the ground next to the baby is eaten too (old behaviour). If false, food must be given with E.");
            FeedRadius = Config.Bind("General", "FeedRadius", 3f, "Only used when FeedByDropping is true: how close (in meters) dropped food must be to the baby.");
            WitnessRadius = Config.Bind("General", "WitnessRadius", 15f, "How far (in meters) the baby can see a player die or a dead body and get scared.");
            BodyWatchSeconds = Config.Bind("General", "BodyWatchSeconds", 20f, "How many seconds the baby must keep seeing a dead body before it gets scared.");
            EatingEffects = Config.Bind("General", "EatingEffects", true, "If true, the baby plays the game's own eating animation and bite sound (and gets a little chubbier) when it is fed.");

            var harmony = new Harmony("ManeaterCandy");

            // The postfix runs after the game's Update every frame and does all server-side calm
            // handling.
            PatchMethod(harmony, typeof(CaveDwellerAI), "Update", null, "UpdatePostfix");
            // A prefix that returns false skips the original, which here skips the AI interval
            // while calm.
            PatchMethod(harmony, typeof(CaveDwellerAI), "DoBabyAIInterval", "DoBabyAIIntervalPrefix", null);
            // Both crying paths share one prefix, and it blocks only requests to start crying.
            PatchMethod(harmony, typeof(CaveDwellerAI), "SetCryingLocalClient", "SetCryingPrefix", null);
            PatchMethod(harmony, typeof(CaveDwellerAI), "SetBabyCryingServerRpc", "SetCryingPrefix", null);
            PatchMethod(harmony, typeof(CaveDwellerAI), "ScareBaby", "BlockWhileCalmPrefix", null);
            PatchMethod(harmony, typeof(CaveDwellerAI), "DetectNoise", "BlockWhileCalmPrefix", null);
            // DamagePrefix returns void, so the original always runs; the prefix only ends the
            // calm first.
            PatchMethod(harmony, typeof(CaveDwellerAI), "HitEnemy", "DamagePrefix", null);
            PatchMethod(harmony, typeof(CaveDwellerAI), "KillEnemy", "DamagePrefix", null);
            // Patched on the base EnemyAI, so the prefix has to filter for CaveDwellerAI itself.
            PatchMethod(harmony, typeof(EnemyAI), "SetEnemyStunned", "StunPrefix", null);
            PatchMethod(harmony, typeof(EnemyAI), "ChangeOwnershipOfEnemy", "OwnershipPrefix", null);
            PatchMethod(harmony, typeof(PlayerControllerB), "BeginGrabObject", "BeginGrabPrefix", null);
            PatchMethod(harmony, typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger", null, "HoverTipPostfix");
            PatchMethod(harmony, typeof(PlayerControllerB), "ConnectClientToPlayerObject", null, "ConnectPostfix");

            Log.LogInfo("ManeaterCandy loaded.");
        }

        /// <summary>
        /// Read by reflection. If it is null, FindAimedBaby always returns null, so feeding with E
        /// and the hover tip stay off.
        /// </summary>
        private static readonly FieldInfo MaskField = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        /// <summary>
        /// Entries belong to the AI instance and can be collected with it, so despawned babies need
        /// no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<CaveDwellerAI, CalmState> States = new ConditionalWeakTable<CaveDwellerAI, CalmState>();

        /// <summary>
        /// The prefix and postfix arguments name static methods of Plugin, which HarmonyMethod
        /// looks up. Null means no patch of that kind.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type type, string methodName, string prefix, string postfix)
        {
            var original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                Log.LogError("Could not find " + type.Name + "." + methodName + " - this part of the mod will not work.");
                return;
            }
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
            Log.LogInfo("Patched " + type.Name + "." + methodName);
        }

        /// <summary>
        /// Times are Time.time values except BodyWatched, which is accumulated seconds. WasDead
        /// holds one flag per allPlayerScripts index.
        /// </summary>
        private class CalmState
        {
            public bool Active;
            public float CalmUntil;
            public float NextTick;
            public float NextScan;
            public float NextSitSync;
            public float LastWitnessCheck;
            public float BodyWatched;
            public bool[] WasDead;
        }

        /// <summary>
        /// Also false once CalmUntil has passed, so the prefixes stop blocking even before the next
        /// tick calls EndCalm. State is created only on the server, so this is always false on a
        /// pure client.
        /// </summary>
        private static bool IsCalm(CaveDwellerAI baby)
        {
            return States.TryGetValue(baby, out var s) && s.Active && Time.time < s.CalmUntil;
        }

        /// <summary>
        /// Runs only on the server for a living baby. Leaving state 0 ends calm at once, and
        /// HoldCalm runs every frame. Everything else runs on a 0.2 s tick: expiry, witness checks,
        /// enforcement, or, when not calm, feeding by dropped items.
        /// </summary>
        internal static void UpdatePostfix(CaveDwellerAI __instance)
        {
            if (!__instance.IsServer || __instance.isEnemyDead)
            {
                return;
            }

            var s = States.GetOrCreateValue(__instance);

            if (s.Active && __instance.currentBehaviourStateIndex != 0)
            {
                EndCalm(__instance, s, "it is no longer a baby");
                return;
            }

            if (s.Active)
            {
                // Runs before the throttle, so the meters and timers are reset every frame and not
                // only every 0.2 s.
                HoldCalm(__instance);
            }

            if (Time.time < s.NextTick)
            {
                return;
            }
            // Example: a tick at t=10.05 sets NextTick to 10.25, so frames in between return here.
            s.NextTick = Time.time + 0.2f;

            // Cheap after the first call, because it returns as soon as it sees the same manager.
            EnsureHandlers();

            if (__instance.currentBehaviourStateIndex != 0)
            {
                return;
            }

            if (s.Active)
            {
                // Example: fed at t=100 with CalmSeconds 240, CalmUntil is 340, and the first tick
                // at or after 340 ends the calm.
                if (Time.time >= s.CalmUntil)
                {
                    EndCalm(__instance, s, "calm time is over");
                    return;
                }

                CheckWitness(__instance, s);
                // CheckWitness can end the calm through Trigger, so Active is checked again before
                // enforcing.
                if (s.Active)
                {
                    EnforceCalm(__instance, s);
                }
            }
            else if (FeedByDropping.Value)
            {
                TryFeedDropped(__instance, s);
            }
        }

        /// <summary>
        /// While the baby is held, the interval still runs even if calm.
        /// </summary>
        internal static bool DoBabyAIIntervalPrefix(CaveDwellerAI __instance)
        {
            return !IsCalm(__instance) || __instance.holdingBaby;
        }

        /// <summary>
        /// __0 is the first argument, the crying flag. Setting it to false always passes, and only
        /// true is blocked while calm.
        /// </summary>
        internal static bool SetCryingPrefix(CaveDwellerAI __instance, bool __0)
        {
            return !__0 || !IsCalm(__instance);
        }

        internal static bool BlockWhileCalmPrefix(CaveDwellerAI __instance)
        {
            return !IsCalm(__instance);
        }

        /// <summary>
        /// Tests Active and not IsCalm, so a state whose time ran out but that EndCalm has not yet
        /// closed is also ended here.
        /// </summary>
        internal static void DamagePrefix(CaveDwellerAI __instance)
        {
            if (States.TryGetValue(__instance, out var s) && s.Active)
            {
                EndCalm(__instance, s, "it was hurt");
            }
        }

        /// <summary>
        /// __0 is the stun flag. Only stunning (true) an active baby triggers the scare, and
        /// un-stunning is ignored.
        /// </summary>
        internal static void StunPrefix(EnemyAI __instance, bool __0)
        {
            if (!__0 || !(__instance is CaveDwellerAI baby) || !States.TryGetValue(baby, out var s) || !s.Active)
            {
                return;
            }

            Trigger(baby, s, baby.transform.position, "it was stunned");
        }

        /// <summary>
        /// Allowed when the target is the server, when held, when calm is over, or for other enemy
        /// types. Otherwise the transfer is skipped, so the host keeps running the calm baby's AI.
        /// </summary>
        internal static bool OwnershipPrefix(EnemyAI __instance, ulong __0)
        {
            return !(__instance is CaveDwellerAI baby) || __0 == NetworkManager.ServerClientId || baby.holdingBaby || !IsCalm(baby);
        }

        /// <summary>
        /// Returning false swallows the grab. Food is held and a baby aimed at during the
        /// one-second cooldown also returns false, so a quick second E press does not grab instead.
        /// Any exception falls back to the normal grab.
        /// </summary>
        internal static bool BeginGrabPrefix(PlayerControllerB __instance)
        {
            try
            {
                if (!__instance.IsOwner)
                {
                    return true;
                }

                var held = __instance.currentlyHeldObjectServer;
                if (held == null || held.itemProperties == null || !IsFood(held.itemProperties.itemName))
                {
                    return true;
                }

                var baby = FindAimedBaby(__instance);
                if (baby == null)
                {
                    return true;
                }

                if (Time.time < nextRequestAllowed)
                {
                    return false;
                }
                // Set before sending, so the cooldown holds even if no reply arrives.
                nextRequestAllowed = Time.time + 1f;

                var nm = NetworkManager.Singleton;
                if (nm == null)
                {
                    return true;
                }
                EnsureHandlers();

                ulong babyId = baby.NetworkObject.NetworkObjectId;
                ulong itemId = held.NetworkObject.NetworkObjectId;
                // The host cannot message itself, so it passes its own client id straight to
                // HandleFeedRequest.
                if (nm.IsServer)
                {
                    HandleFeedRequest(nm.LocalClientId, babyId, itemId);
                }
                else
                {
                    SendNamed(RequestMsg, NetworkManager.ServerClientId, babyId, itemId);
                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Feeding with E failed: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Runs after the game sets the tip and overwrites the text under the same conditions as
        /// BeginGrabPrefix, minus the cooldown. Exceptions are swallowed, which leaves the game's
        /// tip.
        /// </summary>
        internal static void HoverTipPostfix(PlayerControllerB __instance)
        {
            try
            {
                if (!__instance.IsOwner)
                {
                    return;
                }
                var held = __instance.currentlyHeldObjectServer;
                if (held == null || held.itemProperties == null || !IsFood(held.itemProperties.itemName))
                {
                    return;
                }
                if (FindAimedBaby(__instance) == null)
                {
                    return;
                }
                __instance.cursorTip.text = "Feed baby : [E]";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Casts from the gameplay camera forward, up to the player's grabDistance, against its
        /// interactable-objects mask. Returns the caveDwellerScript of the CaveDwellerPhysicsProp
        /// found on the hit collider or its parents.
        /// </summary>
        private static CaveDwellerAI FindAimedBaby(PlayerControllerB player)
        {
            if (player.gameplayCamera == null || MaskField == null)
            {
                return null;
            }

            var cam = player.gameplayCamera.transform;
            int mask = (int)MaskField.GetValue(player);
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out var hit, player.grabDistance, mask))
            {
                return null;
            }

            var prop = hit.collider.GetComponentInParent<CaveDwellerPhysicsProp>();
            return prop != null ? prop.caveDwellerScript : null;
        }

        /// <summary>
        /// Registers as soon as the local player connects instead of waiting for the first baby
        /// tick.
        /// </summary>
        internal static void ConnectPostfix()
        {
            EnsureHandlers();
        }

        /// <summary>
        /// Registers at most once per CustomMessagingManager. Both sides handle results and
        /// settings, and only the server handles requests. A client then asks the host for its food
        /// list.
        /// </summary>
        private static void EnsureHandlers()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }

            var mgr = nm.CustomMessagingManager;
            if (ReferenceEquals(mgr, registeredFor))
            {
                return;
            }
            registeredFor = mgr;
            // Until the new host answers, IsFood falls back to the local FoodItems.
            hostFoodItems = null;

            mgr.RegisterNamedMessageHandler(ResultMsg, OnFeedResult);
            mgr.RegisterNamedMessageHandler(SettingsMsg, OnSettings);

            if (nm.IsServer)
            {
                mgr.RegisterNamedMessageHandler(RequestMsg, OnFeedRequest);
                mgr.RegisterNamedMessageHandler(SettingsRequestMsg, OnSettingsRequest);
            }

            Log.LogInfo("Feeding messages registered (" + (nm.IsServer ? "host" : "client") + ").");

            if (!nm.IsServer)
            {
                // OnSettingsRequest ignores the payload. The two zero values are only there
                // because SendNamed always writes two ulongs.
                SendNamed(SettingsRequestMsg, NetworkManager.ServerClientId, 0, 0);
            }
        }

        /// <summary>
        /// Answers only the asking client, with reliable delivery, and sizes the writer from the
        /// string with GetWriteSize.
        /// </summary>
        private static void OnSettingsRequest(ulong senderClientId, FastBufferReader _)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null)
            {
                return;
            }
            string foods = FoodItems.Value ?? "";
            using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(foods), Allocator.Temp))
            {
                writer.WriteValueSafe(foods);
                nm.CustomMessagingManager.SendNamedMessage(SettingsMsg, senderClientId, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// From now on IsFood on this client uses the host's list instead of its own config.
        /// </summary>
        private static void OnSettings(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string foods);
            hostFoodItems = foods;
            Log.LogInfo("Using the host's food list: " + foods);
        }

        /// <summary>
        /// 16 bytes hold exactly the two ulongs. No delivery mode is given here, unlike the
        /// settings reply. The writer uses Allocator.Temp and is disposed by the using block.
        /// </summary>
        private static void SendNamed(string name, ulong target, ulong a, ulong b)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(a);
                writer.WriteValueSafe(b);
                nm.CustomMessagingManager.SendNamedMessage(name, target, writer);
            }
        }

        /// <summary>
        /// The sender id comes from the message layer, not the payload, and HandleFeedRequest uses
        /// it to find the player.
        /// </summary>
        private static void OnFeedRequest(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong babyId);
            reader.ReadValueSafe(out ulong itemId);
            HandleFeedRequest(senderClientId, babyId, itemId);
        }

        /// <summary>
        /// The second ulong carries the result code chosen in HandleFeedRequest.
        /// </summary>
        private static void OnFeedResult(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong itemId);
            reader.ReadValueSafe(out ulong code);
            ApplyResult(itemId, (int)code);
        }

        /// <summary>
        /// Results for the host's own requests are applied locally, because SendNamed is not used
        /// to reach the local client.
        /// </summary>
        private static void Reply(ulong target, ulong itemId, int code)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                return;
            }
            if (target == nm.LocalClientId)
            {
                ApplyResult(itemId, code);
            }
            else
            {
                SendNamed(ResultMsg, target, itemId, (ulong)code);
            }
        }

        /// <summary>
        /// Code 1 consumes the food. Code 2 shows the already-calm tip, and any other code, in
        /// practice 3, shows the trust tip.
        /// </summary>
        private static void ApplyResult(ulong itemId, int code)
        {
            try
            {
                if (code == 1)
                {
                    ConsumeHeldFood(itemId);
                }
                else if (HUDManager.Instance != null)
                {
                    string reason = code == 2 ? "It is already full and calm." : "It does not trust anyone yet.";
                    HUDManager.Instance.DisplayTip("Maneater", reason, false, false, "LC_Tip1");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not apply the feeding result: " + e.Message);
            }
        }

        /// <summary>
        /// Destroys the item only if it is still spawned and held by the local player, so a result
        /// that arrives after dropping or switching items does nothing.
        /// </summary>
        private static void ConsumeHeldFood(ulong itemId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var netObj))
            {
                return;
            }

            var item = netObj.GetComponent<GrabbableObject>();
            var player = GameNetworkManager.Instance.localPlayerController;
            if (item == null || player == null || item.playerHeldBy != player)
            {
                return;
            }

            item.DestroyObjectInHand(player);
        }

        /// <summary>
        /// Checks run in order: baby and item spawned, sender has a player slot, item held by that
        /// player and on the food list, then distance. Any of these failing returns without a
        /// reply, so the client sees nothing. After them come code 2 (already calm), code 3 (cannot
        /// be fed) or code 1.
        /// </summary>
        private static void HandleFeedRequest(ulong sender, ulong babyId, ulong itemId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
            {
                return;
            }

            var objects = nm.SpawnManager.SpawnedObjects;
            if (!objects.TryGetValue(babyId, out var babyObj) || !objects.TryGetValue(itemId, out var itemObj))
            {
                return;
            }

            var baby = babyObj.GetComponent<CaveDwellerAI>();
            var item = itemObj.GetComponent<GrabbableObject>();
            if (baby == null || item == null || item.itemProperties == null)
            {
                return;
            }

            var start = StartOfRound.Instance;
            // ClientPlayerList maps the network client id to the index into allPlayerScripts.
            if (start == null || !start.ClientPlayerList.TryGetValue(sender, out int playerNumber))
            {
                return;
            }

            var player = start.allPlayerScripts[playerNumber];
            if (player == null)
            {
                return;
            }

            if (!item.isHeld || item.playerHeldBy != player || !IsFood(item.itemProperties.itemName))
            {
                return;
            }

            // Example: with FeedDistance 6, a player 7 m away is ignored with no reply.
            if (Vector3.Distance(player.transform.position, baby.transform.position) > FeedDistance.Value)
            {
                return;
            }

            // Creates state for a baby whose Update postfix has not run yet.
            var s = States.GetOrCreateValue(baby);
            if (s.Active)
            {
                Reply(sender, itemId, 2);
                return;
            }

            if (!CanBeFed(baby))
            {
                Reply(sender, itemId, 3);
                return;
            }

            StartCalm(baby, s, item.itemProperties.itemName);
            Reply(sender, itemId, 1);
        }

        /// <summary>
        /// The baby must be alive, in state 0 and not held. The private playersSeen counter, read
        /// by reflection, must be above zero, which matches the code-3 trust tip.
        /// </summary>
        private static bool CanBeFed(CaveDwellerAI baby)
        {
            if (baby.isEnemyDead || baby.currentBehaviourStateIndex != 0 || baby.holdingBaby)
            {
                return false;
            }
            return Traverse.Create(baby).Field("playersSeen").GetValue<int>() > 0;
        }

        /// <summary>
        /// Scans every 0.5 s and skips items held by players or enemies. The first food item within
        /// FeedRadius is despawned and starts the calm, so at most one item is eaten per scan.
        /// Example: with FeedRadius 3, Candy lying 2.5 m away is eaten.
        /// </summary>
        private static void TryFeedDropped(CaveDwellerAI baby, CalmState s)
        {
            if (Time.time < s.NextScan)
            {
                return;
            }
            s.NextScan = Time.time + 0.5f;

            if (!CanBeFed(baby))
            {
                return;
            }

            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.isHeld || g.isHeldByEnemy || g.itemProperties == null || !IsFood(g.itemProperties.itemName))
                {
                    continue;
                }
                if (Vector3.Distance(g.transform.position, baby.transform.position) > FeedRadius.Value)
                {
                    continue;
                }

                // Saved before Despawn so the log still has the name.
                string name = g.itemProperties.itemName;
                var obj = g.NetworkObject;
                if (obj != null && obj.IsSpawned)
                {
                    obj.Despawn(true);
                }
                StartCalm(baby, s, name);
                return;
            }
        }

        /// <summary>
        /// Sets the deadline, clears the body-watch count and takes a snapshot of dead players.
        /// Then it plays effects, takes ownership and stops any chase at once, ending with one
        /// EnforceCalm pass.
        /// </summary>
        private static void StartCalm(CaveDwellerAI baby, CalmState s, string foodName)
        {
            Log.LogInfo("Baby Maneater ate " + foodName + " and is calm for " + CalmSeconds.Value + "s.");
            s.Active = true;
            s.CalmUntil = Time.time + CalmSeconds.Value;
            s.BodyWatched = 0f;
            s.LastWitnessCheck = Time.time;
            // Players already dead at feeding time then count only toward the body watch, not as a
            // death just seen.
            SnapshotDead(s);

            if (EatingEffects.Value)
            {
                PlayEatEffects(baby);
            }

            // The AI only runs on the client that owns the baby. Take ownership so the
            // host can calm it.
            try
            {
                if (!baby.IsOwner)
                {
                    // OwnershipPrefix lets this through because the target is the server.
                    baby.ChangeOwnershipOfEnemy(NetworkManager.ServerClientId);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not take ownership of the baby: " + e.Message);
            }

            // Stop it aiming for a player the instant it is fed; everything else is
            // handled by the interval tick and the Update postfix.
            baby.targetPlayer = null;
            baby.movingTowardsTargetPlayer = false;
            baby.moveTowardsDestination = false;
            if (baby.babyCrying)
            {
                // Goes through SetCryingPrefix, which always allows false.
                CallRpc(baby, "SetBabyCryingServerRpc", false);
            }
            if (baby.babyRunning)
            {
                baby.babyRunning = false;
                CallRpc(baby, "SetBabyRunningServerRpc", false);
            }
            EnforceCalm(baby, s);
        }

        /// <summary>
        /// Adds one to the private scrapEaten, stamps timeSinceBiting, plays the Bite trigger and
        /// biteSFX, and widens spine2. A failure part way through skips the remaining effects but
        /// does not stop the feeding.
        /// </summary>
        private static void PlayEatEffects(CaveDwellerAI baby)
        {
            try
            {
                var t = Traverse.Create(baby);
                int eaten = t.Field("scrapEaten").GetValue<int>() + 1;
                t.Field("scrapEaten").SetValue(eaten);
                t.Field("timeSinceBiting").SetValue(Time.realtimeSinceStartup);

                if (baby.babyCreatureAnimator != null)
                {
                    baby.babyCreatureAnimator.SetTrigger("Bite");
                }
                if (baby.babyVoice != null && baby.biteSFX != null)
                {
                    baby.babyVoice.PlayOneShot(baby.biteSFX);
                }
                if (baby.spine2 != null)
                {
                    // Example: eaten=1 gives 1 + 0.6·(1/3) = 1.2. At 3 or more the scale stays at
                    // 1.6 because of the Mathf.Min cap.
                    float scale = Mathf.Lerp(1f, 1.6f, Mathf.Min(eaten, 3) / 3f);
                    baby.spine2.localScale = new Vector3(scale, 1f, scale);
                }
                // Make it forget whatever it was aiming its eyes at.
                CallRpc(baby, "ClearBabyObservingClientRpc", true);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not play the eating effects: " + e.Message);
            }
        }

        // Reset how long it may stay in baby state between behaviour checks, so the
        // game does not age it into an adult while it is calm.
        private static void HoldCalm(CaveDwellerAI baby)
        {
            baby.lonelinessMeter = 0f;
            baby.stressMeter = 0f;
            baby.movingTowardsTargetPlayer = false;

            if (baby.holdingBaby)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            var t = Traverse.Create(baby);
            t.Field("currentActivityTimer").SetValue(now);
            t.Field("fallOverWhileSittingChanceInterval").SetValue(now);
            t.Field("pathingTowardsNearestPlayer").SetValue(false);
        }

        // Keep it planted: the interval tick keeps deciding to wander.
        private static void EnforceCalm(CaveDwellerAI baby, CalmState s)
        {
            if (baby.holdingBaby)
            {
                return;
            }

            baby.targetPlayer = null;
            baby.moveTowardsDestination = false;

            try
            {
                if (baby.babySearchRoutine != null && baby.babySearchRoutine.inProgress)
                {
                    baby.StopSearch(baby.babySearchRoutine);
                }
                if (baby.agent != null && baby.agent.isOnNavMesh)
                {
                    baby.agent.ResetPath();
                    baby.agent.velocity = Vector3.zero;
                    baby.agent.isStopped = true;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not stop the baby: " + e.Message);
            }

            if (baby.babyRunning)
            {
                baby.babyRunning = false;
                CallRpc(baby, "SetBabyRunningServerRpc", false);
            }

            // The game ignores sitting while walking or rolled over. Only touch it
            // when it is actually on its feet, and re-assert occasionally in case
            // anything else let it up.
            if (!baby.sittingDown && !baby.rolledOver && Time.time >= s.NextSitSync)
            {
                // Limits re-sending the sit RPC to at most once per second.
                s.NextSitSync = Time.time + 1f;
                baby.sittingDown = true;
                try
                {
                    baby.SetBabySittingServerRpc(true);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Could not sit the baby down: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing if the calm is already inactive, so repeated triggers such as damage
        /// followed by a kill log only once. It clears the isStopped that EnforceCalm set, so the
        /// agent can move again.
        /// </summary>
        private static void EndCalm(CaveDwellerAI baby, CalmState s, string why)
        {
            if (!s.Active)
            {
                return;
            }
            s.Active = false;
            s.CalmUntil = 0f;
            s.BodyWatched = 0f;
            Log.LogInfo("Baby Maneater is no longer calm: " + why + ".");

            try
            {
                if (baby.agent != null && baby.agent.isOnNavMesh)
                {
                    baby.agent.isStopped = false;
                }
            }
            catch (Exception)
            {
            }

            // Push the next idle behaviour check away from "now" so the baby goes
            // back to sitting around rather than giving up immediately.
            Traverse.Create(baby).Field("currentActivityTimer").SetValue(Time.realtimeSinceStartup);
        }

        // Scared by something: end the calm, then let the game scare it.
        private static void Trigger(CaveDwellerAI baby, CalmState s, Vector3 from, string why)
        {
            EndCalm(baby, s, why);
            try
            {
                Traverse.Create(baby).Method("ScareBaby", new object[] { from }).GetValue();
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not scare the baby: " + e.Message);
            }
        }

        /// <summary>
        /// One flag per player slot, with empty slots counted as alive. CheckWitness rebuilds it
        /// when the slot count changes.
        /// </summary>
        private static void SnapshotDead(CalmState s)
        {
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return;
            }
            var players = start.allPlayerScripts;
            s.WasDead = new bool[players.Length];
            for (int i = 0; i < players.Length; i++)
            {
                s.WasDead[i] = players[i] != null && players[i].isPlayerDead;
            }
        }

        /// <summary>
        /// Prefers the first body part, then the body's root, and uses the player's own transform
        /// when there is no dead body object.
        /// </summary>
        private static Vector3 BodyPosition(PlayerControllerB p)
        {
            var body = p.deadBody;
            if (body != null)
            {
                if (body.bodyParts != null && body.bodyParts.Length > 0 && body.bodyParts[0] != null)
                {
                    return body.bodyParts[0].transform.position;
                }
                return body.transform.position;
            }
            return p.transform.position;
        }

        /// <summary>
        /// Checks distance first, then asks the game's line-of-sight test from BabyEye with the
        /// range rounded up. Example: WitnessRadius 15.5 passes 16.
        /// </summary>
        private static bool CanSee(CaveDwellerAI baby, Vector3 pos)
        {
            float range = WitnessRadius.Value;
            if (Vector3.Distance(baby.transform.position, pos) > range)
            {
                return false;
            }
            return baby.CheckLineOfSightForPosition(pos, 160f, (int)Mathf.Ceil(range), 4f, baby.BabyEye);
        }

        // Watches for two things while calm: a player dying where the baby can see
        // it, or a dead body lying where the baby can see it. The body watch counts
        // up only while that is the case; enough of it and the baby is off.
        private static void CheckWitness(CaveDwellerAI baby, CalmState s)
        {
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return;
            }
            var players = start.allPlayerScripts;
            if (s.WasDead == null || s.WasDead.Length != players.Length)
            {
                SnapshotDead(s);
            }

            // Caps each step at 1 s, so a long gap between checks cannot use up most of the body
            // watch at once.
            float dt = Mathf.Min(Time.time - s.LastWitnessCheck, 1f);
            s.LastWitnessCheck = Time.time;

            bool anySeen = false;
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                if (player == null)
                {
                    continue;
                }
                if (!player.isPlayerDead)
                {
                    s.WasDead[i] = false;
                    continue;
                }
                var body = BodyPosition(player);
                bool canSee = CanSee(baby, body);

                if (!s.WasDead[i])
                {
                    s.WasDead[i] = true;
                    if (canSee)
                    {
                        Trigger(baby, s, body, "it saw a player die");
                        return;
                    }
                }
                // Only deaths with a deadBody object count toward the body watch.
                if (canSee && player.deadBody != null)
                {
                    anySeen = true;
                }
            }

            if (anySeen)
            {
                // Example: with BodyWatchSeconds 20 and 0.2 s ticks, 100 ticks in a row with a
                // body in view scare the baby. Any tick with no body in view resets the count to
                // zero.
                s.BodyWatched += dt;
                if (s.BodyWatched >= BodyWatchSeconds.Value)
                {
                    Trigger(baby, s, baby.transform.position, "it watched a dead body for too long");
                }
            }
            else
            {
                s.BodyWatched = 0f;
            }
        }

        /// <summary>
        /// Calls a one-bool method by reflection, so private RPC methods can be reached. Failures
        /// are logged and do not propagate to the caller.
        /// </summary>
        private static void CallRpc(CaveDwellerAI baby, string method, bool value)
        {
            try
            {
                Traverse.Create(baby).Method(method, new object[] { value }).GetValue();
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not call " + method + ": " + e.Message);
            }
        }

        /// <summary>
        /// Uses the host's list when one has arrived. Entries are trimmed and compared ignoring
        /// case. Example: "Candy, Rubber Ducky" matches "rubber ducky". Null or empty names never
        /// match.
        /// </summary>
        private static bool IsFood(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return false;
            }
            var items = (hostFoodItems ?? FoodItems.Value).Split(',');
            foreach (var name in items)
            {
                if (string.Equals(name.Trim(), itemName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
