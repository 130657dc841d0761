// The start: loads the plugin as the loader does and plays the host's feeding session, one line a
// step beside the plugin's own log. Settings come from BepInEx/config/ManeaterCandy.cfg in the
// working directory, where there is one.
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Scene.LoadPlugin();
        var scene = new Scene();
        var candy = scene.Give("Candy");
        Say(scene, candy, "Host started; the local player holds a Candy and looks at the baby");

        Scene.Frames(6f);
        Say(scene, candy, "The baby has seen the player and, not fed, gets up and follows it");

        scene.Player.BeginGrabObject();
        float fedAt = Time.time;
        Say(scene, candy, "E pressed");

        Scene.Frames(10f);
        Say(scene, candy, "10 s after eating");

        while (Scene.IsCalm(scene.Baby))
        {
            Time.Frame(0.1f);
        }
        float calmFor = Time.time - fedAt;
        Scene.Frames(1f);
        Say(scene, candy, "The calm ended " + Math.Round(calmFor) + " s after eating");
    }

    private static void Say(Scene scene, GrabbableObject candy, string step)
    {
        var baby = scene.Baby;
        Console.WriteLine("[" + Time.time.ToString("0.0") + " s] " + step + ". Tip: \"" + scene.Player.cursorTip.text + "\""
            + "; Candy in hand: " + (scene.Player.currentlyHeldObjectServer == candy)
            + "; calm: " + Scene.IsCalm(baby) + "; sitting: " + baby.sittingDown + "; crying: " + baby.babyCrying
            + "; following: " + (baby.targetPlayer != null && baby.movingTowardsTargetPlayer));
    }
}
