/*
 * Starting a fresh world must load the plugin, give every setting its default value, log the load
 * message, and leave each of thirteen game methods with a prefix or postfix declared on Plugin.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using ManeaterCandy;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheSettingsAndPatchesThirteenMethods()
    {
        // The settings and the load log are read only after this call, so it is what loads the
        // plugin.
        World.New();

        Assert.Equal(240f, Plugin.CalmSeconds.Value);
        Assert.Equal("Candy, Rubber Ducky", Plugin.FoodItems.Value);
        Assert.Equal(6f, Plugin.FeedDistance.Value);
        Assert.False(Plugin.FeedByDropping.Value);
        Assert.Equal(3f, Plugin.FeedRadius.Value);
        Assert.Equal(15f, Plugin.WitnessRadius.Value);
        Assert.Equal(20f, Plugin.BodyWatchSeconds.Value);
        Assert.True(Plugin.EatingEffects.Value);
        Assert.Contains("ManeaterCandy loaded.", World.LoadLog);

        var patched = new (Type, string)[]
        {
            (typeof(CaveDwellerAI), "Update"), (typeof(CaveDwellerAI), "DoBabyAIInterval"),
            (typeof(CaveDwellerAI), "SetCryingLocalClient"), (typeof(CaveDwellerAI), "SetBabyCryingServerRpc"),
            (typeof(CaveDwellerAI), "ScareBaby"), (typeof(CaveDwellerAI), "DetectNoise"),
            (typeof(CaveDwellerAI), "HitEnemy"), (typeof(CaveDwellerAI), "KillEnemy"),
            (typeof(EnemyAI), "SetEnemyStunned"), (typeof(EnemyAI), "ChangeOwnershipOfEnemy"),
            (typeof(PlayerControllerB), "BeginGrabObject"), (typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger"),
            (typeof(PlayerControllerB), "ConnectClientToPlayerObject"),
        };
        foreach (var (type, name) in patched)
        {
            // DeclaredMethod finds the method declared on that exact type, not an inherited one,
            // and GetPatchInfo gives null for a method with no patches.
            var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, name));
            Assert.True(info != null, type.Name + "." + name + " is not patched");
            // Only patches declared on Plugin count, so another patch on the same method would not
            // pass.
            Assert.Contains(info.Prefixes.Concat(info.Postfixes), p => p.PatchMethod.DeclaringType == typeof(Plugin));
        }
    }
}
