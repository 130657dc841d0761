/*
 * Host-side xunit checks of the plugin that lets the local player feed the baby cave creature.
 * Each test builds a scene with World.New and puts food in the player's hand with Give. It then
 * advances the stub clock with Scene.Frames or Time.Frame, so that the baby's 0.2 s interval and
 * the plugin's per-frame work run. Next it calls the game methods the plugin patches, such as
 * BeginGrabObject, ScareBaby, HitEnemy, SetEnemyStunned and ChangeOwnershipOfEnemy. Results are
 * read from the baby's fields, the held item, the HUD tip and World.Log. Plugin config values are
 * set directly, before the step they affect.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using ManeaterCandy;
using UnityEngine;
using Xunit;

public class HostTests
{
    // The local player holds a Candy, the baby has seen the player, and E feeds it.
    private static Scene Fed()
    {
        var s = World.New();
        s.Give("Candy");
        // Half a second lets the baby's interval run and see the player. Feeding needs that, as
        // the first refusal case below shows.
        Scene.Frames(0.5f);
        s.Player.BeginGrabObject();
        Assert.True(Scene.IsCalm(s.Baby));
        return s;
    }

    [Fact]
    public void FeedingWithE_CalmsTheBabyAndUsesUpTheFood()
    {
        var s = World.New();
        var candy = s.Give("Candy");
        Scene.Frames(0.5f);
        s.Player.BeginGrabObject();

        Assert.Contains("Baby Maneater ate Candy and is calm for 240s.", World.Log);
        Assert.True(Scene.IsCalm(s.Baby));
        Assert.Null(s.Player.currentlyHeldObjectServer);
        Assert.DoesNotContain(candy, UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
        // Without the plugin, E aimed at the baby picks up its prop and sets holdingBaby, as the
        // stub's BeginGrabObject does. Feeding must not reach that path.
        Assert.False(s.Baby.holdingBaby);
    }

    [Fact]
    public void E_WaitsASecondBetweenFeeds_AndGrabsWithoutFoodOrBaby()
    {
        var s = Fed();
        var second = s.Give("Candy");
        // Straight after a meal, E does nothing at all: the second candy stays in hand, no tip is
        // shown and the baby is not picked up.
        s.Player.BeginGrabObject();
        Assert.Same(second, s.Player.currentlyHeldObjectServer);
        Assert.Null(s.Hud.tipBody);
        Assert.False(s.Baby.holdingBaby);

        var shovel = Scene.Item<GrabbableObject>("Shovel", new Vector3(2f, 1.5f, 0f));
        // After the one-second wait, food in hand aimed away from the baby gets the stub's
        // ordinary grab of whatever the ray hits.
        s.Player.gameplayCamera.transform.forward = new Vector3(1f, 0f, 0f);
        Time.Frame(1f);
        s.Player.BeginGrabObject();
        Assert.Same(shovel, s.Player.currentlyHeldObjectServer);

        // Back on the baby with a shovel in hand, which is not food, E picks the baby up as the
        // stub does.
        s.Player.gameplayCamera.transform.forward = new Vector3(0f, 0f, 1f);
        s.Player.BeginGrabObject();
        Assert.True(s.Baby.holdingBaby);
    }

    [Fact]
    public void Tip_ReadsFeedBabyWithFoodAimedAtTheBaby()
    {
        var s = World.New();
        // The leading space and upper case in the name must not stop it counting as food for the
        // tip.
        Assert.Equal("Feed baby : [E]", World.TipHolding(s, " rubber DUCKY"));
        Assert.Equal("Grab : [E]", World.TipHolding(s, "Shovel"));
    }

    [Fact]
    public void Refusals_AlreadyCalmComesFirst_ThenNotTrusted()
    {
        var s = Fed();
        // A held baby would otherwise refuse with the trust message (see the loop below), so this
        // shows the calm check is made first.
        s.Baby.holdingBaby = true;
        var candy = s.Give("Candy");
        // Passes the one-second wait between feeds, so E reaches the refusal instead of doing
        // nothing.
        Time.Frame(1f);
        s.Player.BeginGrabObject();
        Assert.Equal("Maneater", s.Hud.tipHeader);
        Assert.Equal("It is already full and calm.", s.Hud.tipBody);
        Assert.Same(candy, s.Player.currentlyHeldObjectServer);

        // Four babies that must refuse: one that has seen nobody, one being held, one past state 0
        // and one dead. Each must leave the candy in hand and the baby not calm.
        Action<CaveDwellerAI>[] untrusting = { b => { }, b => b.holdingBaby = true, b => b.currentBehaviourStateIndex = 1, b => b.isEnemyDead = true };
        for (int i = 0; i < untrusting.Length; i++)
        {
            s = World.New();
            candy = s.Give("Candy");
            // A baby that has not run a frame has seen nobody.
            if (i > 0)
            {
                Scene.Frames(0.5f);
            }
            untrusting[i](s.Baby);
            s.Player.BeginGrabObject();
            Assert.Equal("It does not trust anyone yet.", s.Hud.tipBody);
            Assert.Same(candy, s.Player.currentlyHeldObjectServer);
            Assert.False(Scene.IsCalm(s.Baby));
        }
    }

    [Fact]
    public void WhileCalm_ItSitsStill_AndIsNotLonelyStressedOrCrying()
    {
        var s = World.New();
        s.Give("Candy");
        // Six seconds takes realtimeSinceStartup past the five seconds that DoBabyAIInterval waits
        // after currentActivityTimer (0 at start). The baby then targets the player, so feeding
        // has a walk to stop.
        Scene.Frames(6f);
        Assert.Same(s.Player, s.Baby.targetPlayer);
        // Crying and running are set before the meal, so the asserts below show that eating clears
        // them.
        s.Baby.SetBabyCryingServerRpc(true);
        s.Baby.babyRunning = true;
        s.Player.BeginGrabObject();
        Scene.Frames(10f);

        Assert.True(s.Baby.sittingDown);
        Assert.Null(s.Baby.targetPlayer);
        Assert.False(s.Baby.movingTowardsTargetPlayer || s.Baby.babyRunning || s.Baby.babyCrying);
        Assert.True(s.Baby.agent.isStopped);
        // While calm, both meters must be put back to zero within a single frame.
        s.Baby.lonelinessMeter = s.Baby.stressMeter = 0.5f;
        Time.Frame(0.1f);
        Assert.Equal(0f, s.Baby.lonelinessMeter + s.Baby.stressMeter);
        // The timer is pinned to the current time, so realtimeSinceStartup minus it stays 0 and
        // the interval's "more than 5 s" branch never sets a new target.
        Assert.Equal(Time.realtimeSinceStartup, World.Field<float>(s.Baby, "currentActivityTimer"));

        // The sit is sent again, at most once a second.
        s.Baby.sittingDown = false;
        Scene.Frames(0.3f);
        Assert.True(s.Baby.sittingDown);
        s.Baby.sittingDown = false;
        // Only 0.5 s after the last send, so it stays false. The 0.8 s that follow bring the gap
        // to 1.3 s, past one second, and the sit is sent again.
        Scene.Frames(0.5f);
        Assert.False(s.Baby.sittingDown);
        Scene.Frames(0.8f);
        Assert.True(s.Baby.sittingDown);
    }

    [Fact]
    public void WhileCalm_ScaresNoiseCryingAndItsOwnLoopAreBlocked_AndTheHostKeepsIt()
    {
        var s = Fed();
        s.Baby.ScareBaby(Vector3.zero);
        s.Baby.DetectNoise(Vector3.zero, 1f);
        s.Baby.SetBabyCryingServerRpc(true);
        s.Baby.SetCryingLocalClient(true);
        Assert.False(s.Baby.babyRunning || s.Baby.babyCrying);
        // Only turning crying on is blocked; a call that stops the crying still goes through.
        s.Baby.babyCrying = true;
        s.Baby.SetBabyCryingServerRpc(false);
        Assert.False(s.Baby.babyCrying);

        // Its interval would look at the player; eating cleared that.
        Scene.Frames(1f);
        Assert.Null(s.Baby.observingPlayer);
        s.Baby.ChangeOwnershipOfEnemy(1);
        Assert.Equal(0UL, s.Baby.NetworkObject.OwnerClientId);

        // Once the baby is held, the interval looks at the player again and ownership may pass to
        // client 1. With it no longer held, a move back to the host, 0, still goes through.
        s.Baby.holdingBaby = true;
        Scene.Frames(1f);
        Assert.Same(s.Player, s.Baby.observingPlayer);
        s.Baby.ChangeOwnershipOfEnemy(1);
        Assert.Equal(1UL, s.Baby.NetworkObject.OwnerClientId);
        s.Baby.holdingBaby = false;
        s.Baby.ChangeOwnershipOfEnemy(0);
        Assert.Equal(0UL, s.Baby.NetworkObject.OwnerClientId);
    }

    [Fact]
    public void FeedingABabyThatAClientOwns_MovesItToTheHost()
    {
        var s = World.New();
        s.Give("Candy");
        Scene.Frames(0.5f);
        s.Baby.ChangeOwnershipOfEnemy(1);
        s.Player.BeginGrabObject();
        Assert.True(Scene.IsCalm(s.Baby));
        // 0 is NetworkManager.ServerClientId, the id StartHost gives the host.
        Assert.Equal(0UL, s.Baby.NetworkObject.OwnerClientId);
    }

    [Fact]
    public void Calm_EndsWhenTimeIsOver_ThenItWalksCriesAndScaresAgain()
    {
        var s = Fed();
        // The feeding log line reports 240 s. At 239 s it is still calm, and 1.5 s more crosses
        // the end.
        Scene.Frames(239f);
        Assert.True(Scene.IsCalm(s.Baby));
        Scene.Frames(1.5f);
        Assert.Contains("Baby Maneater is no longer calm: calm time is over.", World.Log);
        Assert.False(s.Baby.agent.isStopped);
        s.Baby.ScareBaby(Vector3.zero);
        Assert.True(s.Baby.babyRunning && s.Baby.babyCrying);
    }

    [Fact]
    public void Calm_EndsWhenItGrowsUp()
    {
        var s = Fed();
        s.Baby.currentBehaviourStateIndex = 1;
        Time.Frame(0.1f);
        Assert.Contains("Baby Maneater is no longer calm: it is no longer a baby.", World.Log);
        Assert.False(Scene.IsCalm(s.Baby));
    }

    [Fact]
    public void Calm_EndsWhenHitOrKilled_AndTheBlowStillLands()
    {
        var s = Fed();
        // The calm must end before ScareBaby runs inside HitEnemy, or the block would stop the
        // scare and babyRunning would stay false.
        s.Baby.HitEnemy(1, s.Player);
        Assert.Contains("Baby Maneater is no longer calm: it was hurt.", World.Log);
        Assert.False(Scene.IsCalm(s.Baby));
        // The stub's enemyHP starts at 3, so one hit of force 1 leaves 2 and the baby stays alive.
        Assert.Equal(2, s.Baby.enemyHP);
        Assert.True(s.Baby.babyRunning);

        s = Fed();
        s.Baby.KillEnemy();
        Assert.False(Scene.IsCalm(s.Baby));
        Assert.True(s.Baby.isEnemyDead);
    }

    [Fact]
    public void Stun_EndsTheCalmAndScaresItFromItsOwnPosition()
    {
        var s = Fed();
        s.Baby.SetEnemyStunned(false);
        Assert.True(Scene.IsCalm(s.Baby));

        s.Baby.SetEnemyStunned(true);
        Assert.Contains("Baby Maneater is no longer calm: it was stunned.", World.Log);
        Assert.True(s.Baby.babyRunning && s.Baby.babyCrying);
        // Scared from its own position, the flee direction is (position − position).normalized,
        // the zero vector. So position + zero × 10 is the position itself.
        Assert.Equal(s.Baby.transform.position, s.Baby.agent.destination);
        // The stun keeps its default length of 1, so the stun itself is not blocked.
        Assert.Equal(1f, s.Baby.stunNormalizedTimer);
    }

    // Another player of the round, owned by a client.
    private static PlayerControllerB Other(Scene s, Vector3 at, bool dead)
    {
        var p = Scene.Spawn<PlayerControllerB>("Other player", at);
        p.NetworkObject.ChangeOwnership(1);
        p.isPlayerDead = dead;
        s.Round.allPlayerScripts = s.Round.allPlayerScripts.Append(p).ToArray();
        return p;
    }

    private static void Body(PlayerControllerB p)
    {
        // A dead body with a single part, placed where the player stands, so that the baby's sight
        // of it can be moved by moving that part.
        p.deadBody = new GameObject("Body").AddComponent<DeadBodyInfo>();
        p.deadBody.bodyParts = new[] { new GameObject("Chest").AddComponent<Rigidbody>() };
        p.deadBody.bodyParts[0].transform.position = p.transform.position;
    }

    [Fact]
    public void Witness_ADeathInSightScaresIt()
    {
        var s = Fed();
        var p = Other(s, new Vector3(1f, 0f, 0f), false);
        Scene.Frames(1f);
        p.isPlayerDead = true;
        Scene.Frames(0.5f);
        Assert.Contains("Baby Maneater is no longer calm: it saw a player die.", World.Log);
        Assert.True(s.Baby.babyRunning);
    }

    [Fact]
    public void Witness_IgnoresADeathOutOfSight_OrOneFromBeforeItAte()
    {
        var s = World.New();
        Plugin.CalmSeconds.Value = 1f;
        var p = Other(s, new Vector3(1f, 0f, 0f), false);
        var behind = Other(s, new Vector3(0f, 0f, 10f), false);
        s.Give("Candy");
        Scene.Frames(0.5f);
        s.Player.BeginGrabObject();
        // The one-second calm is over by now, so p dies while the baby is not calm. That earlier
        // death must not end the next calm.
        Scene.Frames(1.5f);
        p.isPlayerDead = true;
        // Restored before the second meal, which must then last 240 s; a 1 s calm would end within
        // the two seconds of frames below.
        Plugin.CalmSeconds.Value = 240f;
        s.Give("Candy");
        s.Player.BeginGrabObject();
        Scene.Frames(1f);
        // behind stands at z 10, where the baby must not see it, so this death must not count.
        behind.isPlayerDead = true;
        Scene.Frames(1f);
        Assert.True(Scene.IsCalm(s.Baby));
    }

    [Fact]
    public void Witness_ABodyInSightLongEnoughScaresIt_ABreakStartsTheCountAgain()
    {
        var s = World.New();
        s.Give("Candy");
        Plugin.BodyWatchSeconds.Value = 5f;
        var p = Other(s, new Vector3(1f, 0f, 0f), true);
        Body(p);
        Scene.Frames(0.5f);
        s.Player.BeginGrabObject();

        Scene.Frames(4f);
        p.deadBody.bodyParts[0].transform.position = new Vector3(0f, 0f, 10f);
        Scene.Frames(0.3f);
        p.deadBody.bodyParts[0].transform.position = p.transform.position;
        // The 0.3 s out of sight resets the count. So after these 4 s it has watched 4 s in a row,
        // under the 5 s limit. The next 1.5 s takes it to 5.5 s and ends the calm.
        Scene.Frames(4f);
        Assert.True(Scene.IsCalm(s.Baby));
        Scene.Frames(1.5f);
        Assert.Contains("Baby Maneater is no longer calm: it watched a dead body for too long.", World.Log);
    }

    [Fact]
    public void EatingEffects_BiteSoundAndChubbinessUpToThreeMeals()
    {
        var s = World.New();
        Plugin.CalmSeconds.Value = 1f;
        Scene.Frames(0.5f);
        // Each meal adds 0.2 to the spine's x and z scale starting from 1: 1.2, 1.4, 1.6. The
        // fourth meal stays at 1.6.
        foreach (float scale in new[] { 1.2f, 1.4f, 1.6f, 1.6f })
        {
            s.Give("Candy");
            s.Player.BeginGrabObject();
            Assert.Equal(scale, s.Baby.spine2.localScale.x, 3);
            Assert.Equal(scale, s.Baby.spine2.localScale.z, 3);
            // With CalmSeconds at 1, 1.5 s ends the calm and the one-second wait, so the next
            // candy is eaten instead of refused as full.
            Scene.Frames(1.5f);
        }
        Assert.Equal(new[] { "Bite", "Bite", "Bite", "Bite" }, s.Baby.babyCreatureAnimator.triggers);
        Assert.Equal(new[] { s.Baby.biteSFX, s.Baby.biteSFX, s.Baby.biteSFX, s.Baby.biteSFX }, s.Baby.babyVoice.played);
        // The meal count goes on to 4 though the size stopped growing after three.
        Assert.Equal(4, World.Field<int>(s.Baby, "scrapEaten"));
    }

    [Fact]
    public void EatingEffects_Off_NoneOfThem_StillCalm()
    {
        var s = World.New();
        Plugin.EatingEffects.Value = false;
        s.Give("Candy");
        Scene.Frames(0.5f);
        s.Player.BeginGrabObject();
        Assert.True(Scene.IsCalm(s.Baby));
        Assert.Empty(s.Baby.babyCreatureAnimator.triggers);
        Assert.Empty(s.Baby.babyVoice.played);
        Assert.Equal(1f, s.Baby.spine2.localScale.x);
        Assert.Equal(0, World.Field<int>(s.Baby, "scrapEaten"));
    }

    [Fact]
    public void Dropping_FoodLyingNearTheBabyIsEaten()
    {
        var s = World.New();
        Plugin.FeedByDropping.Value = true;
        var candy = Scene.Item<GrabbableObject>("Candy", new Vector3(1f, 0f, 3f));
        Scene.Frames(1f);
        Assert.True(Scene.IsCalm(s.Baby));
        Assert.False(candy.NetworkObject.IsSpawned);
        Assert.DoesNotContain(candy, UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
    }

    [Fact]
    public void Dropping_FarOrHeldFoodIsLeft_AndNothingIsEatenWhenItIsOff()
    {
        var s = World.New();
        var near = Scene.Item<GrabbableObject>("Candy", new Vector3(1f, 0f, 3f));
        Scene.Frames(1f);
        // Without FeedByDropping set true, the same near candy is left spawned.
        Assert.True(near.NetworkObject.IsSpawned);

        s = World.New();
        Plugin.FeedByDropping.Value = true;
        // 6.5 units down z counts as too far, while the candy at (1, 0, 3) above was near enough.
        // The candy in hand is never eaten by dropping.
        var far = Scene.Item<GrabbableObject>("Candy", new Vector3(0f, 0f, 6.5f));
        var held = s.Give("Candy");
        Scene.Frames(1f);
        Assert.False(Scene.IsCalm(s.Baby));
        Assert.True(far.NetworkObject.IsSpawned && held.NetworkObject.IsSpawned);
    }
}
