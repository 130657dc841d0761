using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ManeaterCandy;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plugin's state and Harmony's patches belong to the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class World
{
    private static readonly StringWriter Output = new StringWriter();
    private static (object Entry, PropertyInfo Value, object Loaded)[] settings;

    public static string Log => Output.ToString();
    public static string LoadLog { get; private set; }

    // Loads the plugin once, as the loader does, from a cfg file that sets FoodItems; then each
    // test starts on an empty world with the settings as loaded and a new local game.
    public static Scene New(bool asHost = true)
    {
        Output.GetStringBuilder().Clear();
        if (settings == null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/ManeaterCandy.cfg", "[General]\n# The baby eats these.\nFoodItems = Candy, Rubber Ducky\n");
            Console.SetOut(Output);
            Scene.LoadPlugin();
            LoadLog = Log;
            settings = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.FieldType.Name.StartsWith("ConfigEntry"))
                .Select(f => f.GetValue(null))
                .Select(e => (e, e.GetType().GetProperty("Value"), e.GetType().GetProperty("Value").GetValue(e)))
                .ToArray();
        }
        foreach (var nm in UnityEngine.Object.FindObjectsOfType<NetworkManager>())
        {
            nm.Shutdown();
        }
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            UnityEngine.Object.Destroy(t.gameObject);
        }
        foreach (var (entry, value, loaded) in settings)
        {
            value.SetValue(entry, loaded);
        }
        // Past the one-second wait between feed requests.
        Time.Frame(1.1f);
        return new Scene(asHost);
    }

    // The other side of the wire, played by the test.
    public static NetworkManager Remote(bool asHost)
    {
        var nm = new GameObject("Remote").AddComponent<NetworkManager>();
        if (asHost)
        {
            nm.StartHost();
        }
        else
        {
            nm.StartClient();
        }
        return nm;
    }

    public static void Send(NetworkManager from, string name, ulong to, ulong a, ulong b)
    {
        using (var writer = new FastBufferWriter(16, Allocator.Temp))
        {
            writer.WriteValueSafe(a);
            writer.WriteValueSafe(b);
            from.CustomMessagingManager.SendNamedMessage(name, to, writer);
        }
    }

    // The cursor tip after a frame with a new item of that name in the local player's hand.
    public static string TipHolding(Scene s, string itemName)
    {
        s.Give(itemName);
        Time.Frame(0.1f);
        return s.Player.cursorTip.text;
    }

    public static T Field<T>(object target, string name) => HarmonyLib.Traverse.Create(target).Field(name).GetValue<T>();
}
