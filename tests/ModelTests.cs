/*
 * Covers how the clone's look is built and loaded. This includes the baked animated model fitted
 * to the Runner with its marker, animation for each clone driven by movement, state, stun and
 * slash events, and the fallback from a refused or missing animation cache to the static OBJ and
 * then to a red vanilla body. It also covers the OBJ reader's handling of polygons, negative
 * indices, normals, materials and bad input. WithAssets swaps the real asset files beside the
 * plugin assembly for one test and always restores them. Cache writes a minimal binary cache with
 * one chosen fault, and LoadObj feeds throwaway OBJ text to RuntimeObjModel.Load with the shipped
 * textures as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace FanRunnerTestClone.Tests
{
    public class ModelTests
    {
        private const string Baked = "Fan_RunnerTestClone_MinecraftAnimatedVisual";
        private const string Static = "Fan_RunnerTestClone_MinecraftStaticVisual";
        /// <summary>
        /// Resolves to an "assets" folder beside the plugin assembly, so these tests read and
        /// temporarily replace the real shipped files.
        /// </summary>
        private static readonly string Assets = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets");

        // Swaps asset files (null deletes) for the test and always puts the originals back.
        private static void WithAssets(Action test, params (string name, byte[] bytes)[] files)
        {
            // Every named file is read before anything changes, so each one must already exist. A
            // missing file throws here, before any file is touched.
            var saved = new byte[files.Length][];
            for (int i = 0; i < files.Length; i++) saved[i] = File.ReadAllBytes(Path.Combine(Assets, files[i].name));
            try
            {
                foreach (var file in files)
                {
                    string path = Path.Combine(Assets, file.name);
                    if (file.bytes == null) File.Delete(path); else File.WriteAllBytes(path, file.bytes);
                }
                test();
            }
            finally
            {
                // Writes the saved bytes back, which also recreates any file the swap deleted.
                for (int i = 0; i < files.Length; i++) File.WriteAllBytes(Path.Combine(Assets, files[i].name), saved[i]);
            }
        }

        private static Renderer Part(EnemyRunner runner, string model, string part)
        {
            return runner.transform.Find(model).Find(part).GetComponent<Renderer>();
        }

        private static void AssertFitsRunner(EnemyRunner runner, Bounds body)
        {
            // Fitted means 2.4 units tall, bottom level with the runner's feet, and centred over
            // them in x and z, each to three decimals.
            Vector3 feet = runner.transform.position;
            Assert.Equal(2.4f, body.size.y, 3);
            Assert.Equal(feet.y, body.min.y, 3);
            Assert.Equal(feet.x, body.center.x, 3);
            Assert.Equal(feet.z, body.center.z, 3);
        }

        private static MeshFilter SwordOf(EnemyRunner runner)
        {
            return Part(runner, Baked, "AnimatedMeshPart_1_sword_sword").GetComponent<MeshFilter>();
        }

        // The sword's x offset from its rest pose (OBJ x 0.46, mirrored), in the model's own space.
        private static float SwordOffset(MeshFilter sword)
        {
            // At rest, min.x is −0.46, which gives 0. A min.x of −0.492 gives the −0.032 walk
            // offset.
            return sword.sharedMesh.bounds.min.x + 0.46f;
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            // Writes an int length followed by raw ASCII bytes, not BinaryWriter's own
            // length-prefixed string format.
            writer.Write(text.Length);
            writer.Write(Encoding.ASCII.GetBytes(text));
        }

        // A one-triangle cache, valid but for the named fault.
        private static byte[] Cache(string fault)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // The header fault changes the eight-byte tag, the version fault writes 2, and the
            // count fault writes zero mesh parts.
            writer.Write(Encoding.ASCII.GetBytes(fault == "header" ? "FANIM002" : "FANIM001"));
            writer.Write(fault == "version" ? 2 : 1);
            writer.Write(fault == "count" ? 0 : 1);
            WriteString(writer, "body");
            WriteString(writer, "skin");
            // Writes two counts of 3 and six zero floats, then three triangle indices. The index
            // fault turns the last index into 3, which the loader must report as out of range.
            writer.Write(3);
            writer.Write(3);
            for (int i = 0; i < 6; i++) writer.Write(0f);
            foreach (int index in new[] { 0, 1, fault == "index" ? 3 : 2 }) writer.Write(index);
            // The attack fault replaces MC_Attack with MC_Idle, and the duplicate fault repeats
            // MC_Run. Every clip then gets the same fixed numbers, so only the names differ
            // between faults.
            string[] clips = fault == "attack" ? new[] { "MC_Walk", "MC_Run", "MC_Idle" }
                : fault == "duplicate" ? new[] { "MC_Walk", "MC_Run", "MC_Run", "MC_Attack" } : new[] { "MC_Walk", "MC_Run", "MC_Attack" };
            writer.Write(clips.Length);
            foreach (string clip in clips)
            {
                WriteString(writer, clip);
                writer.Write(8f);
                writer.Write(2);
                writer.Write(2);
                writer.Write(1);
                for (int i = 0; i < 36; i++) writer.Write(i % 4 == 0 ? 1f : 0f);
            }
            return stream.ToArray();
        }

        private static GameObject LoadObj(string obj, string mtl, List<string> warnings)
        {
            // Writes to a fresh temp folder under the fixed names m.obj and m.mtl, so "mtllib
            // m.mtl" in the OBJ text resolves there.
            string directory = Directory.CreateTempSubdirectory("objtest").FullName;
            File.WriteAllText(Path.Combine(directory, "m.obj"), obj);
            if (mtl != null) File.WriteAllText(Path.Combine(directory, "m.mtl"), mtl);
            try
            {
                // skin.png and sword.png are passed as fallback textures, and each warning goes
                // into the caller's list. The folder is deleted in finally even when Load throws,
                // so Load must finish reading before it returns.
                return RuntimeObjModel.Load(Path.Combine(directory, "m.obj"), Path.Combine(Assets, "skin.png"), Path.Combine(Assets, "sword.png"), warnings.Add);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void CloneShowsBakedModelScaledAlignedWithMarker()
        {
            using (var host = new GameHost())
            {
                EnemyRunner runner = host.SpawnClone();
                Transform model = runner.transform.Find(Baked);
                Bounds body = Part(runner, Baked, "AnimatedMeshPart_0_body_skin").bounds;
                Assert.NotNull(model.Find("AnimatedMeshPart_1_sword_sword"));
                AssertFitsRunner(runner, body);
                // Relative to the runner, the model is turned 180° about y, the default
                // YawCorrection.
                Assert.True(Quaternion.Angle(Quaternion.Inverse(runner.transform.rotation) * model.rotation, Quaternion.Euler(0f, 180f, 0f)) < 0.5f);
                // The vanilla Body renderer is hidden once the baked model is shown.
                Assert.False(runner.transform.Find("Body").GetComponent<MeshRenderer>().enabled);
                Transform marker = model.Find("RUNNER_TEST_CLONE_GREEN_MARKER");
                // The marker has no collider, sits above the top of the body, and its material's
                // green channel is 1.
                Assert.Null(marker.GetComponent<Collider>());
                Assert.True(marker.position.y > body.max.y);
                Assert.Equal(1f, marker.GetComponent<MeshRenderer>().sharedMaterial.color.g);
            }
        }

        [Fact]
        public void BakedAnimationFollowsRunnerState()
        {
            using (var host = new GameHost())
            {
                var runners = new List<EnemyRunner> { host.SpawnClone(), host.SpawnClone() };
                Assert.Equal(2, GameHost.Clones().Count);
                EnemyRunner runner = runners[0];
                MeshFilter sword = SwordOf(runner), other = SwordOf(runners[1]);
                // Each clone gets its own mesh instances for both sword and body, so deforming one
                // clone never moves another.
                Assert.NotSame(sword.sharedMesh, other.sharedMesh);
                string body = "AnimatedMeshPart_0_body_skin";
                Assert.NotSame(Part(runner, Baked, body).GetComponent<MeshFilter>().sharedMesh, Part(runners[1], Baked, body).GetComponent<MeshFilter>().sharedMesh);
                // 8 fps at 0.02 s a frame: 0.16 of a clip frame per engine frame; the sword moves
                // -0.02 (walk), -0.1 (run) or -0.25 (attack) per clip frame.
                Assert.Equal(0f, SwordOffset(sword), 3);
                // Moving 0.02 per 0.02 s frame (1 unit per second) for 10 frames plays walk: 10 ×
                // 0.16 = 1.6 clip frames × −0.02 = −0.032.
                for (int i = 0; i < 10; i++)
                {
                    runner.transform.position += Vector3.right * 0.02f;
                    EngineHost.Frame(0.02f);
                }
                Assert.Equal(-0.032f, SwordOffset(sword), 3);
                // Standing still for 0.2 s brings the sword back to rest.
                host.Play(0.2f);
                Assert.Equal(0f, SwordOffset(sword), 3);
                // AttackPlayer plays run, not attack: 0.2 s is 1.6 clip frames × −0.1 = −0.16.
                runner.currentState = EnemyRunner.State.AttackPlayer;
                host.Play(0.2f);
                Assert.Equal(-0.16f, SwordOffset(sword), 3);
                // Roam without moving plays walk again from its start, giving −0.032.
                runner.currentState = EnemyRunner.State.Roam;
                host.Play(0.2f);
                Assert.Equal(-0.032f, SwordOffset(sword), 3);
                // While the clone is stunned, the pose holds at −0.032 for 0.2 s.
                runner.enemy.Stun(0.4f);
                host.Play(0.2f);
                Assert.Equal(-0.032f, SwordOffset(sword), 3);
                host.Play(0.3f);
                runner.currentState = EnemyRunner.State.AttackPlayer;
                // 0.26 s of attack is 2.08 clip frames, which would give −0.52, yet the offset is
                // −0.5, the value after two attack frames. 0.2 s later the sword shows run at 1.6
                // frames, −0.16.
                sword.GetComponentInParent<BakedMeshAnimationPlayer>().PlayAttack();
                host.Play(0.26f);
                Assert.Equal(-0.5f, SwordOffset(sword), 3);
                host.Play(0.2f);
                Assert.Equal(-0.16f, SwordOffset(sword), 3);
                // The second clone never moved or changed state, so its sword stays at rest
                // throughout.
                Assert.Equal(0f, SwordOffset(other), 3);
            }
        }

        [Fact]
        public void SlashEventStartsAttackOnThatCloneOnly()
        {
            using (var host = new GameHost())
            {
                var runners = new List<EnemyRunner> { host.SpawnClone(), host.SpawnClone() };
                Assert.Equal(2, GameHost.Clones().Count);
                // The slash event on the second clone's EnemyRunnerAnim starts attack on that
                // clone only: 0.1 s is 0.8 clip frames × −0.25 = −0.2, while the first clone stays
                // at 0.
                runners[1].GetComponentInChildren<EnemyRunnerAnim>().SfxAttackSlash();
                host.Play(0.1f);
                Assert.Equal(-0.2f, SwordOffset(SwordOf(runners[1])), 3);
                Assert.Equal(0f, SwordOffset(SwordOf(runners[0])), 3);
            }
        }

        // Off-centre and below its origin, so it must be moved onto the Runner's feet.
        private const string ShiftedObj = "mtllib runner_test_clone.mtl\nv 0.2 -1 0.1\nv 0.8 -1 0.1\nv 0.8 0.8 0.5\no body\nusemtl skin\nf 1 2 3\no sword\nusemtl sword\nf 1 2 3\n";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingAssetsFallBackToObjThenRedRunner(bool objMissing)
        {
            // The cache is deleted in both runs. The OBJ is replaced with ShiftedObj or deleted,
            // and both files are restored afterwards.
            WithAssets(() =>
            {
                using (var host = new GameHost())
                {
                    EnemyRunner runner = host.SpawnClone();
                    Renderer body = runner.transform.Find("Body").GetComponent<MeshRenderer>();
                    Assert.Null(runner.transform.Find(Baked));
                    if (objMissing)
                    {
                        // With neither model available, the vanilla Body stays visible, tinted
                        // exactly (0.78, 0.035, 0.025); the float arrays compare for exact
                        // equality.
                        Assert.Null(runner.transform.Find(Static));
                        Assert.True(body.enabled);
                        Color color = body.sharedMaterial.GetColor("_Color");
                        Assert.Equal(new[] { 0.78f, 0.035f, 0.025f }, new[] { color.r, color.g, color.b });
                        return;
                    }
                    Assert.False(body.enabled);
                    // ShiftedObj spans y −1 to 0.8 and x 0.2 to 0.8, yet must end up 2.4 tall and
                    // centred on the feet, so it is both moved and scaled. The skin part takes the
                    // 16-wide texture and the sword part the 8-wide one.
                    AssertFitsRunner(runner, Part(runner, Static, "ObjMeshPart_body_skin").bounds);
                    Assert.Equal(16, Part(runner, Static, "ObjMeshPart_body_skin").sharedMaterial.mainTexture.width);
                    Assert.Equal(8, Part(runner, Static, "ObjMeshPart_sword_sword").sharedMaterial.mainTexture.width);
                }
            }, ("runner_animations.bin", null), ("runner_test_clone.obj", objMissing ? null : Encoding.ASCII.GetBytes(ShiftedObj)));
        }

        [Theory]
        [InlineData("header", "Unsupported animation cache header")]
        [InlineData("version", "Unsupported animation cache version")]
        [InlineData("count", "Invalid mesh part count")]
        [InlineData("index", "out-of-range triangle index")]
        [InlineData("attack", "must contain MC_Walk, MC_Run and MC_Attack")]
        [InlineData("duplicate", "Duplicate animation clip: MC_Run")]
        public void RefusedAnimationCacheLeavesObjModel(string fault, string reason)
        {
            // Captured wraps the whole spawn so log output from loading is collected. Each fault
            // must log its reason and leave the static OBJ model in place of the baked one.
            string log = GameHost.Captured(() => WithAssets(() =>
            {
                using (var host = new GameHost())
                {
                    EnemyRunner runner = host.SpawnClone();
                    Assert.Null(runner.transform.Find(Baked));
                    Assert.NotNull(Part(runner, Static, "ObjMeshPart_body_skin"));
                }
            }, ("runner_animations.bin", Cache(fault))));
            Assert.Contains(reason, log);
        }

        [Fact]
        public void ObjPolygonsFanAndNegativeIndicesWithNormalsReadRight()
        {
            using (new GameHost(level: false, startPlugin: false))
            {
                GameObject model = LoadObj("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0.5 1.5 0\nv 0 1 0\nvn 0 1 0\no poly\nf 1 2 3 4 5\nf -5//1 -4//1 -3//-1\n", null, new List<string>());
                Mesh mesh = model.transform.Find("ObjMeshPart_poly_default").GetComponent<MeshFilter>().sharedMesh;
                // The pentagon fans out from its first corner into (0,2,1), (0,3,2) and (0,4,3),
                // wound opposite to the file's order. The triangle's corners get their own
                // vertices, 5 to 7, wound 5, 7, 6.
                Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3, 5, 7, 6 }, mesh.triangles);
                // −5, −4 and −3 count back from five vertices to vertices 1, 2 and 3. x is
                // negated, so (1,0,0) reads as (−1,0,0).
                Assert.Equal(new[] { new Vector3(0f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(-1f, 1f, 0f) }, new ArraySegment<Vector3>(mesh.vertices, 5, 3));
                // Normal indices 1 and −1 both name the single normal (0,1,0), which appears on
                // vertex 6 unchanged by the x mirror.
                Assert.Equal(Vector3.up, mesh.normals[6]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ObjMissingMaterialFallsBackWithOneWarning(bool mtlPresent)
        {
            using (new GameHost(level: false, startPlugin: false))
            {
                var warnings = new List<string>();
                GameObject model = LoadObj("mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\no body\nusemtl skin\nf 1 2 3\no blade\nusemtl my_sword\nf 1 2 3\n",
                    mtlPresent ? "newmtl skin\nmap_Kd gone.png\nnewmtl my_sword\nmap_Kd gone.png\n" : null, warnings);
                // Parts are named ObjMeshPart_<object>_<material>. With no usable texture, skin
                // gets skin.png (16 wide) and my_sword gets sword.png (8 wide).
                Assert.Equal(16, model.transform.Find("ObjMeshPart_body_skin").GetComponent<Renderer>().sharedMaterial.mainTexture.width);
                Assert.Equal(8, model.transform.Find("ObjMeshPart_blade_my_sword").GetComponent<Renderer>().sharedMaterial.mainTexture.width);
                // Either failure, a missing mtl file or an mtl whose two map_Kd lines both name a
                // missing gone.png, yields exactly one warning.
                Assert.Contains(mtlPresent ? "gone.png not readable" : "no material library", Assert.Single(warnings));
            }
        }

        [Fact]
        public void ObjMissingFileIsNullAndBadFileThrows()
        {
            using (new GameHost(level: false, startPlugin: false))
            {
                // A missing OBJ returns null even when the texture paths and warning callback are
                // null.
                Assert.Null(RuntimeObjModel.Load(Path.Combine(Assets, "none.obj"), null, null, null));
                // A face that refers to vertex 2 when only one vertex exists throws
                // InvalidDataException instead of returning a model.
                Assert.Throws<InvalidDataException>(() => LoadObj("v 0 0 0\nf 1 1 2\n", null, new List<string>()));
            }
        }
    }
}
