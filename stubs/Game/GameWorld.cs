// The game stand-in's own entry points (no counterpart in the game): the content that the game
// ships in its scenes and assets, built in code. Boot makes the kept systems and the Runner's
// prefab and setup; LoadLevel and LeaveLevel move between a gameplay level and the lobby.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class GameWorld
{
    public const int PlayerLayer = 8;
    public const int EnemyLayer = 9;

    /// <summary>The game's enemy setups; after Boot, the Runner's.</summary>
    public static List<EnemySetup> EnemySetups = new List<EnemySetup>();
    /// <summary>True when this game joined another host's session; only the host spawns enemies.</summary>
    public static bool IsJoinedClient;
    public static bool LevelRunning { get; private set; }

    private static int _nextViewId = 1001;

    /// <summary>
    /// Starts the game on a clean engine. Static state is set afresh, as EngineHost.Reset leaves
    /// statics alone.
    /// </summary>
    public static void Boot()
    {
        EnemySetups = new List<EnemySetup>();
        IsJoinedClient = false;
        LevelRunning = false;
        _nextViewId = 1001;
        MissionUI.instance = null;
        RunManager.instance = null;
        GameDirector.instance = null;
        PlayerAvatar.instance = null;

        LayerMask.DeclareLayer(PlayerLayer, "Player");
        LayerMask.DeclareLayer(EnemyLayer, "Enemy");

        // Each sets its instance in Awake.
        Keep(new GameObject("Mission UI")).AddComponent<MissionUI>();
        Keep(new GameObject("Run Manager")).AddComponent<RunManager>();
        Keep(new GameObject("Game Director")).AddComponent<GameDirector>();

        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Runner";
        setup.spawnObjects.Add(new PrefabRef { Prefab = BuildRunnerPrefab() });
        EnemySetups.Add(setup);
    }

    public static void LoadLevel()
    {
        SceneManager.LoadScene("Level");
        ForgetPlayers();
        RunManager.instance.levelNumber++;
        LevelRunning = true;

        // 80 x 80 floor whose top is y 0, walled in 1 unit inside its edges.
        AddBox("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f));
        AddBox("Wall North", new Vector3(0f, 2f, 39.5f), new Vector3(80f, 4f, 1f));
        AddBox("Wall South", new Vector3(0f, 2f, -39.5f), new Vector3(80f, 4f, 1f));
        AddBox("Wall East", new Vector3(39.5f, 2f, 0f), new Vector3(1f, 4f, 80f));
        AddBox("Wall West", new Vector3(-39.5f, 2f, 0f), new Vector3(1f, 4f, 80f));
        NavMesh.AddWalkableSurface(new Bounds(new Vector3(0f, 0f, 0f), new Vector3(80f, 0f, 80f)));

        SpawnPlayer(Vector3.zero);
    }

    public static void LeaveLevel()
    {
        LevelRunning = false;
        SceneManager.LoadScene("Lobby");
        ForgetPlayers();
    }

    // The scene load took the players with it; the references must not outlive them.
    private static void ForgetPlayers()
    {
        PlayerAvatar.instance = null;
        if (GameDirector.instance != null)
            GameDirector.instance.PlayerList.Clear();
    }

    /// <summary>
    /// A player standing at position (its feet), facing +z. The first one alive is the local player.
    /// </summary>
    public static PlayerAvatar SpawnPlayer(Vector3 position)
    {
        GameObject player = new GameObject("Player");
        player.layer = PlayerLayer;
        player.transform.position = position;
        player.transform.rotation = Quaternion.identity;
        player.AddComponent<PhotonView>().ViewID = _nextViewId++;
        BoxCollider body = player.AddComponent<BoxCollider>();
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        body.center = new Vector3(0f, 0.9f, 0f);
        PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
        if (GameDirector.instance != null)
            GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    private static GameObject Keep(GameObject gameObject)
    {
        Object.DontDestroyOnLoad(gameObject);
        return gameObject;
    }

    private static void AddBox(string name, Vector3 position, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Enemy - Runner (EnemyParent) / Runner (Enemy, EnemyVision, EnemyRunner) / Body (mesh,
    /// EnemyRunnerAnim), Feet, Rigidbody (EnemyRigidbody, Rigidbody, PhysGrabObject, BoxCollider).
    /// It sits under an inactive kept holder, so its scripts never run and it outlives scene loads.
    /// </summary>
    private static GameObject BuildRunnerPrefab()
    {
        GameObject holder = Keep(new GameObject("Enemy Prefabs"));
        holder.SetActive(false);

        GameObject root = Child("Enemy - Runner", holder.transform);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Runner";
        parent.enemyNameLocalized = "Runner";

        GameObject runnerObject = Child("Runner", root.transform);
        Enemy enemy = runnerObject.AddComponent<Enemy>();
        runnerObject.AddComponent<EnemyVision>();
        EnemyRunner runner = runnerObject.AddComponent<EnemyRunner>();
        runner.enemy = enemy;
        runner.feetTransform = Child("Feet", runnerObject.transform).transform;

        // 0.8 wide, 2.4 tall, 0.6 deep, feet at local y 0.
        GameObject body = Child("Body", runnerObject.transform);
        body.AddComponent<MeshFilter>().sharedMesh = BuildBox(new Vector3(0.8f, 2.4f, 0.6f), new Vector3(0f, 1.2f, 0f));
        Material material = new Material(Shader.Find("Standard"));
        material.name = "Runner Body";
        material.color = new Color(0.55f, 0.5f, 0.45f, 1f);
        body.AddComponent<MeshRenderer>().sharedMaterial = material;
        body.AddComponent<EnemyRunnerAnim>().controller = runner;

        // The physics body is centred on the body, so tilting it turns about the middle.
        GameObject physics = Child("Rigidbody", runnerObject.transform);
        physics.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        Rigidbody rigidbody = physics.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        physics.AddComponent<BoxCollider>().size = new Vector3(0.8f, 2.4f, 0.6f);
        PhysGrabObject grab = physics.AddComponent<PhysGrabObject>();
        grab.rb = rigidbody;
        EnemyRigidbody enemyRigidbody = physics.AddComponent<EnemyRigidbody>();
        enemyRigidbody.physGrabObject = grab;
        enemy.Rigidbody = enemyRigidbody;
        return root;
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject child = new GameObject(name);
        child.layer = EnemyLayer;
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>A box mesh with its own normals per face, as the engine has no RecalculateNormals.</summary>
    private static Mesh BuildBox(Vector3 size, Vector3 center)
    {
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        Vector3[] vertices = new Vector3[24];
        Vector3[] normals = new Vector3[24];
        Vector2[] uv = new Vector2[24];
        int[] triangles = new int[36];
        for (int face = 0; face < 6; face++)
        {
            // Faces 0-2 look along +x, +y, +z and 3-5 along the negatives. u x v is the positive axis.
            bool positive = face < 3;
            Vector3 normal = positive ? axes[face % 3] : -axes[face % 3];
            Vector3 u = axes[(face + 1) % 3];
            Vector3 v = axes[(face + 2) % 3];
            for (int corner = 0; corner < 4; corner++)
            {
                float a = corner == 1 || corner == 2 ? 0.5f : -0.5f;
                float b = corner >= 2 ? 0.5f : -0.5f;
                int index = face * 4 + corner;
                vertices[index] = center + Vector3.Scale(normal * 0.5f + u * a + v * b, size);
                normals[index] = normal;
                uv[index] = new Vector2(a + 0.5f, b + 0.5f);
            }
            // Front faces wind clockwise seen from outside: u then v on the positive faces, v then u
            // on the negative ones.
            int[] order = positive ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
            for (int k = 0; k < 6; k++)
                triangles[face * 6 + k] = face * 4 + order[k];
        }

        Mesh mesh = new Mesh();
        mesh.name = "Runner Body";
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }
}
