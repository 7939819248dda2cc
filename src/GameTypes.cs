/*
 * Declares the shared enumerations for cat cues, cat states, distraction kinds, garland attack
 * phases and player movement modes. It also declares three interfaces: a cat stage action that is
 * started with Begin, advanced with Tick and told the actual paw position, a level reset hook, and
 * a player interaction tested against an eye position.
 */
using UnityEngine;

namespace SeldeTor
{
    public enum CatCueKind { CastlePaw, SofaSearch, TableSearch }
    public enum CatState { Idle, ObserveGarland, ApproachGarland, PrepareAttack, AttackGarland, Distracted, Suspicious, ChasePlayer, ReturnToRoutine, Scripted }
    public enum DistractionKind { Ball, Mouse, Laser, Catnip, Food }
    public enum GarlandAttackPhase { None, Leap, Landing, Chewing }
    public enum PlayerMovementMode { Walking, Mantling, Zipline, Car, Climbing }

    public interface ICatStageAction
    {
        bool Begin(CatController cat); bool Active { get; }
        bool IsAirborne { get; } bool RequiresPhysicalLanding { get; }
        string AnimationKey { get; } float AnimationRate { get; }
        Vector3 LookTarget { get; } Vector3 PawTarget { get; } float PawWeight { get; }
        void Tick(float dt); void ResolvePawContact(Vector3 actualPaw);
        void CancelForPursuit(); void Reset();
    }

    /// <summary>
    /// Implemented by level objects that restore a captured start state, such as the cat helper
    /// mover and the cat helper mechanism.
    /// </summary>
    public interface ILevelReset
    {
        void ResetLevelObject();
    }

    public interface IPlayerInteraction
    {
        string DisplayName { get; } string ActionLabel { get; } bool IsReady { get; }
        bool CanReach(Vector3 eye); bool TryActivate(Vector3 eye);
    }
}
