// Stand-in for the game's player body (the game's Il2Cpp assembly): plain fields the host sets,
// the few calls the mod makes, and the static controller inputs. Not the game: the body does not
// move, crouch or jump by itself.
using UnityEngine;

namespace Il2CppHexabodyVR.PlayerController
{
    /// <summary>A controller button. A press set between frames is JustActivated for exactly the next frame.</summary>
    public sealed class InputButton
    {
        private bool _active;
        private int _pressFrame = -1;

        public bool Active
        {
            get => _active;
            set
            {
                if (value && !_active) _pressFrame = Time.frameCount + 1;
                _active = value;
            }
        }

        public bool JustActivated => _active && _pressFrame == Time.frameCount;
    }

    public sealed class PlayerInputs
    {
        public InputButton CrouchState = new InputButton();
        public InputButton JumpState = new InputButton();
        public Vector2 MovementAxis;
        public float CrouchRate;
    }

    public class HexaBodyPlayer4 : MonoBehaviour
    {
        public static PlayerInputs Inputs = new PlayerInputs();

        public Rigidbody LocoBall, Pelvis, Knee, Head, LeftHandRigidBody, RightHandRigidBody;
        public ConfigurableJoint JointLegTorso, JointLegBall, JointHead;
        public Transform Legs, Chest, ChestAnchor, ChestCapsule, LeftShoulder, RightShoulder, Neck, NeckPivot, Bumper,
            KneeCapsule, PelvisCapsule, LocoSphere, FenderSphere, DirectionTransform, LeftController, RightController;
        public Collider KneeCollider, PelvisCollider, LocoCollider, FenderCollider, ChestCollider, NeckCollider;

        public bool IsGrounded, IsStanding, IsJumpCycle, IsJumping, WasGrounded, Sprinting;
        public float CrouchAmount, ActualCrouchAmount, CrouchTarget, CrouchSpeed, ActualWaistHeight, WaistToBallHeight,
            FloorOffsetAdjustment, WalkSpeed, RunSpeed, MaxCrouch, RetractLevel, JumpCrouchAmount, JumpTimeout, StompSpeed,
            BodyWeight, LowerMass, CombinedMass, UpperMass, JumpMovementBonus, JumpSprintBonus;
        public Vector3 Forward, Right, goalVelocity;
        public float _actualSpeed;

        /// <summary>The ball's friction now; the game's own values come back with StopFrictionOverride.</summary>
        public float _dynamicFriction = 1f, _staticFriction = 1f;
        private float _ownDynamicFriction, _ownStaticFriction;
        private bool _frictionOverridden;

        public void SetCrouchLevel(int level) { CrouchTarget = level; }

        public void OverrideBallFriction(float dynamicFriction, float staticFriction)
        {
            if (!_frictionOverridden)
            {
                _ownDynamicFriction = _dynamicFriction;
                _ownStaticFriction = _staticFriction;
                _frictionOverridden = true;
            }
            _dynamicFriction = dynamicFriction;
            _staticFriction = staticFriction;
        }

        public void StopFrictionOverride()
        {
            if (!_frictionOverridden) return;
            _dynamicFriction = _ownDynamicFriction;
            _staticFriction = _ownStaticFriction;
            _frictionOverridden = false;
        }

        public void AddVelocity(Vector3 velocity) { LocoBall.velocity += velocity; }
    }
}
