// The start: does the host's part and nothing more. The game stand-in runs a level with REPOLib loaded, the plugin
// sits on a GameObject kept across scene loads as BepInEx's chainloader puts it, and 12 seconds of game time are
// played at 50 frames a second, pressing the keys named on the command line one a second from the second second.
// Usage: dotnet run --project example -- F7
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        EngineHost.Reset();
        GameWorld.Boot();
        // BepInEx loads REPOLib, the plugin's hard dependency, before the plugin.
        RuntimeHelpers.RunClassConstructor(typeof(REPOLib.Modules.Enemies).TypeHandle);
        GameWorld.LoadLevel();

        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<FanRunnerTestClone.Plugin>();

        for (int frame = 1; frame <= 600; frame++)
        {
            int press = frame / 50 - 1;
            if (frame % 50 == 0 && press < args.Length)
                EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), args[press], true));
            EngineHost.Frame(0.02f);
        }

        Console.WriteLine("Enemies in the level after " + Time.time.ToString("F1") + " s:");
        foreach (EnemyParent enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>())
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>())
                if (renderer.enabled) names.Add(renderer.name);
            Console.WriteLine("  " + enemy.enemyName + " at " + enemy.GetComponentInChildren<EnemyRunner>().transform.position + ": " + string.Join(", ", names));
        }
    }
}
