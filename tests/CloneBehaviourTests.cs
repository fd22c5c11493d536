/*
 * Exercises a spawned Runner clone and its helper components through a GameHost that drives engine
 * frames. It covers how vision is handled in Sneak, movement over the top that is scaled per
 * second and stops short of walls, the detached fall model under stun and tilt, hiding on death
 * and despawn, the enlarged damage trigger, and the collision guard on its own. Each test builds
 * its scene inside a using block on the host, so it is torn down afterwards. Small static helpers
 * locate the model, its body renderer and the proxy collider, build wall boxes, tilt the physics
 * body and compare vectors within a tolerance. A vanilla Runner serves as the control that gets
 * none of the clone behaviour.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FanRunnerTestClone.Tests
{
    public class CloneBehaviourTests
    {
        /// <summary>
        /// Passing true includes inactive objects, so this still finds the model after it has been
        /// deactivated. It only searches below the runner, though, so it must be called while the
        /// model is still attached.
        /// </summary>
        private static Transform Model(EnemyRunner runner)
        {
            return runner.GetComponentInChildren<CloneVisualFallFollower>(true).transform;
        }

        private static Renderer Body(Transform model)
        {
            // Takes the first MeshRenderer whose name contains "body". First throws if there is
            // none, which fails the test at once.
            return model.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name.Contains("body"));
        }

        private static BoxCollider Proxy(EnemyRunner runner)
        {
            // Finds the damage proxy by its exact child name on the enemy's transform. If that
            // child is absent, Find returns null and GetComponent throws.
            return runner.enemy.transform.Find("Fan_RunnerTestClone_VisualDamageProxy").GetComponent<BoxCollider>();
        }

        /// <summary>
        /// Passing false to SetParent keeps local values, and position is then set in world space,
        /// so center is a world point even when a parent is given. A null parent leaves the box at
        /// the scene root.
        /// </summary>
        private static void Box(Vector3 center, Vector3 size, Transform parent = null)
        {
            var box = new GameObject("Wall");
            box.transform.SetParent(parent, false);
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
        }

        private static void Tilt(EnemyRunner runner, float degrees)
        {
            // Pitches the physics body about x, so the angle between its up axis and world up
            // equals degrees exactly.
            runner.enemy.Rigidbody.physGrabObject.rb.transform.rotation = Quaternion.Euler(degrees, 0f, 0f);
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            // Compares by distance, so tolerance bounds the whole error vector rather than each
            // axis on its own.
            Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + " got " + actual);
        }

        [Fact]
        public void VisibleCloneInSneakGoesToNoticeOnVision()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                Transform model = Model(runner);
                runner.UpdateState(EnemyRunner.State.Sneak);
                // With the model deactivated, OnVision leaves Sneak unchanged. Only a visible
                // model lets the same call advance the clone to Notice.
                model.gameObject.SetActive(false);
                runner.OnVision();
                Assert.Equal(EnemyRunner.State.Sneak, runner.currentState);
                model.gameObject.SetActive(true);
                runner.OnVision();
                Assert.Equal(EnemyRunner.State.Notice, runner.currentState);
            }
        }

        [Fact]
        public void OverMovementIsPerSecondAndCloneStopsShortOfWalls()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                // Puts the player far away on −z so the runner heads that way.
                PlayerAvatar.instance.transform.position = new Vector3(0f, 0f, -20f);
                // This wall spans z −3.0 to −2.5, so the face the runner meets is at −2.5.
                Box(new Vector3(0f, 2f, -2.75f), new Vector3(10f, 4f, 0.5f));
                runner.UpdateState(EnemyRunner.State.AttackPlayerOver);
                host.Play(0.02f);
                // The clone starts at z 3 and moves 4 units per second, so one 0.02 s frame gives
                // 3 − 0.08 = 2.92, a step scaled by time rather than a fixed step per frame.
                Assert.Equal(3f - 4f * 0.02f, runner.transform.position.z, 3);
                // 1.6 s more would carry it 6.4 units, far past the wall, if the guard did not
                // stop it.
                host.Play(1.6f);
                // Wall face + the guard's capsule radius 0.29 + the 0.05 margin.
                Assert.Equal(-2.5f + 0.29f + 0.05f, runner.transform.position.z, 2);
                // The second wall spans z 0 to 0.5. The back-to-navmesh move goes toward +z and
                // must stop 0.29 + 0.05 = 0.34 before the face at 0.
                Box(new Vector3(0f, 2f, 0.25f), new Vector3(10f, 4f, 0.5f));
                runner.UpdateState(EnemyRunner.State.AttackPlayerBackToNavMesh);
                host.Play(1f);
                Assert.Equal(-0.29f - 0.05f, runner.transform.position.z, 2);
            }
        }

        [Fact]
        public void StunnedModelLiesDownFollowsTiltRecoversAndGoesWithRunner()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                Transform model = Model(runner);
                // Saves the attached local position so the model can be checked to return to
                // exactly this place when it reattaches.
                Vector3 uprightLocal = model.localPosition;
                runner.enemy.Stun(10f);
                host.Play(0.5f);
                // Half a second of stun is enough to detach the model and lay it 82° from upright.
                Assert.Null(model.parent);
                Assert.Equal(82f, Vector3.Angle(model.up, Vector3.up), 0);

                // Stun(0) ends the stun, so any detaching that follows comes from tilt alone.
                runner.enemy.Stun(0f);
                Tilt(runner, 30f);
                host.Play(0.5f);
                Transform body = runner.enemy.Rigidbody.transform;
                Assert.Null(model.parent);
                Assert.True(Vector3.Angle(model.up, body.up) < 0.5f);
                // The body's centre keeps its bind-time place on the physics body: the body's own centre.
                Near(body.position, Body(model).bounds.center, 0.05f);

                // 8.5° lets the model reattach, but it is still loose after 0.1 s. By 2.1 s it has
                // rejoined the runner.
                Tilt(runner, 8.5f);
                host.Play(0.1f);
                Assert.Null(model.parent);
                host.Play(2f);
                Assert.Same(runner.transform, model.parent);
                Near(uprightLocal, model.localPosition, 0.001f);

                Tilt(runner, 20f);
                host.Play(0.1f);
                Assert.Null(model.parent);
                // Tilt 20 has detached the model, which now sits outside the enemy hierarchy.
                // Destroying the enemy root must still leave it destroyed or inactive; == null
                // uses Unity's destroyed-object check.
                Object.Destroy(runner.transform.parent.gameObject);
                host.Play(0.1f);
                Assert.True(model == null || !model.gameObject.activeInHierarchy, "the fallen model is left behind");
            }
        }

        [Fact]
        public void TiltThresholdsDetachAtFourteenAndHoldAboveNine()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                Transform model = Model(runner);
                // The model stays attached at 13.5° and detaches at 14.5°, so the detach limit
                // lies between the two.
                Tilt(runner, 13.5f);
                host.Play(0.1f);
                Assert.Same(runner.transform, model.parent);
                Tilt(runner, 14.5f);
                host.Play(0.1f);
                Assert.Null(model.parent);
                // 10° is below the detach limit but too steep to reattach. The model stays loose,
                // and its rotation holds still over the next 0.5 s instead of following the body.
                Tilt(runner, 10f);
                host.Play(0.1f);
                Quaternion held = model.rotation;
                host.Play(0.5f);
                Assert.Null(model.parent);
                Assert.True(Quaternion.Angle(held, model.rotation) < 0.01f);
            }
        }

        [Fact]
        public void DeathHidesModelAndProxyAndDespawnHidesModel()
        {
            using (var host = new GameHost())
            {
                // Three clones are used: one dies, one is despawned through the runner's state,
                // and one through the enemy's own state. Either despawn path alone must hide the
                // model within one 0.02 s frame.
                EnemyRunner dying = host.SpawnClone();
                EnemyRunner runnerDespawn = host.SpawnClone();
                EnemyRunner enemyDespawn = host.SpawnClone();
                Transform proxy = Proxy(dying).transform;

                dying.OnDeath();
                Assert.False(Model(dying).gameObject.activeSelf);
                Assert.False(proxy.gameObject.activeSelf);

                runnerDespawn.UpdateState(EnemyRunner.State.Despawn);
                enemyDespawn.enemy.CurrentState = EnemyState.Despawn;
                host.Play(0.02f);
                Assert.False(Model(runnerDespawn).gameObject.activeSelf);
                Assert.False(Model(enemyDespawn).gameObject.activeSelf);
            }
        }

        [Fact]
        public void DamageProxyIsBodyPlusEightPercentAndFollowsModel()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                Transform model = Model(runner);
                BoxCollider proxy = Proxy(runner);
                Assert.True(proxy.isTrigger);
                // The fresh proxy is the body size (0.8, 2.4, 0.8/1.5) grown 8 percent on every
                // axis: (0.864, 2.592, 0.576).
                Near(new Vector3(0.8f, 2.4f, 0.8f / 1.5f) * 1.08f, proxy.bounds.size);

                // After a move and a 90° yaw, one frame must bring the proxy back around the body.
                // Bounds are world-aligned, so this also checks the swapped x and z extents.
                runner.transform.position += new Vector3(2f, 0f, 1f);
                runner.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                host.Play(0.02f);
                Near(Body(model).bounds.center, proxy.bounds.center);
                Near(Body(model).bounds.size * 1.08f, proxy.bounds.size);

                // Once stun detaches the model, the proxy must follow its rotation as well as its
                // centre and size.
                runner.enemy.Stun(10f);
                host.Play(0.5f);
                Assert.Null(model.parent);
                Assert.True(Quaternion.Angle(model.rotation, proxy.transform.rotation) < 0.1f);
                Near(Body(model).bounds.center, proxy.bounds.center);
                Near(Body(model).bounds.size * 1.08f, proxy.bounds.size);
            }
        }

        [Fact]
        public void VanillaRunnerGetsNoCloneOnlyEffects()
        {
            using (var host = new GameHost())
            {
                // Playing first lets the plugin's first-update setup run before the vanilla Runner
                // is spawned at z 5.
                host.Play(0.1f);
                EnemyRunner runner = GameHost.SpawnVanillaRunner(new Vector3(0f, 0f, 5f)).GetComponentInChildren<EnemyRunner>();
                host.Play(0.04f);
                runner.UpdateState(EnemyRunner.State.Sneak);
                // OnVision in Sneak leaves a vanilla Runner in Sneak; the move to Notice applies
                // to clones only.
                runner.OnVision();
                Assert.Equal(EnemyRunner.State.Sneak, runner.currentState);

                runner.UpdateState(EnemyRunner.State.AttackPlayerOver);
                host.Play(0.1f);
                // The per-second movement applies to vanilla Runners too (5 − 4 × 0.1 = 4.6), but
                // no collision guard is added to them.
                Assert.Equal(5f - 4f * 0.1f, runner.transform.position.z, 3);
                Assert.Null(runner.GetComponent<RunnerWorldCollisionGuard>());

                // Death leaves the vanilla Body renderer enabled and active.
                runner.OnDeath();
                host.Play(0.04f);
                Renderer body = runner.transform.Find("Body").GetComponent<MeshRenderer>();
                Assert.True(body.enabled && body.gameObject.activeInHierarchy);
            }
        }

        [Theory]
        [InlineData("wall", 1.2f, 0.02f, 0.66f)]
        [InlineData("ledge", 1.2f, 0.02f, 1.2f)]
        [InlineData("player", 1.2f, 0.02f, 1.2f)]
        [InlineData("own", 1.2f, 0.02f, 1.2f)]
        [InlineData("wall", 5f, 0.02f, 5f)]
        [InlineData("wall", 1.2f, 0.5f, 1.2f)]
        public void GuardStopsShortOfWallsOnly(string obstacle, float toZ, float wait, float expectedZ)
        {
            // Runs with no level and no started plugin, so only the objects built here exist.
            using (new GameHost(level: false, startPlugin: false))
            {
                var root = new GameObject("Root");
                var mover = new GameObject("Mover");
                mover.transform.SetParent(root.transform, false);
                if (obstacle == "wall") Box(new Vector3(0f, 2f, 1.25f), new Vector3(4f, 4f, 0.5f));
                // A 5 cm ledge: the capsule's lower cap meets its edge from above (normal.y about 0.86).
                if (obstacle == "ledge") Box(new Vector3(0f, 0.025f, 1.25f), new Vector3(4f, 0.05f, 0.5f));
                if (obstacle == "player") GameWorld.SpawnPlayer(new Vector3(0f, 0f, 1.25f));
                if (obstacle == "own")
                {
                    // Colliders on the parent root, on the mover and on a child box in the path
                    // all belong to the mover's own hierarchy, and the 1.2 result shows the guard
                    // passes through all of them.
                    root.AddComponent<BoxCollider>();
                    mover.AddComponent<BoxCollider>();
                    Box(new Vector3(0f, 1f, 0.5f), Vector3.one, mover.transform);
                }
                var guard = mover.AddComponent<RunnerWorldCollisionGuard>();
                // The first call comes before any move. Only the second call, after the wait and
                // the jump to toZ, is checked.
                guard.ResolveAfterMovement();
                EngineHost.Frame(wait);
                mover.transform.position = new Vector3(0f, 0f, toZ);
                guard.ResolveAfterMovement();
                Assert.Equal(expectedZ, mover.transform.position.z, 2);
            }
        }
    }
}
