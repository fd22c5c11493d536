/*
 * Checks plugin start-up and spawning against a simulated game. This covers default and migrated
 * settings in the config file, Harmony patches applied on the first update, and a separate
 * registered clone prefab that leaves the vanilla Runner setup untouched. A clone appears either
 * from the spawn key, with a cooldown and a mission message, or once per level after a delay, at a
 * free spot facing the player. Host-only spawning, failure reporting and the clone's initial
 * player vision are covered too. GameHost advances frames, presses keys and captures log output,
 * while GameWorld loads and leaves levels and adds players.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FanRunnerTestClone.Tests
{
    public class PluginSpawnTests
    {
        /// <summary>
        /// The Harmony id each patched method must list among its owners.
        /// </summary>
        private const string HarmonyId = "fenbeza.REPO.RunnerTestClone.movementfix";
        /// <summary>
        /// The colour expected for the success message.
        /// </summary>
        private static readonly Color Green = new Color(0.35f, 1f, 0.35f);

        private static void AssertPose(EnemyParent clone, Vector3 position, Vector3 facing)
        {
            // Position and facing must each match within a thousandth of a unit.
            Assert.True(Vector3.Distance(position, clone.transform.position) < 0.001f, "at " + clone.transform.position);
            Assert.True(Vector3.Distance(facing, clone.transform.forward) < 0.001f, "facing " + clone.transform.forward);
        }

        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        private static GameObject Prefab()
        {
            // The clone prefab as registered in REPOLib's network prefab list under this key.
            // These tests treat a null result as not yet prepared.
            return NetworkPrefabs.GetNetworkPrefab("Enemies/Fan_RunnerTestClone");
        }

        [Fact]
        public void AwakeSavesDefaultSettingsAndFirstUpdatePatchesRunner()
        {
            using (var host = new GameHost())
            {
                // The defaults are on disk after plugin start, before any frame has played.
                string[] lines = File.ReadAllLines(GameHost.ConfigPath);
                Assert.Contains("SpawnKey = F7", lines);
                Assert.Contains("YawCorrection = 180", lines);
                // The patches are only in place after one frame.
                host.Play(0.02f);
                MethodBase[] targets =
                {
                    AccessTools.Method(typeof(EnemyRunner), "OnVision"), AccessTools.Method(typeof(EnemyRunner), "OnDeath"),
                    AccessTools.Method(typeof(EnemyRunner), "StateAttackPlayerOver"), AccessTools.Method(typeof(EnemyRunner), "StateAttackPlayerBackToNavMesh"),
                    AccessTools.Method(typeof(EnemyRunnerAnim), "SfxAttackSlash")
                };
                foreach (MethodBase target in targets)
                    Assert.Contains(HarmonyId, Harmony.GetPatchInfo(target).Owners);
                // StateAttackPlayerOver must carry exactly one transpiler.
                Assert.Single(Harmony.GetPatchInfo(targets[2]).Transpilers);
            }
        }

        [Theory]
        [InlineData("F6", "360", "F7", "180")]
        [InlineData("F8", "90", "F8", "90")]
        public void SettingsMigrateOnlyF6AndAFullTurn(string key, string yaw, string savedKey, string savedYaw)
        {
            string config = "[Controls]\nSpawnKey = " + key + "\n[Model]\nYawCorrection = " + yaw + "\n";
            using (var host = new GameHost(config: config))
            {
                string[] lines = File.ReadAllLines(GameHost.ConfigPath);
                Assert.Contains("SpawnKey = " + savedKey, lines);
                Assert.Contains("YawCorrection = " + savedYaw, lines);
                host.Play(0.1f);
                // The saved key, not the stored one, must spawn a clone.
                host.Press((KeyCode)Enum.Parse(typeof(KeyCode), savedKey));
                Assert.Single(GameHost.Clones());
            }
        }

        [Fact]
        public void FirstUpdatePreparesAKeptRegisteredCloneWithItsOwnSetup()
        {
            using (var host = new GameHost())
            {
                host.Play(0.02f);
                GameObject prefab = Prefab();
                Assert.True(prefab != null);
                Assert.Equal("Fan_RunnerTestClone", prefab.name);
                Assert.Equal("RUNNER TEST CLONE", prefab.GetComponent<EnemyParent>().enemyName);
                // The prefab sits under an inactive holder in DontDestroyOnLoad, so it doesn't run
                // on its own and outlives level changes.
                GameObject holder = prefab.transform.parent.gameObject;
                Assert.False(holder.activeSelf);
                Assert.Equal("DontDestroyOnLoad", holder.scene.name);
                // The plugin's private _cloneSetup, read by reflection, is a separate EnemySetup
                // whose only spawn object is the clone prefab. The game's own list still holds
                // just the vanilla setup.
                var setup = (EnemySetup)typeof(Plugin).GetField("_cloneSetup", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
                Assert.NotSame(GameWorld.EnemySetups[0], setup);
                Assert.Same(prefab, Assert.Single(setup.spawnObjects).Prefab);
                Assert.Single(GameWorld.EnemySetups);

                // After leaving and reloading a level, the prefab still exists and F7 spawns from
                // it.
                GameWorld.LeaveLevel();
                GameWorld.LoadLevel();
                host.Press(KeyCode.F7);
                Assert.True(prefab != null);
                Assert.Single(GameHost.Clones());
            }
        }

        [Fact]
        public void PreparationRetriesUntilTheRunnerSetupAppearsAndNeverWritesIt()
        {
            using (var host = new GameHost())
            {
                EnemySetup vanilla = GameWorld.EnemySetups[0];
                var spawnObjects = vanilla.spawnObjects;
                PrefabRef entry = spawnObjects[0];
                GameObject runner = entry.Prefab;
                // Keeps the vanilla setup and its pieces, then empties the list so preparation
                // finds no Runner setup.
                GameWorld.EnemySetups.Clear();
                host.Play(0.1f);
                // Pressing F7 in the meantime logs "not ready" and spawns nothing.
                string log = GameHost.Captured(() => host.Press(KeyCode.F7));
                Assert.Contains("not ready", log);
                Assert.Empty(GameHost.Clones());
                Assert.True(Prefab() == null);

                GameWorld.EnemySetups.Add(vanilla);
                // With the setup restored, the prefab is still absent after 1.3 s; by 1.5 s a
                // retry has registered it.
                host.Play(1.3f);
                Assert.True(Prefab() == null);
                host.Play(0.2f);
                Assert.True(Prefab() != null);
                host.Press(KeyCode.F7);
                Assert.Single(GameHost.Clones());

                // The vanilla setup keeps the same list, entry and prefab, still named "Runner",
                // with its Body shown and its colour unchanged, so preparation copies rather than
                // edits.
                Assert.Same(spawnObjects, vanilla.spawnObjects);
                Assert.Same(entry, Assert.Single(spawnObjects));
                Assert.Same(runner, entry.Prefab);
                Assert.Equal("Runner", runner.GetComponent<EnemyParent>().enemyName);
                Renderer body = runner.transform.Find("Runner/Body").GetComponent<Renderer>();
                Assert.True(body.enabled);
                AssertColor(new Color(0.55f, 0.5f, 0.45f), body.sharedMaterial.color);
            }
        }

        [Fact]
        public void SpawnKeySpawnsCloneThreeUnitsAheadFacingThePlayersWay()
        {
            using (var host = new GameHost())
            {
                // With the player yawed 90°, forward is +x. The clone must appear 3 units ahead at
                // (3, 0.15, 0), also facing +x, with a green message.
                PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                host.Play(0.1f);
                host.Press(KeyCode.F7);
                AssertPose(Assert.Single(GameHost.Clones()), new Vector3(3f, 0.15f, 0f), Vector3.right);
                Assert.Equal("RUNNER TEST CLONE SPAWNED", MissionUI.instance.messageText);
                AssertColor(Green, MissionUI.instance.messageColor);
            }
        }

        [Fact]
        public void SecondPressWithinCooldownSpawnsNothing()
        {
            using (var host = new GameHost())
            {
                host.Play(0.1f);
                host.Press(KeyCode.F7);
                // A press 0.6 s after the first spawns nothing; one 0.8 s after it spawns a second
                // clone.
                host.Play(0.6f);
                host.Press(KeyCode.F7);
                Assert.Single(GameHost.Clones());
                host.Play(0.2f);
                host.Press(KeyCode.F7);
                Assert.Equal(2, GameHost.Clones().Count);
            }
        }

        [Fact]
        public void JoinedClientSpawnsNoClone()
        {
            using (var host = new GameHost())
            {
                // As a joined client, neither the key nor 8 s of the level timer spawns a clone.
                // The log names the host and no mission message is set.
                GameWorld.IsJoinedClient = true;
                string log = GameHost.Captured(() =>
                {
                    host.Play(0.1f);
                    host.Press(KeyCode.F7);
                    host.Play(8f);
                });
                Assert.Contains("Only the host", log);
                Assert.Empty(GameHost.Clones());
                Assert.Null(MissionUI.instance.messageText);
            }
        }

        [Fact]
        public void FailedSpawnShowsRedMissionText()
        {
            using (var host = new GameHost())
            {
                // Leaving the level and then adding a player makes the key spawn fail, showing red
                // failure text instead of a clone.
                GameWorld.LeaveLevel();
                GameWorld.SpawnPlayer(Vector3.zero);
                host.Play(0.1f);
                host.Press(KeyCode.F7);
                Assert.Empty(GameHost.Clones());
                Assert.Equal("RUNNER CLONE SPAWN FAILED - CHECK LOG", MissionUI.instance.messageText);
                AssertColor(Color.red, MissionUI.instance.messageColor);
            }
        }

        [Fact]
        public void LevelSpawnsOneCloneAfterSixSecondsFacingThePlayer()
        {
            using (var host = new GameHost())
            {
                // There is no clone at 5.9 s and one by 7.1 s, 14 units out at (0, 0.12, 14),
                // facing −z back toward the player at the origin.
                host.Play(5.9f);
                Assert.Empty(GameHost.Clones());
                host.Play(1.2f);
                AssertPose(Assert.Single(GameHost.Clones()), new Vector3(0f, 0.12f, 14f), Vector3.back);
            }
        }

        [Fact]
        public void AutomaticSpawnHappensOncePerLevelAndAgainInTheNext()
        {
            using (var host = new GameHost())
            {
                host.Play(7.1f);
                EnemyParent first = Assert.Single(GameHost.Clones());
                // Ten more seconds add nothing, since the automatic spawn happens once per level.
                host.Play(10f);
                Assert.Same(first, Assert.Single(GameHost.Clones()));

                // Leaving, waiting in the lobby and loading a level spawns a clone again.
                GameWorld.LeaveLevel();
                host.Play(2f);
                GameWorld.LoadLevel();
                host.Play(8f);
                EnemyParent second = Assert.Single(GameHost.Clones());

                // A new level without a lobby between: only the level token changes.
                GameWorld.LoadLevel();
                host.Play(8f);
                Assert.NotSame(second, Assert.Single(GameHost.Clones()));
            }
        }

        [Fact]
        public void BlockedCandidateIsPassedOver()
        {
            using (var host = new GameHost())
            {
                var block = new GameObject("Block");
                block.transform.position = new Vector3(0f, 1f, 14f);
                // A 1×2×1 block fills the first spot at z 14, so the clone goes to (14, 0.12, 0)
                // and faces −x toward the player.
                block.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
                host.Play(7.1f);
                AssertPose(Assert.Single(GameHost.Clones()), new Vector3(14f, 0.12f, 0f), Vector3.left);
            }
        }

        [Fact]
        public void NoGroundGivesTheForwardFallback()
        {
            using (var host = new GameHost())
            {
                // The Void scene still counts as a level. With no ground, the clone is placed at
                // the forward spot at height 0.2.
                SceneManager.LoadScene("Void");
                GameWorld.SpawnPlayer(Vector3.zero);
                Assert.True(SemiFunc.RunIsLevel());
                host.Play(7.1f);
                AssertPose(Assert.Single(GameHost.Clones()), new Vector3(0f, 0.2f, 14f), Vector3.back);
            }
        }

        [Fact]
        public void SpawnedCloneSeesThePlayersAlreadyPresent()
        {
            using (var host = new GameHost())
            {
                // The second player exists before the spawn, and both players' PhotonView ids must
                // already be keys in the clone's VisionTriggered.
                PlayerAvatar second = GameWorld.SpawnPlayer(new Vector3(2f, 0f, 0f));
                host.Play(0.1f);
                host.Press(KeyCode.F7);
                var vision = Assert.Single(GameHost.Clones()).GetComponentInChildren<EnemyVision>();
                Assert.Contains(PlayerAvatar.instance.GetComponent<PhotonView>().ViewID, vision.VisionTriggered.Keys);
                Assert.Contains(second.GetComponent<PhotonView>().ViewID, vision.VisionTriggered.Keys);
            }
        }
    }
}
