/*
 * Drives the plugin's named messages between a local peer and a test-played remote peer. A client
 * asks the host to feed the baby, and the host checks the request and answers with the item id and
 * a result code. The client then applies that code. A client also uses the host's food list for
 * one session. Receive records what a peer gets, and HostWithClient gives the host a second player
 * owned by a remote client.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    private const string Request = "ManeaterCandy.FeedRequest";
    private const string Result = "ManeaterCandy.FeedResult";

    // Each (sender, a, b) that a test-played peer receives under a name.
    private static List<(ulong, ulong, ulong)> Receive(NetworkManager peer, string name)
    {
        var got = new List<(ulong, ulong, ulong)>();
        // The handler is registered before anything is sent, so no message of that name is missed.
        peer.CustomMessagingManager.RegisterNamedMessageHandler(name, (sender, reader) =>
        {
            reader.ReadValueSafe(out ulong a);
            reader.ReadValueSafe(out ulong b);
            // The sender id comes first, so asserts can tell the host (0) from the client (1) as
            // well as the two ulongs in the order written.
            got.Add((sender, a, b));
        });
        return got;
    }

    [Fact]
    public void ClientFeedsWithE_AsksTheHost()
    {
        var s = World.New(asHost: false);
        var requests = Receive(World.Remote(asHost: true), Request);
        var candy = s.Give("Candy");
        s.Player.BeginGrabObject();

        // Pressing E while holding food sends one request from client 1 with the baby's id, then
        // the item's id. It does not pick up the baby, and the candy stays in hand until a result
        // arrives.
        Assert.Equal(new[] { (1UL, s.Baby.NetworkObject.NetworkObjectId, candy.NetworkObject.NetworkObjectId) }, requests);
        Assert.False(s.Baby.holdingBaby);
        Assert.Same(candy, s.Player.currentlyHeldObjectServer);
    }

    // The host's round with a client's player 1 m beside the local one, holding an item.
    private static (Scene, NetworkManager, GrabbableObject, List<(ulong, ulong, ulong)>) HostWithClient(string item)
    {
        var s = World.New();
        var client = World.Remote(asHost: false);
        var p = Scene.Spawn<PlayerControllerB>("Client player", new Vector3(1f, 0f, 0f));
        // Owned by the remote client, so the host sees this player as that client's.
        p.NetworkObject.ChangeOwnership(client.LocalClientId);
        s.Round.allPlayerScripts = new[] { s.Player, p };
        // Player slot 1 is tied to the client's id. Without this entry the host ignores the
        // client's requests, as the end of the next test shows.
        s.Round.ClientPlayerList[client.LocalClientId] = 1;
        var held = Scene.Item<GrabbableObject>(item, p.transform.position);
        held.isHeld = true;
        held.playerHeldBy = p;
        // The result receiver sits on the client, because the host answers the requesting client.
        return (s, client, held, Receive(client, Result));
    }

    [Fact]
    public void HostAnswersAClient_NotTrusted_Eaten_AlreadyCalm()
    {
        var (s, client, candy, results) = HostWithClient("Candy");
        ulong baby = s.Baby.NetworkObject.NetworkObjectId, item = candy.NetworkObject.NetworkObjectId;
        World.Send(client, Request, 0, baby, item);
        // Half a second passes between the first and second request. Before it the same request
        // drew code 3.
        Scene.Frames(0.5f);
        World.Send(client, Request, 0, baby, item);
        Assert.True(Scene.IsCalm(s.Baby));
        World.Send(client, Request, 0, baby, item);

        // The host answers each request in order. Code 3 comes first (the tip for it is "does not
        // trust anyone yet"), then 1 (eaten, and the item is removed), then 2 ("already full and
        // calm").
        Assert.Equal(new[] { (0UL, item, 3UL), (0UL, item, 1UL), (0UL, item, 2UL) }, results);
    }

    [Fact]
    public void HostDoesNotAnswer_WhenACheckFails()
    {
        var (s, client, shovel, results) = HostWithClient("Shovel");
        var candy = Scene.Item<GrabbableObject>("Candy", new Vector3(1f, 0f, 0f));
        ulong baby = s.Baby.NetworkObject.NetworkObjectId;
        // Time passes first, so the baby is past the state that drew code 3. Each send below fails
        // on its own check.
        Scene.Frames(0.5f);
        // Not food; not held; held by another player; unknown ids.
        World.Send(client, Request, 0, baby, shovel.NetworkObject.NetworkObjectId);
        World.Send(client, Request, 0, baby, candy.NetworkObject.NetworkObjectId);
        candy.isHeld = true;
        candy.playerHeldBy = s.Player;
        // The candy is now held, but by the host's own player and not the sender's.
        World.Send(client, Request, 0, baby, candy.NetworkObject.NetworkObjectId);
        // The holder is the client's player again, so only the bad ids below make the check fail.
        candy.playerHeldBy = s.Round.allPlayerScripts[1];
        World.Send(client, Request, 0, 999, candy.NetworkObject.NetworkObjectId);
        World.Send(client, Request, 0, baby, 999);
        // Farther than FeedDistance.
        s.Round.allPlayerScripts[1].transform.position = new Vector3(0f, 0f, 10f);
        World.Send(client, Request, 0, baby, candy.NetworkObject.NetworkObjectId);
        // A failed check gets no answer at all, not a code.
        Assert.Empty(results);
        Assert.False(Scene.IsCalm(s.Baby));

        // The same request from a client without a player in the round.
        s.Round.allPlayerScripts[1].transform.position = new Vector3(1f, 0f, 0f);
        // A new remote client has no slot in ClientPlayerList. Its request is otherwise the same,
        // and it is ignored.
        World.Send(World.Remote(asHost: false), Request, 0, baby, candy.NetworkObject.NetworkObjectId);
        Assert.False(Scene.IsCalm(s.Baby));
        // The player was moved back within FeedDistance, so the known client's request now calms
        // the baby.
        World.Send(client, Request, 0, baby, candy.NetworkObject.NetworkObjectId);
        Assert.True(Scene.IsCalm(s.Baby));
    }

    [Fact]
    public void ClientAppliesTheResult()
    {
        var s = World.New(asHost: false);
        var host = World.Remote(asHost: true);
        var candy = s.Give("Candy");
        // Sent to client 1 with result code 1. The client drops the candy from its hand, and the
        // object no longer exists.
        World.Send(host, Result, 1, candy.NetworkObject.NetworkObjectId, 1);
        Assert.Null(s.Player.currentlyHeldObjectServer);
        Assert.DoesNotContain(candy, Object.FindObjectsOfType<GrabbableObject>());

        // Swapped for another item meanwhile: kept.
        candy = s.Give("Candy");
        s.Give("Shovel");
        // The candy is no longer in this player's hands, so code 1 leaves it in the world.
        candy.playerHeldBy = null;
        World.Send(host, Result, 1, candy.NetworkObject.NetworkObjectId, 1);
        Assert.Contains(candy, Object.FindObjectsOfType<GrabbableObject>());

        // Codes 2 and 3 change nothing in hand and only show a tip.
        World.Send(host, Result, 1, candy.NetworkObject.NetworkObjectId, 2);
        Assert.Equal("It is already full and calm.", s.Hud.tipBody);
        World.Send(host, Result, 1, candy.NetworkObject.NetworkObjectId, 3);
        Assert.Equal("It does not trust anyone yet.", s.Hud.tipBody);
    }

    [Fact]
    public void HostSendsItsFoodList()
    {
        World.New();
        var client = World.Remote(asHost: false);
        string foods = null;
        // The settings reply carries one string, not two ulongs, so Receive is not used here.
        client.CustomMessagingManager.RegisterNamedMessageHandler("ManeaterCandy.Settings", (sender, reader) => reader.ReadValueSafe(out foods));
        // The request's values are zero, and the reply is the host's configured list, the default
        // checked in LoadTests.
        World.Send(client, "ManeaterCandy.SettingsRequest", 0, 0, 0);
        Assert.Equal("Candy, Rubber Ducky", foods);
    }

    [Fact]
    public void ClientUsesTheHostsFoodList_UntilANewSession()
    {
        var s = World.New(asHost: false);
        var host = World.Remote(asHost: true);
        // The test-played host answers every settings request with "Shovel" as its food list.
        host.CustomMessagingManager.RegisterNamedMessageHandler("ManeaterCandy.SettingsRequest", (sender, _) =>
        {
            // GetWriteSize sizes the buffer for exactly this string.
            using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize("Shovel"), Allocator.Temp))
            {
                writer.WriteValueSafe("Shovel");
                host.CustomMessagingManager.SendNamedMessage("ManeaterCandy.Settings", sender, writer);
            }
        });
        var requests = Receive(host, Request);

        // Connecting again: the client asks now that the host is there.
        s.Network.Shutdown();
        s.Network.StartClient();
        // ConnectClientToPlayerObject is one of the patched methods. After it the client has asked
        // for the host's list and logged it.
        s.Player.ConnectClientToPlayerObject();
        Assert.Contains("Using the host's food list: Shovel", World.Log);
        // With the host's list, Shovel counts as food and Candy does not.
        Assert.Equal("Grab : [E]", World.TipHolding(s, "Candy"));
        Assert.Equal("Feed baby : [E]", World.TipHolding(s, "Shovel"));
        s.Player.BeginGrabObject();
        // Pressing E now sends exactly one feed request to the host.
        Assert.Single(requests);

        // A new session without that host: its own list again.
        host.Shutdown();
        s.Network.Shutdown();
        s.Network.StartClient();
        s.Player.ConnectClientToPlayerObject();
        // The host is gone, so the new session falls back to the client's own list and the two
        // tips switch back.
        Assert.Equal("Grab : [E]", World.TipHolding(s, "Shovel"));
        Assert.Equal("Feed baby : [E]", World.TipHolding(s, "Candy"));
    }
}
