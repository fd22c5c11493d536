// Stands in for the game's Runner enemy: its state machine (EnemyRunner) and the object that
// receives its animation events (EnemyRunnerAnim). Plain: only the states and moves the plugin
// reads, drives or patches. Harmony patches the NoInlining methods, so they must stay real calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRunner : MonoBehaviour
{
    public enum State
    {
        Idle,
        Roam,
        Investigate,
        SeekPlayer,
        Sneak,
        Notice,
        AttackPlayer,
        AttackPlayerOver,
        AttackPlayerBackToNavMesh,
        LookUnderStart,
        Stun,
        Leave,
        Despawn
    }

    public State currentState;
    public Enemy enemy;
    public Transform feetTransform;
    public float agentSpeed = 4f;

    // Where the over-attack began; the way back leads there. Not serialized: each copy records its own.
    private Vector3 _overStartPosition;

    public void UpdateState(State state)
    {
        // Recorded only when an over-attack starts afresh; entering the way back without one makes
        // the current spot the goal, so the Runner is already back.
        if (currentState != State.AttackPlayerOver && (state == State.AttackPlayerOver || state == State.AttackPlayerBackToNavMesh))
            _overStartPosition = transform.position;
        currentState = state;
    }

    private void Update()
    {
        if (currentState == State.Despawn)
            return;
        // The stun belongs to Enemy; the Runner only mirrors it in its own state.
        if (enemy != null && enemy.IsStunned())
        {
            if (currentState != State.Stun)
                UpdateState(State.Stun);
            return;
        }
        if (currentState == State.Stun)
            UpdateState(State.Roam);

        if (currentState == State.AttackPlayerOver)
            StateAttackPlayerOver();
        else if (currentState == State.AttackPlayerBackToNavMesh)
            StateAttackPlayerBackToNavMesh();
    }

    /// <summary>
    /// A roaming or investigating Runner that sees a player starts sneaking. Sneak never goes on to
    /// Notice here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState == State.Roam || currentState == State.Investigate)
            UpdateState(State.Sneak);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        UpdateState(State.Despawn);
        if (enemy != null)
            enemy.CurrentState = EnemyState.Despawn;
    }

    /// <summary>
    /// Runs straight at the player over the floor. The step is the raw agentSpeed per call, not per
    /// second, so it depends on the frame rate; this ldfld is what the plugin's transpiler scales.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateAttackPlayerOver()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (player == null)
            return;
        Vector3 target = player.transform.position;
        target.y = transform.position.y;
        transform.position = Vector3.MoveTowards(transform.position, target, agentSpeed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateAttackPlayerBackToNavMesh()
    {
        Vector3 target = _overStartPosition;
        target.y = transform.position.y;
        transform.position = Vector3.MoveTowards(transform.position, target, agentSpeed * Time.deltaTime);
        if ((transform.position - target).sqrMagnitude < 0.0001f)
            UpdateState(State.Roam);
    }
}

public class EnemyRunnerAnim : MonoBehaviour
{
    public EnemyRunner controller;

    /// <summary>The slash animation event; the game plays its sound here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SfxAttackSlash()
    {
        Debug.Log("[EnemyRunnerAnim] Attack slash sound.");
    }
}
