// Stand-in for the game's enemy AI (EnemyAI and the masked enemy, MaskedPlayerEnemy): written for
// this repository from the plug-in's patches, with the rules that they act on. Methods that
// Harmony patches are virtual where the game overrides them, else never inlined.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public bool isEnemyDead;
    public bool inSpecialAnimation;
    public int currentBehaviourStateIndex;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public float AIIntervalTime = 0.2f;
    private float nextAIInterval;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false) =>
        playerScript.isPlayerControlled && !playerScript.isPlayerDead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || isEnemyDead || inKillAnimation)
            return null;
        return player;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        destination = noisePosition;
        moveTowardsDestination = true;
    }

    // The first controlled, living player whose eye is within range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            Vector3 eye = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera.transform.position;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            // width and proximityAwareness are ignored and nothing blocks the view, unlike the
            // game, which also needs the player inside the view cone and unobstructed.
            if (player.isPlayerControlled && !player.isPlayerDead && (eye - transform.position).magnitude <= range)
                return player;
        }
        return null;
    }

    // The closest controlled, living player whose eye is within range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB closest = null;
        float closestDistance = range;
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            Vector3 eye = StartOfRound.Instance.allPlayerScripts[i].gameplayCamera.transform.position;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            float distance = (eye - transform.position).magnitude;
            if (player.isPlayerControlled && !player.isPlayerDead && distance <= closestDistance)
            {
                closest = player;
                closestDistance = distance;
            }
        }
        return closest;
    }

    public virtual void Update()
    {
        if (Time.time < nextAIInterval)
            return;
        nextAIInterval = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() { }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;
}

public sealed class MaskedPlayerEnemy : EnemyAI
{
    private bool inKillAnimation;
    private bool lostPlayerInChase;
    private bool handsOut;
    private bool running;
    private bool runningRandomly;
    private float lostLOSTimer;
    private Transform stareAtTransform;

    // In the chase (state 1), gives it up once the target is dead.
    public override void Update()
    {
        base.Update();
        if (currentBehaviourStateIndex == 1 && targetPlayer != null && targetPlayer.isPlayerDead)
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            lostPlayerInChase = true;
            SwitchToBehaviourState(0);
        }
    }

    // Roaming (state 0), picks the closest player to chase and runs at them with hands out.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (currentBehaviourStateIndex != 0)
            return;
        PlayerControllerB closest = null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player.isPlayerControlled && !player.isPlayerDead &&
                (closest == null || (player.transform.position - transform.position).sqrMagnitude < (closest.transform.position - transform.position).sqrMagnitude))
                closest = player;
        }
        if (closest == null)
            return;
        targetPlayer = closest;
        movingTowardsTargetPlayer = true;
        SetHandsOutServerRpc(true);
        SetRunningServerRpc(true);
        SwitchToBehaviourState(1);
    }

    public void StopLookingAtTransformServerRpc() => stareAtTransform = null;

    public void SetHandsOutServerRpc(bool setOut)
    {
        handsOut = setOut;
        creatureAnimator.SetBool("HandsOut", setOut);
    }

    public void SetRunningServerRpc(bool setRunning)
    {
        running = setRunning;
        creatureAnimator.SetBool("Running", setRunning);
    }
}
