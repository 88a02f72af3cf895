namespace GameCore
{
    /// <summary>
    /// A body's air for the animator: off the ground out of water, and whether still going up.
    /// </summary>
    public readonly struct AirState
    {
        private AirState(bool isAirborne, bool isRising)
        {
            IsAirborne = isAirborne;
            IsRising = isRising;
        }

        public static AirState Grounded => default;

        public bool IsAirborne { get; }

        public bool IsRising { get; }

        public static AirState Of(in CharacterState state)
        {
            // Swimming is neither standing nor flying; the swim pose is not the air's to drive.
            bool airborne = !state.OnGround && !state.Swimming;
            return new AirState(airborne, airborne && state.Velocity.Y > 0f);
        }
    }
}
