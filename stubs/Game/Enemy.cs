// Stands in for the game's enemy parts: Enemy (state and stun), its physics body (EnemyRigidbody,
// PhysGrabObject), the spawned root (EnemyParent), its sight of players (EnemyVision) and the
// spawn description (EnemySetup with its PrefabRef list).
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EnemyState
{
    Spawn,
    Roaming,
    Despawn
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public EnemyRigidbody Rigidbody;

    // Seconds of stun left, counted down each frame.
    private float _stunTimer;

    private void Start()
    {
        if (CurrentState == EnemyState.Spawn)
            CurrentState = EnemyState.Roaming;
    }

    private void Update()
    {
        if (_stunTimer > 0f)
            _stunTimer -= Time.deltaTime;
    }

    public void Stun(float seconds)
    {
        _stunTimer = seconds;
    }

    public bool IsStunned()
    {
        return _stunTimer > 0f;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public string enemyNameLocalized;
}

public class EnemyVision : MonoBehaviour
{
    // Keyed by player view ID. Dictionaries are not serialized, so every copy starts empty.
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();

    public void PlayerAdded(int photonID)
    {
        if (!VisionTriggered.ContainsKey(photonID))
            VisionTriggered.Add(photonID, false);
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

[Serializable]
public class PrefabRef
{
    // Serialized so that a copied setup still points at the same prefab.
    [SerializeField]
    private GameObject _prefab;

    public GameObject Prefab
    {
        get { return _prefab; }
        set { _prefab = value; }
    }
}
