// Test helper: does the host's part as the example does (the game stand-in, REPOLib loaded, the Plugin on a kept
// GameObject) on a clean engine, and plays frames. The engine stand-in is static, so tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FanRunnerTestClone;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FanRunnerTestClone.Tests
{
    internal sealed class GameHost : IDisposable
    {
        public const string ConfigPath = "BepInEx/config/fenbeza.REPO.RunnerTestClone.cfg";
        public Plugin Plugin;

        /// <summary>
        /// A clean engine with the game booted and, unless told otherwise, a level running and the plugin started.
        /// </summary>
        public GameHost(bool level = true, bool startPlugin = true, string config = null)
        {
            EngineHost.Reset();
            GameWorld.Boot();
            RuntimeHelpers.RunClassConstructor(typeof(REPOLib.Modules.Enemies).TypeHandle);
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            if (level) GameWorld.LoadLevel();
            if (startPlugin) StartPlugin();
        }

        public void StartPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
        }

        public void Play(float seconds)
        {
            for (int i = 0, frames = (int)Math.Round(seconds / 0.02f); i < frames; i++) EngineHost.Frame(0.02f);
        }

        public void Press(KeyCode key)
        {
            EngineHost.PressKey(key);
            EngineHost.Frame(0.02f);
        }

        /// <summary>
        /// Presses the spawn key once the clone is prepared and plays past the key's cooldown; returns the new clone's Runner.
        /// </summary>
        public EnemyRunner SpawnClone()
        {
            Play(0.1f);
            Press(KeyCode.F7);
            Play(0.8f);
            List<EnemyParent> clones = Clones();
            return clones[clones.Count - 1].GetComponentInChildren<EnemyRunner>();
        }

        /// <summary>
        /// What the plugin, the engine and the game print to the console while the action runs.
        /// </summary>
        public static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>
        /// The clones spawned in the loaded scenes (the prepared copy in its inactive holder is not among them).
        /// </summary>
        public static List<EnemyParent> Clones()
        {
            var clones = new List<EnemyParent>();
            foreach (EnemyParent enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>())
                if (enemy.enemyName == "RUNNER TEST CLONE") clones.Add(enemy);
            return clones;
        }

        public static EnemyParent SpawnVanillaRunner(Vector3 position)
        {
            return REPOLib.Modules.Enemies.SpawnEnemy(GameWorld.EnemySetups[0], position, Quaternion.identity, false)[0];
        }

        public void Dispose()
        {
            new Harmony("fenbeza.REPO.RunnerTestClone.movementfix").UnpatchAll("fenbeza.REPO.RunnerTestClone.movementfix");
            EngineHost.Reset();
        }
    }
}
