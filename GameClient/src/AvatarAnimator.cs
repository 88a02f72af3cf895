using GameCore;
using UnityEngine;
using System.Collections.Generic;

namespace GameClient
{
    /// Animator bridge for the server-authoritative body.
    ///
    /// Two parameters carry the body's state, `Speed` (m/s) and `Moving`, and this
    /// component writes both every frame rather than one of them once.
    ///
    /// An animator without those parameters is logged rather than written to: a
    /// write Unity ignores would pass every test while the character stands still.
    [DisallowMultipleComponent]
    public sealed class AvatarAnimator : MonoBehaviour
    {
        public const string SpeedParameter = "Speed";
        public const string MovingParameter = "Moving";
        public const string DirectionParameter = "Direction";
        public const string AirborneParameter = "Airborne";
        public const string RisingParameter = "Rising";

        public const string AttackTrigger = "Attack";
        public const string AttackIdParameter = "AttackId";
        public const string AttackLayer = "Attack";
        public const string AttackIdleState = "Empty";
        public const string AttackLegsLayer = "AttackLegs";

        public const string FishingPhaseParameter = "FishingPhase";
        public const string FishingLayer = "Fishing";
        public const string FishingLegsLayer = "FishingLegs";

        public const string EmoteTrigger = "Emote";
        public const string EmoteIdParameter = "EmoteId";
        public const string EmoteLayer = "Emote";
        public const string EmoteLegsLayer = "EmoteLegs";

        public const string ChannelingParameter = "Channeling";
        public const string ChannelLayer = "Channel";
        public const string ChannelLegsLayer = "ChannelLegs";

        public const string GatheringParameter = "Gathering";
        public const string GatherLayer = "Gather";
        public const string GatherLegsLayer = "GatherLegs";

        public const string SpecialParameter = "Special";
        public const string SpecialLayer = "Special";

        /// How long an action's legs take to hand back to locomotion once it ends.
        private const float LegHandoverSeconds = 0.1f;

        /// Animator steps advance at 12 Hz, so the pose holds for a few frames and
        /// then moves.
        public const float StepsPerSecond = 12f;

        private static int _clockFrame = -1;
        private static int _lastStep;
        private static float _stepDelta;

        private static readonly int SpeedId = Animator.StringToHash(SpeedParameter);
        private static readonly int MovingId = Animator.StringToHash(MovingParameter);
        private static readonly int DirectionId = Animator.StringToHash(DirectionParameter);
        private static readonly int AirborneId = Animator.StringToHash(AirborneParameter);
        private static readonly int RisingId = Animator.StringToHash(RisingParameter);
        private static readonly int AttackTriggerId = Animator.StringToHash(AttackTrigger);
        private static readonly int AttackIdParameterId = Animator.StringToHash(AttackIdParameter);
        private static readonly int FishingPhaseId = Animator.StringToHash(FishingPhaseParameter);
        private static readonly int EmoteTriggerId = Animator.StringToHash(EmoteTrigger);
        private static readonly int EmoteIdParameterId = Animator.StringToHash(EmoteIdParameter);
        private static readonly int ChannelingId = Animator.StringToHash(ChannelingParameter);
        private static readonly int SpecialId = Animator.StringToHash(SpecialParameter);
        private static readonly int GatheringId = Animator.StringToHash(GatheringParameter);

        private static readonly List<AnimatorClipInfo> ClipInfo = new List<AnimatorClipInfo>();

        private Animator _animator;
        private readonly Locomotion _locomotion = new Locomotion();
        private bool _hasSpeed;
        private bool _hasMoving;
        private bool _hasDirection;

        /// Both driven from the air state in Drive.
        private bool _hasAirborne;
        private bool _hasRising;

        private int _attackLayer = -1;
        private int _attackLegsLayer = -1;
        private bool _hasAttack;
        private bool _hasAttackId;
        private bool _hasFishingPhase;
        private int _fishingLayer = -1;
        private int _fishingLegsLayer = -1;
        private int _emoteLayer = -1;
        private int _emoteLegsLayer = -1;
        private bool _hasEmote;
        private bool _hasEmoteId;
        private bool _hasChanneling;
        private int _channelLayer = -1;
        private int _channelLegsLayer = -1;
        private bool _hasSpecial;
        private int _specialLayer = -1;
        private bool _hasGathering;
        private int _gatherLayer = -1;
        private int _gatherLegsLayer = -1;
        private int _attackIdleStateId;
        private int _fishingIdleStateId;
        private int _emoteIdleStateId;
        private int _channelIdleStateId;
        private int _specialIdleStateId;
        private int _gatherIdleStateId;

        /// The motion last sampled.
        public float Speed { get { return _locomotion.Speed; } }
        public float Heading { get { return _locomotion.Heading; } }
        public bool HasHeading { get { return _locomotion.HasHeading; } }

        /// Finds or adds the animator on a body. Safe to call repeatedly.
        public static AvatarAnimator Attach(GameObject body)
        {
            if (body == null) return null;
            AvatarAnimator a = body.GetComponent<AvatarAnimator>();
            return a != null ? a : body.AddComponent<AvatarAnimator>();
        }

        void Awake()
        {
            Bind();
        }

        void Bind()
        {
            _animator = GetComponentInChildren<Animator>(true);
            // GetComponentInChildren with true also finds an Animator on an inactive child, so a
            // body whose model starts hidden still binds.
            if (_animator == null) return;

            // This component steps the animator itself, so Unity's own update is off.
            _animator.applyRootMotion = false;
            // Drive calls Update itself on the shared 12 Hz lattice; leaving the animator enabled
            // would also advance it every frame and double its speed.
            _animator.enabled = false;
            _animator.fireEvents = false;

            // A parameter counts only when both its name and its type match, so a 'Speed' declared
            // as an int leaves _hasSpeed false and is never written.
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                if (p.nameHash == SpeedId && p.type == AnimatorControllerParameterType.Float)
                    _hasSpeed = true;
                else if (p.nameHash == MovingId && p.type == AnimatorControllerParameterType.Bool)
                    _hasMoving = true;
                else if (p.nameHash == AirborneId && p.type == AnimatorControllerParameterType.Bool)
                    _hasAirborne = true;
                else if (p.nameHash == RisingId && p.type == AnimatorControllerParameterType.Bool)
                    _hasRising = true;
                else if (p.nameHash == DirectionId && p.type == AnimatorControllerParameterType.Float)
                    _hasDirection = true;
                else if (p.nameHash == AttackTriggerId && p.type == AnimatorControllerParameterType.Trigger)
                    _hasAttack = true;
                else if (p.nameHash == AttackIdParameterId && p.type == AnimatorControllerParameterType.Int)
                    _hasAttackId = true;
                else if (p.nameHash == FishingPhaseId && p.type == AnimatorControllerParameterType.Int)
                    _hasFishingPhase = true;
                else if (p.nameHash == EmoteTriggerId && p.type == AnimatorControllerParameterType.Trigger)
                    _hasEmote = true;
                else if (p.nameHash == EmoteIdParameterId && p.type == AnimatorControllerParameterType.Int)
                    _hasEmoteId = true;
                else if (p.nameHash == ChannelingId && p.type == AnimatorControllerParameterType.Bool)
                    _hasChanneling = true;
                else if (p.nameHash == SpecialId && p.type == AnimatorControllerParameterType.Int)
                    _hasSpecial = true;
                else if (p.nameHash == GatheringId && p.type == AnimatorControllerParameterType.Int)
                    _hasGathering = true;
            }
            // GetLayerIndex returns -1 for a missing layer, and every layer user checks for a
            // negative index before touching it.
            _attackLayer = _animator.GetLayerIndex(AttackLayer);
            // The idle state is matched by full path hash, "Layer.Empty", so each action layer's
            // resting state must be named Empty.
            if (_attackLayer >= 0) _attackIdleStateId = Animator.StringToHash(AttackLayer + "." + AttackIdleState);
            _attackLegsLayer = _animator.GetLayerIndex(AttackLegsLayer);
            _fishingLayer = _animator.GetLayerIndex(FishingLayer);
            if (_fishingLayer >= 0) _fishingIdleStateId = Animator.StringToHash("Fishing.Empty");
            _fishingLegsLayer = _animator.GetLayerIndex(FishingLegsLayer);
            _emoteLayer = _animator.GetLayerIndex(EmoteLayer);
            if (_emoteLayer >= 0) _emoteIdleStateId = Animator.StringToHash("Emote.Empty");
            _emoteLegsLayer = _animator.GetLayerIndex(EmoteLegsLayer);
            _channelLayer = _animator.GetLayerIndex(ChannelLayer);
            if (_channelLayer >= 0) _channelIdleStateId = Animator.StringToHash("Channel.Empty");
            _channelLegsLayer = _animator.GetLayerIndex(ChannelLegsLayer);
            _specialLayer = _animator.GetLayerIndex(SpecialLayer);
            if (_specialLayer >= 0) _specialIdleStateId = Animator.StringToHash("Special.Empty");
            _gatherLayer = _animator.GetLayerIndex(GatherLayer);
            if (_gatherLayer >= 0) _gatherIdleStateId = Animator.StringToHash("Gather.Empty");
            _gatherLegsLayer = _animator.GetLayerIndex(GatherLegsLayer);

            // A controller with neither parameter would silently stand still, so this is logged
            // once here at bind time rather than on every write.
            if (!_hasSpeed && !_hasMoving)
                Debug.LogWarning(name + " has an Animator whose controller has neither a float 'Speed' "
                    + "nor a bool 'Moving', so it will never leave its default state. Add one of them to the "
                    + "controller and drive an idle/walk blend from it.", this);
            if (_hasSpeed && !_hasDirection)
                Debug.LogWarning(name + "'s controller has 'Speed' but no float 'Direction', so it predates "
                    + "the backwards walk and a body backing away from its aim will slide. Run Prividor ▸ "
                    + "Build Player Animator to rebuild it.", this);
        }

        /// Samples the body's position and steps the animator. Intended to be
        /// called once per rendered frame by the behaviour that owns the
        /// character's transform.
        public void Apply(System.Numerics.Vector3 position, float dt)
        {
            // The caller has no heading and no ground state, so the body is taken to
            // be on the ground.
            _locomotion.Sample(ref position, dt);
            // The ground state is passed explicitly so that Airborne and Rising are cleared rather
            // than left at whatever the last caller set.
            Drive(AirState.Grounded);
        }

        /// Advances it against the body's heading and air state.
        public void Apply(System.Numerics.Vector3 position, float dt, float yawRadians, in AirState air)
        {
            Apply(position, dt, yawRadians, air, false);
        }

        public void Apply(System.Numerics.Vector3 position, float dt, float yawRadians,
                          in AirState air, bool facesAim)
        {
            _locomotion.Sample(ref position, dt, yawRadians, facesAim);
            Drive(air);
        }

        public void Apply(System.Numerics.Vector3 position, float dt, float yawRadians,
                          in AirState air, bool facesAim, bool backing)
        {
            _locomotion.Sample(ref position, dt, yawRadians, facesAim, backing);
            Drive(air);
        }

        /// Writes the last sampled motion to the parameters and steps the controller.
        /// Shared by every overload.
        private void Drive(in AirState air)
        {
            if (_animator == null) return;
            // Both parameters are written every frame, so a controller may blend on either one.
            if (_hasSpeed) _animator.SetFloat(SpeedId, _locomotion.Speed);
            if (_hasMoving) _animator.SetBool(MovingId, _locomotion.IsMoving);
            if (_hasDirection)
                _animator.SetFloat(DirectionId, _locomotion.Reversed ? -1f : 1f);
            if (_hasAirborne) _animator.SetBool(AirborneId, air.IsAirborne);
            if (_hasRising) _animator.SetBool(RisingId, air.IsRising);

            // The step is shared by every avatar, so all bodies change pose on the same frames.
            float step = StepDelta();
            if (step <= 0f) return; // no step on this frame
            // The animator advances first so that the layer weights below are read from the states
            // it has just reached.
            _animator.Update(step);
            DriveActionLayers(air, step);
            // A zero-length update applies the new layer weights to the pose now, instead of a
            // step late.
            _animator.Update(0f);
        }

        /// Seconds the shared step lattice advanced this frame: zero on the first
        /// frame and on frames between steps.
        private static float StepDelta()
        {
            int frame = Time.frameCount;
            if (frame == _clockFrame) return _stepDelta;
            // The very first frame has no earlier step to measure from, so it yields zero instead
            // of a jump from time zero.
            bool first = _clockFrame < 0;
            _clockFrame = frame;
            // Example: Time.time 1.04 gives index 12 and 1.09 gives 13, so that frame returns 1/12
            // s (about 0.083); a hitch from 1.09 to 1.30 crosses index 14 and 15 and returns 2/12
            // s.
            int index = Mathf.FloorToInt(Time.time * StepsPerSecond);
            _stepDelta = first ? 0f : (index - _lastStep) / StepsPerSecond;
            _lastStep = index;
            return _stepDelta;
        }

        /// Plays a swing. Kept separate from Apply because an action is an event and
        /// Apply runs every frame.
        public void Swing(AttackAnimation animation)
        {
            // Empty is treated as no swing, so it never fires the trigger.
            if (_animator == null || animation == AttackAnimation.None || !_hasAttack) return;
            // The id is written before the trigger so the transition the trigger fires already
            // sees the right clip id.
            if (_hasAttackId) _animator.SetInteger(AttackIdParameterId, (int)animation);
            _animator.SetTrigger(AttackTriggerId);
        }

        public void Fish(FishingPhase phase)
        {
            if (_animator == null || !_hasFishingPhase) return;
            // The phase is a held value, not an event, so the layer stays in the phase until
            // another call changes it.
            _animator.SetInteger(FishingPhaseId, (int)phase);
        }

        public void Emote(EmoteId emote)
        {
            if (_animator == null || emote == EmoteId.None || !_hasEmote) return;
            // The emote id is narrowed through byte before being written as an int.
            if (_hasEmoteId) _animator.SetInteger(EmoteIdParameterId, (byte)emote);
            _animator.SetTrigger(EmoteTriggerId);
        }

        /// Holds the channel state for as long as this is set.
        public void Channel(bool channeling)
        {
            if (_animator == null || !_hasChanneling) return;
            _animator.SetBool(ChannelingId, channeling);
        }

        /// Holds the special state on `special`, rather than firing one.
        public void Special(EntitySpecial special)
        {
            if (_animator == null || !_hasSpecial) return;
            _animator.SetInteger(SpecialId, (int)special);
        }

        public void Gather(SkillId skill)
        {
            if (_animator == null || !_hasGathering) return;
            // Writing zero or another value here replaces the previous skill; the animator holds
            // whatever was last written.
            _animator.SetInteger(GatheringId, (int)skill);
        }

        /// How far through the gather state the body is, in cycles, and the clip there.
        /// False means the gather layer is missing, idle or heading back to idle, or
        /// has no clip.
        public bool TryGetGatherCycle(out float cycles, out AnimationClip clip)
        {
            cycles = 0f;
            clip = null;
            if (_animator == null || _gatherLayer < 0) return false;
            AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(_gatherLayer);
            // An idle layer has no cycle to report even when its state has a clip.
            if (state.fullPathHash == _gatherIdleStateId) return false;
            // A transition back to idle counts as idle.
            if (_animator.IsInTransition(_gatherLayer))
            {
                AnimatorStateInfo next = _animator.GetNextAnimatorStateInfo(_gatherLayer);
                if (next.fullPathHash == _gatherIdleStateId) return false;
            }
            // ClipInfo is one static list reused by every call to avoid allocating; its contents
            // are only valid until the next call.
            _animator.GetCurrentAnimatorClipInfo(_gatherLayer, ClipInfo);
            if (ClipInfo.Count == 0 || ClipInfo[0].clip == null) return false;
            // normalizedTime keeps growing on a looping clip, so 2.5 means two full cycles and
            // half of a third.
            cycles = state.normalizedTime;
            clip = ClipInfo[0].clip;
            return true;
        }

        /// Locomotion owns the legs while the body moves or is in the air; otherwise
        /// an action that is playing takes them.
        private void DriveActionLayers(in AirState air, float step)
        {
            // Moving or airborne bodies keep their locomotion legs even mid-action; only a
            // standing, grounded body lets an action drive its legs.
            bool locomotionOwnsTheLegs = _locomotion.IsMoving || air.IsAirborne;
            DriveActionLayer(_fishingLayer, _fishingLegsLayer, _fishingIdleStateId, locomotionOwnsTheLegs, step);
            DriveActionLayer(_attackLayer, _attackLegsLayer, _attackIdleStateId, locomotionOwnsTheLegs, step);
            DriveActionLayer(_emoteLayer, _emoteLegsLayer, _emoteIdleStateId, locomotionOwnsTheLegs, step);
            DriveActionLayer(_channelLayer, _channelLegsLayer, _channelIdleStateId, locomotionOwnsTheLegs, step);
            DriveActionLayer(_gatherLayer, _gatherLegsLayer, _gatherIdleStateId, locomotionOwnsTheLegs, step);
            // The special layer has no legs layer, so -1 makes DriveActionLayer stop after setting
            // its weight.
            DriveActionLayer(_specialLayer, -1, _specialIdleStateId, locomotionOwnsTheLegs, step);
        }

        /// An action layer is fully on while its state is anything but idle, a
        /// transition included. Its legs layer moves toward its target across
        /// LegHandoverSeconds rather than snapping.
        private void DriveActionLayer(int layer, int legsLayer, int idleStateId,
                                      bool locomotionOwnsTheLegs, float step)
        {
            if (layer < 0) return;
            bool acting = _animator.IsInTransition(layer)
                || _animator.GetCurrentAnimatorStateInfo(layer).fullPathHash != idleStateId;
            // The action layer itself snaps on or off; only its legs layer blends.
            _animator.SetLayerWeight(layer, acting ? 1f : 0f);
            if (legsLayer < 0) return;
            float target = acting && !locomotionOwnsTheLegs ? 1f : 0f;
            // The rate is per step, not per frame: a 1/12 s step moves the weight by 0.83, so a
            // full handover takes two steps.
            float weight = Mathf.MoveTowards(_animator.GetLayerWeight(legsLayer), target,
                                             step / LegHandoverSeconds);
            _animator.SetLayerWeight(legsLayer, weight);
        }

        /// Throws away everything motion knows across a teleport, a respawn or a zone
        /// change: whatever was sampled is about a position the body has left.
        public void Forget()
        {
            // The animator's parameters are not reset here; they change on the next Apply.
            _locomotion.Forget();
        }
    }
}
