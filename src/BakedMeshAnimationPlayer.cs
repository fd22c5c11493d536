/*
 * Plays baked per-vertex mesh animation from a binary cache, choosing walk, run or attack clips
 * from an enemy runner's state, which it reads by reflection. Load builds a root object, reads the
 * cache, creates one mesh child per part with its material and shows the first walk frame. Start
 * then re-reads the cache on each instance and swaps in per-instance mesh copies that it finds by
 * child name, so the naming in CreateRenderers and BindExistingMeshesAndMakeUniqueCopies must stay
 * identical. Each LateUpdate reads the runner's currentState, measures its horizontal speed, and
 * then advances, holds or idles the current clip by blending between two baked frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FanRunnerTestClone
{
    internal sealed class BakedMeshAnimationPlayer : MonoBehaviour
    {
        /// <summary>
        /// Compared against the first eight bytes of the cache, read as ASCII.
        /// </summary>
        private const string Magic = "FANIM001";
        private const int FormatVersion = 1;
        /// <summary>
        /// Lets the reflected currentState field be found whether it is public or not.
        /// </summary>
        private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Serialized so that copies of this object keep the cache path that Start re-reads.
        /// </summary>
        [SerializeField] private string _animationPath;
        [SerializeField] private string _objPath;
        [SerializeField] private string _fallbackSkinPath;
        [SerializeField] private string _fallbackSwordPath;

        /// <summary>
        /// One entry per mesh part in cache order; index i matches the child name suffix and the
        /// part index inside every frame's arrays.
        /// </summary>
        private PartData[] _parts;
        /// <summary>
        /// Keys are exact, case-sensitive names; Start clears the map before re-reading, otherwise
        /// the duplicate-clip check would throw on an object Load already filled.
        /// </summary>
        private readonly Dictionary<string, ClipData> _clips = new Dictionary<string, ClipData>(StringComparer.Ordinal);
        private Component _runner;
        private FieldInfo _stateField;
        private ClipData _currentClip;
        /// <summary>
        /// Fractional frame index: the integer part picks frame A and the fraction is the blend
        /// toward frame B.
        /// </summary>
        private float _framePosition;
        /// <summary>
        /// While true, LateUpdate only advances the clip and ignores locomotion, until Advance
        /// reaches the last frame of the non-looping attack.
        /// </summary>
        private bool _attackActive;
        private bool _initialized;
        private bool _reportedAttackMissing;
        private Vector3 _lastRunnerPosition;
        private bool _hasLastRunnerPosition;
        /// <summary>
        /// Smoothed horizontal speed in units per second, taken from changes in the runner's
        /// position.
        /// </summary>
        private float _runnerPlanarSpeed;

        /// <summary>
        /// Returns null and creates nothing when the path is empty or missing; if reading or
        /// renderer creation fails, the half-built root is destroyed and the exception is rethrown.
        /// </summary>
        public static GameObject Load(string animationPath, string objPath, string fallbackSkinPath, string fallbackSwordPath, Action<string> warning)
        {
            if (string.IsNullOrEmpty(animationPath) || !File.Exists(animationPath)) return null;
            var root = new GameObject("Fan_RunnerTestClone_MinecraftAnimatedVisual");
            try
            {
                var player = root.AddComponent<BakedMeshAnimationPlayer>();
                player._animationPath = animationPath;
                player._objPath = objPath;
                player._fallbackSkinPath = fallbackSkinPath;
                player._fallbackSwordPath = fallbackSwordPath;
                player.ReadAnimationFile(animationPath);
                player.CreateRenderers(objPath, fallbackSkinPath, fallbackSwordPath, warning);
                player.SelectClip("MC_Walk", true, true);
                player.ApplyFrame(0);
                player._initialized = true;
                return root;
            }
            catch
            {
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// The field is looked up on the runner's runtime type and stays null if absent, which
        /// makes LateUpdate keep searching; the seeded position makes the next speed sample measure
        /// from here.
        /// </summary>
        public void BindRunner(Component runner)
        {
            _runner = runner;
            _stateField = runner != null ? runner.GetType().GetField("currentState", InstanceFlags) : null;
            _hasLastRunnerPosition = runner != null;
            _lastRunnerPosition = runner != null ? runner.transform.position : Vector3.zero;
            _runnerPlanarSpeed = 0f;
        }

        /// <summary>
        /// If any step fails, the error is logged and the component disabled, so LateUpdate stops
        /// running for this instance.
        /// </summary>
        private void Start()
        {
            try
            {
                _clips.Clear();
                ReadAnimationFile(_animationPath);
                BindExistingMeshesAndMakeUniqueCopies();
                SelectClip("MC_Walk", true, true);
                ApplyFrame(0);
                // May leave the runner unbound; LateUpdate retries every frame.
                ResolveRunnerAncestor();
                _initialized = true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[RunnerTestClone] Could not initialize per-instance animation playback: " + ex);
                enabled = false;
            }
        }

        /// <summary>
        /// A missing attack clip is warned about once per instance, then ignored silently.
        /// </summary>
        public void PlayAttack()
        {
            ClipData attack;
            if (!_clips.TryGetValue("MC_Attack", out attack))
            {
                if (!_reportedAttackMissing)
                {
                    Debug.LogWarning("[RunnerTestClone] MC_Attack was not found in runner_animations.bin.");
                    _reportedAttackMissing = true;
                }
                return;
            }

            // Do not restart the attack clip every frame while the enemy remains in attack state.
            if (_attackActive && _currentClip != null && _currentClip.Name == "MC_Attack") return;

            _attackActive = true;
            SelectClip("MC_Attack", false, true);
            Debug.Log("[RunnerTestClone] MC_Attack started; it temporarily overrides locomotion.");
        }

        /// <summary>
        /// Stun freezes the pose, an active attack plays to its end, and otherwise walk or run
        /// plays while the runner moves and walk frame 0 shows while it stands still.
        /// </summary>
        private void LateUpdate()
        {
            if (!_initialized || _currentClip == null) return;
            // The parent chain is searched again each frame while no runner with a currentState
            // field is bound.
            if (_runner == null || _stateField == null) ResolveRunnerAncestor();
            if (_runner == null || _stateField == null) return;

            // The field value is compared as text, so an enum value Roam gives "Roam".
            string state = "";
            try
            {
                object value = _stateField.GetValue(_runner);
                if (value != null) state = value.ToString();
            }
            catch
            {
                // A reflection failure skips animation for this frame only.
                return;
            }

            // Speed is sampled before the Stun check so the position history stays current while
            // stunned.
            UpdateRunnerPlanarSpeed();

            // Stun holds the current fractional frame, even in the middle of an attack.
            if (state == "Stun")
            {
                ApplyCurrentFrame();
                return;
            }

            if (_attackActive)
            {
                Advance(Time.deltaTime);
                return;
            }

            bool runningStateMachine = IsRunningState(state);
            bool movingState = IsMovingState(state);
            // The 0.08 units/s threshold on the smoothed speed catches motion in states that
            // neither list names.
            bool visiblyMoving = _runnerPlanarSpeed > 0.08f;
            bool moving = runningStateMachine || movingState || visiblyMoving;
            // Only the running states pick MC_Run; moving states and plain speed use MC_Walk.
            string locomotion = runningStateMachine ? "MC_Run" : "MC_Walk";

            // Keep the frame position when the model temporarily brakes, so walk/run does not snap to frame 0
            // every time movement flickers between zero and non-zero.
            SelectClip(locomotion, true, false);

            // The idle pose shows frame 0 without resetting _framePosition, so movement resumes
            // from the earlier position.
            if (!moving)
            {
                ApplyFrame(0);
                return;
            }

            Advance(Time.deltaTime);
        }

        /// <summary>
        /// Example: moving 0.1 units horizontally in 0.02 s gives 5 units/s; the lerp factor is
        /// 0.02 × 14 = 0.28, so a smoothed speed of 0 becomes 1.4.
        /// </summary>
        private void UpdateRunnerPlanarSpeed()
        {
            if (_runner == null) return;
            Vector3 position = _runner.transform.position;
            // Tiny frame times are skipped to avoid dividing by almost zero; that branch zeroes
            // the speed and marks the history valid, so the next frame measures normally.
            if (_hasLastRunnerPosition && Time.deltaTime > 0.0001f)
            {
                Vector3 delta = position - _lastRunnerPosition;
                // Vertical motion is dropped so falls or lifts do not count as walking.
                delta.y = 0f;
                float speed = delta.magnitude / Time.deltaTime;
                _runnerPlanarSpeed = Mathf.Lerp(_runnerPlanarSpeed, speed, Mathf.Clamp01(Time.deltaTime * 14f));
            }
            else
            {
                _runnerPlanarSpeed = 0f;
                _hasLastRunnerPosition = true;
            }
            _lastRunnerPosition = position;
        }

        /// <summary>
        /// Exact, case-sensitive state names; these select the run clip.
        /// </summary>
        private static bool IsRunningState(string state)
        {
            return state == "AttackPlayer" || state == "AttackPlayerOver" || state == "AttackPlayerBackToNavMesh" || state == "LookUnderStart";
        }

        /// <summary>
        /// Exact, case-sensitive state names; these select the walk clip.
        /// </summary>
        private static bool IsMovingState(string state)
        {
            return state == "Roam" || state == "Investigate" || state == "SeekPlayer" || state == "Sneak" || state == "Leave";
        }

        /// <summary>
        /// Layout: header, int32 version, parts (two strings, vertex and index counts, UVs,
        /// indices), then clips (name, fps, frame count, loop frame count, loop flag, and for every
        /// frame and part the positions then the normals); BinaryReader reads little-endian.
        /// </summary>
        private void ReadAnimationFile(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (magic != Magic) throw new InvalidDataException("Unsupported animation cache header: " + magic);
                int version = reader.ReadInt32();
                if (version != FormatVersion) throw new InvalidDataException("Unsupported animation cache version: " + version);

                // Every count is range-checked before arrays are sized from it.
                int partCount = ReadBoundedCount(reader, 1, 256, "mesh part");
                _parts = new PartData[partCount];
                for (int i = 0; i < partCount; i++)
                {
                    var part = new PartData();
                    part.ObjectName = ReadSafeString(reader);
                    part.MaterialName = ReadSafeString(reader);
                    int vertexCount = ReadBoundedCount(reader, 3, 200000, "vertex");
                    int indexCount = ReadBoundedCount(reader, 3, 600000, "triangle index");
                    // For example, an index count of 7 is rejected even though it lies within
                    // range.
                    if (indexCount % 3 != 0) throw new InvalidDataException("Mesh part has a non-triangular index count: " + part.ObjectName);

                    part.UVs = new Vector2[vertexCount];
                    for (int v = 0; v < vertexCount; v++) part.UVs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    part.Triangles = new int[indexCount];
                    for (int t = 0; t < indexCount; t++)
                    {
                        int index = reader.ReadInt32();
                        // Each index is checked against this part's vertex count, so later mesh
                        // assignment gets valid triangles.
                        if (index < 0 || index >= vertexCount) throw new InvalidDataException("Mesh part contains an out-of-range triangle index.");
                        part.Triangles[t] = index;
                    }
                    _parts[i] = part;
                }

                // At least three clips, matching the three clip names required at the end.
                int clipCount = ReadBoundedCount(reader, 3, 16, "animation clip");
                for (int c = 0; c < clipCount; c++)
                {
                    var clip = new ClipData();
                    clip.Name = ReadSafeString(reader);
                    // Rates outside 1 to 120 are clamped, so 0 becomes 1 and 240 becomes 120.
                    clip.FramesPerSecond = Mathf.Clamp(reader.ReadSingle(), 1f, 120f);
                    clip.FrameCount = ReadBoundedCount(reader, 2, 1200, "animation frame");
                    // A looping clip can wrap before its final frames, for example 30 frames with
                    // 24 loop frames wraps at 24; non-looping clips get LoopFrameCount equal to
                    // FrameCount.
                    clip.LoopFrameCount = ReadBoundedCount(reader, 1, clip.FrameCount, "loop frame");
                    clip.Loop = reader.ReadInt32() != 0;
                    if (!clip.Loop) clip.LoopFrameCount = clip.FrameCount;
                    clip.Positions = new Vector3[clip.FrameCount][][];
                    clip.Normals = new Vector3[clip.FrameCount][][];

                    for (int f = 0; f < clip.FrameCount; f++)
                    {
                        clip.Positions[f] = new Vector3[partCount][];
                        clip.Normals[f] = new Vector3[partCount][];
                        for (int p = 0; p < partCount; p++)
                        {
                            // Per-frame vertex counts are not stored; each part's UV count decides
                            // how many positions and normals are read.
                            int count = _parts[p].UVs.Length;
                            var positions = new Vector3[count];
                            var normals = new Vector3[count];
                            for (int i = 0; i < count; i++) positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            for (int i = 0; i < count; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            clip.Positions[f][p] = positions;
                            clip.Normals[f][p] = normals;
                        }
                    }
                    // Duplicate names abort the whole read.
                    if (_clips.ContainsKey(clip.Name)) throw new InvalidDataException("Duplicate animation clip: " + clip.Name);
                    _clips.Add(clip.Name, clip);
                }

                // Extra bytes after the last clip only produce a warning.
                if (stream.Position != stream.Length)
                    Debug.LogWarning("[RunnerTestClone] Animation cache has " + (stream.Length - stream.Position) + " unused trailing bytes.");
            }

            // Checked after the stream is closed; all three clips must be present for playback.
            if (!_clips.ContainsKey("MC_Walk") || !_clips.ContainsKey("MC_Run") || !_clips.ContainsKey("MC_Attack"))
                throw new InvalidDataException("Animation cache must contain MC_Walk, MC_Run and MC_Attack.");
        }

        /// <summary>
        /// Each part's mesh starts at walk frame 0, and the child name built here is the one
        /// BindExistingMeshesAndMakeUniqueCopies later looks for.
        /// </summary>
        private void CreateRenderers(string objPath, string fallbackSkinPath, string fallbackSwordPath, Action<string> warning)
        {
            ClipData firstClip = _clips["MC_Walk"];
            for (int i = 0; i < _parts.Length; i++)
            {
                PartData part = _parts[i];
                var mesh = new Mesh();
                mesh.name = "RunnerTestClone_Animated_" + SafeName(part.ObjectName) + "_" + SafeName(part.MaterialName);
                // More than 65535 vertices need 32-bit indices, and the cache allows up to 200000.
                if (part.UVs.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.MarkDynamic();
                mesh.vertices = firstClip.Positions[0][i];
                mesh.uv = part.UVs;
                // Triangles are set after vertices because Unity checks indices against the
                // current vertex count.
                mesh.triangles = part.Triangles;
                mesh.normals = firstClip.Normals[0][i];
                mesh.RecalculateBounds();
                part.Mesh = mesh;
                // Blend buffers are sized to the vertex count and reused every frame, so
                // interpolating allocates nothing.
                part.BlendVertices = new Vector3[part.UVs.Length];
                part.BlendNormals = new Vector3[part.UVs.Length];

                var child = new GameObject("AnimatedMeshPart_" + i.ToString(CultureInfo.InvariantCulture) + "_" + SafeName(part.ObjectName) + "_" + SafeName(part.MaterialName));
                child.transform.SetParent(transform, false);
                var filter = child.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var renderer = child.AddComponent<MeshRenderer>();
                // Material loading is handed to RuntimeObjModel, and its warnings go to the
                // caller's callback.
                renderer.sharedMaterial = RuntimeObjModel.LoadMaterialForAnimation(part.MaterialName, objPath, fallbackSkinPath, fallbackSwordPath, warning);
            }
        }


        /// <summary>
        /// Throws when any part's child or mesh is missing, which aborts Start.
        /// </summary>
        private void BindExistingMeshesAndMakeUniqueCopies()
        {
            for (int i = 0; i < _parts.Length; i++)
            {
                PartData part = _parts[i];
                string expectedName = "AnimatedMeshPart_" + i.ToString(CultureInfo.InvariantCulture) + "_" + SafeName(part.ObjectName) + "_" + SafeName(part.MaterialName);
                Transform child = transform.Find(expectedName);
                if (child == null)
                    throw new InvalidDataException("Animated mesh child was not found in the spawned prefab: " + expectedName);

                MeshFilter filter = child.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    throw new InvalidDataException("Animated mesh child has no MeshFilter/Mesh: " + expectedName);

                // The reference asset/prefab can be shared by multiple runner instances.
                // Give each instance its own writable copy before mutating vertices.
                Mesh original = filter.sharedMesh;
                Mesh instanceMesh = UnityEngine.Object.Instantiate(original);
                instanceMesh.name = original.name + "_Instance";
                filter.sharedMesh = instanceMesh;
                // _initialized is still set by Load only on the object Load made, whose meshes were
                // built for it alone, so its originals are freed rather than orphaned.
                if (_initialized) UnityEngine.Object.Destroy(original);
                part.Mesh = instanceMesh;
                part.BlendVertices = new Vector3[part.UVs.Length];
                part.BlendNormals = new Vector3[part.UVs.Length];
            }
        }

        /// <summary>
        /// Starts at the parent, not this object, and matches components by simple type name; it
        /// stops at the first match that has a currentState field and otherwise keeps climbing.
        /// </summary>
        private void ResolveRunnerAncestor()
        {
            Transform probe = transform.parent;
            while (probe != null)
            {
                Component[] components = probe.GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null) continue;
                    if (!string.Equals(component.GetType().Name, "EnemyRunner", StringComparison.Ordinal)) continue;
                    BindRunner(component);
                    if (_stateField != null) return;
                }
                probe = probe.parent;
            }
        }

        /// <summary>
        /// Unknown names are ignored; reselecting the current clip without restart keeps its
        /// position, while switching clips or restarting resets to frame 0.
        /// </summary>
        private void SelectClip(string name, bool loop, bool restart)
        {
            ClipData clip;
            if (!_clips.TryGetValue(name, out clip)) return;
            if (ReferenceEquals(_currentClip, clip) && !restart) return;
            if (ReferenceEquals(_currentClip, clip) && !loop && !restart) return;
            string previous = _currentClip != null ? _currentClip.Name : "<none>";
            _currentClip = clip;
            _framePosition = 0f;
            // Choosing the attack clip sets the attack flag whichever caller asked for it.
            if (name == "MC_Attack") _attackActive = true;
            // Logged only when the name changes, so restarting the same clip is silent.
            if (!string.Equals(previous, name, StringComparison.Ordinal)) Debug.Log("[RunnerTestClone] Animation changed: " + previous + " -> " + name + ".");
        }

        /// <summary>
        /// At 30 fps with 0.02 s the position grows by 0.6 frames; with 24 loop frames a position
        /// of 24.5 wraps to 0.5.
        /// </summary>
        private void Advance(float deltaTime)
        {
            // Zero or negative time re-applies the current pose without advancing.
            if (_currentClip == null || deltaTime <= 0f) { ApplyCurrentFrame(); return; }
            _framePosition += deltaTime * _currentClip.FramesPerSecond;
            int loopFrames = _currentClip.Loop ? _currentClip.LoopFrameCount : _currentClip.FrameCount;
            if (_currentClip.Loop)
            {
                if (_framePosition >= loopFrames) _framePosition %= loopFrames;
            }
            else if (_framePosition >= _currentClip.FrameCount - 1)
            {
                // Non-looping clips stop on their last frame, and reaching it ends the attack
                // override.
                _framePosition = _currentClip.FrameCount - 1;
                if (_currentClip.Name == "MC_Attack") _attackActive = false;
            }
            // Frame B wraps within the loop, so with 24 loop frames, a = 23 blends toward frame 0.
            int a = Mathf.Clamp(Mathf.FloorToInt(_framePosition), 0, _currentClip.FrameCount - 1);
            int b = a + 1;
            if (_currentClip.Loop) b %= loopFrames; else b = Mathf.Min(b, _currentClip.FrameCount - 1);
            ApplyFrame(a, _framePosition - a, b);
        }

        /// <summary>
        /// Re-shows the pose at the current fractional position without moving time, as Stun does.
        /// </summary>
        private void ApplyCurrentFrame()
        {
            if (_currentClip == null) return;
            int a = Mathf.Clamp(Mathf.FloorToInt(_framePosition), 0, _currentClip.FrameCount - 1);
            int b = _currentClip.Loop ? (a + 1) % _currentClip.LoopFrameCount : Mathf.Min(a + 1, _currentClip.FrameCount - 1);
            ApplyFrame(a, _framePosition - a, b);
        }

        /// <summary>
        /// Frame B follows the same wrap or clamp rule as Advance; with blend 0, frame A is shown
        /// as is.
        /// </summary>
        private void ApplyFrame(int frameA, float blend = 0f)
        {
            int frameB = _currentClip.Loop ? (frameA + 1) % _currentClip.LoopFrameCount : Mathf.Min(frameA + 1, _currentClip.FrameCount - 1);
            ApplyFrame(frameA, blend, frameB);
        }

        private void ApplyFrame(int frameA, float blend, int frameB)
        {
            if (_currentClip == null) return;
            // A blend near zero or identical frames assigns the baked arrays directly and skips
            // interpolation.
            blend = Mathf.Clamp01(blend);
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                Vector3[] posA = _currentClip.Positions[frameA][partIndex];
                Vector3[] posB = _currentClip.Positions[frameB][partIndex];
                Vector3[] nrmA = _currentClip.Normals[frameA][partIndex];
                Vector3[] nrmB = _currentClip.Normals[frameB][partIndex];
                Vector3[] vertices = part.BlendVertices;
                Vector3[] normals = part.BlendNormals;
                if (blend <= 0.001f || frameA == frameB)
                {
                    vertices = posA;
                    normals = nrmA;
                }
                else
                {
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        vertices[i] = Vector3.LerpUnclamped(posA[i], posB[i], blend);
                        // Normals are slerped and then renormalized so shading stays unit length
                        // between frames.
                        normals[i] = Vector3.SlerpUnclamped(nrmA[i], nrmB[i], blend).normalized;
                    }
                }
                part.Mesh.vertices = vertices;
                part.Mesh.normals = normals;
                // Bounds are recomputed after each pose change so culling follows the moving
                // vertices.
                part.Mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int ReadBoundedCount(BinaryReader reader, int min, int max, string label)
        {
            int value = reader.ReadInt32();
            if (value < min || value > max) throw new InvalidDataException("Invalid " + label + " count in animation cache: " + value);
            return value;
        }

        private static string ReadSafeString(BinaryReader reader)
        {
            // At most 4096 bytes; a length of 0 yields an empty string, and a short read throws.
            int length = ReadBoundedCount(reader, 0, 4096, "string byte");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException("Unexpected end of animation cache string.");
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Characters other than letters, digits, underscore and hyphen become underscores, so
        /// "Body.001" gives "Body_001"; null or empty gives "unnamed".
        /// </summary>
        internal static string SafeName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "unnamed";
            var builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                builder.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Topology read from the cache plus this instance's runtime mesh and reusable blend
        /// buffers.
        /// </summary>
        private sealed class PartData
        {
            public string ObjectName;
            public string MaterialName;
            public Vector2[] UVs;
            public int[] Triangles;
            public Mesh Mesh;
            public Vector3[] BlendVertices;
            public Vector3[] BlendNormals;
        }

        /// <summary>
        /// Positions and normals are indexed as [frame][part][vertex].
        /// </summary>
        private sealed class ClipData
        {
            public string Name;
            public float FramesPerSecond;
            public int FrameCount;
            public int LoopFrameCount;
            public bool Loop;
            public Vector3[][][] Positions;
            public Vector3[][][] Normals;
        }
    }
}
