using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Every rule here must give the same result on client and server, so the steps run in a fixed
    /// order and read only the state, input, dt, collision and body passed in.
    /// </summary>
    public static class Movement
    {
        public static CharacterState Step(
            in CharacterState state,
            in InputCommand input,
            float dt,
            CollisionWorld collision,
            in BodySize body)
        {
            if (collision == null) throw new ArgumentNullException(nameof(collision));

            // next starts as a copy of state; every field not overwritten below carries over
            // unchanged into the returned state.
            var next = state;
            float feetY = state.Position.Y;

            // The depth of any water at our feet. Deterministic — both peers
            // run this against the same collision data.
            bool inWater = collision.TryGetWaterSurface(
                state.Position.X, feetY, state.Position.Z, out float surfaceY);
            // Zero when dry, so the swim check below can't start a swim out of water.
            float depth = inWater ? surfaceY - feetY : 0f;

            // Hysteresis: start swimming at 1.2 deep, stop below 0.9, so we don't
            // bounce between the two physics models at the threshold.
            bool swimming = state.Swimming
                ? depth > SimConstants.SwimExitDepth
                : depth >= SimConstants.SwimEnterDepth;
            next.Swimming = swimming;

            Vector3 rawVelocity;
            if (swimming)
            {
                // surfaceY is only read here when swimming, and swimming needs depth of at least
                // 0.9, which only water gives.
                rawVelocity = SwimVelocity(in state, in input, dt, surfaceY, feetY);
            }
            else if (state.LeapTicks > 0 && !state.OnGround)
            {
                // A leap carries its line. No steering, full gravity, and
                // coyote can't be spent mid-air on a free "second jump".
                rawVelocity = LeapVelocity(in state, in input, dt,
                    out next.CoyoteRemaining, out next.JumpBufferRemaining);
            }
            else
            {
                // On a wall the slope check can zero our speed with no way
                // past. Name the wall's gradient so the ground step can push us
                // back off it.
                Vector2 wallGradient = state.OnGround
                    ? collision.SupportGradientAt(
                        state.Position.X, state.Position.Z, feetY)
                    : Vector2.Zero;

                // The gradient's squared length above 1 is what GroundVelocity counts as a wall;
                // flatter ground steers as normal.
                rawVelocity = GroundVelocity(
                    in state, in input, dt, wallGradient,
                    out next.CoyoteRemaining, out next.JumpBufferRemaining);
            }

            // Per-axis collision so we slide along walls.
            float newXraw = state.Position.X + rawVelocity.X * dt;
            float newZraw = state.Position.Z + rawVelocity.Z * dt;
            // Horizontal is settled before vertical so the support and ceiling checks below are
            // made at the position we actually end up at.
            collision.ResolveHorizontal(
                state.Position.X, state.Position.Z, ref newXraw, ref newZraw, feetY, body);

            // Swimming skips both limits: in water the floor only stops sinking, and climbing out
            // is up to buoyancy.
            if (!swimming)
            {
                // The pass above may slide us into a straight path that climbs
                // beyond the limit — refuse it too, axis by axis, so walking up a
                // wall is impossible rather than merely made uncomfortable.
                if (state.OnGround)
                {
                    // On foot the climb is judged against the floor we left, with at most one unit
                    // of rise per unit moved.
                    LimitBySlope(collision, state.Position.X, state.Position.Z, feetY,
                        ref newXraw, ref newZraw);
                }
                else
                {
                    // In the air there is no floor to start from, so only the landing height
                    // counts, at most 0.5 above the feet.
                    LimitByStep(collision, state.Position.X, state.Position.Z, feetY,
                        ref newXraw, ref newZraw);
                }
            }

            // Vertical.
            float newY = state.Position.Y + rawVelocity.Y * dt;
            // Support is measured along the whole path, not just at its end, using the feet height
            // from the start of the tick.
            float support = collision.SupportHeightAlong(
                state.Position.X, state.Position.Z, newXraw, newZraw, feetY);
            bool bumpedHead = false;
            if (rawVelocity.Y > 0f)
            {
                // The 0.01 gap keeps the head just under the ceiling rather than touching it, so
                // the next tick doesn't start inside it.
                float headroom = collision.CeilingHeightAt(
                    newXraw, newZraw, feetY + body.Height) - body.Height - SimConstants.CeilingClearance;
                if (newY > headroom)
                {
                    newY = headroom;
                    // Upward speed is dropped so the jump doesn't keep pushing into the ceiling on
                    // later ticks.
                    rawVelocity = new Vector3(rawVelocity.X, 0f, rawVelocity.Z);
                    bumpedHead = true;
                }
            }

            if (swimming)
            {
                // Buoyant: the floor still holds us, but there's nothing "on ground".
                if (newY <= support)
                {
                    newY = support;
                    if (rawVelocity.Y < 0f)
                        rawVelocity = new Vector3(rawVelocity.X, 0f, rawVelocity.Z);
                }
                // Coyote time and jump buffer are cleared so a jump can't be held over from the
                // water and fire on the first tick ashore.
                next.OnGround = false;
                next.CoyoteRemaining = 0;
                next.JumpBufferRemaining = 0;
            }
            else
            {
                // Any landing zeroes vertical speed, so a fall's speed isn't carried into the next
                // jump check.
                if (newY <= support)
                {
                    newY = support;
                    rawVelocity = new Vector3(rawVelocity.X, 0f, rawVelocity.Z);
                    next.OnGround = true;
                }
                else if (state.OnGround && !bumpedHead
                    && rawVelocity.Y <= 0f && newY - support <= SimConstants.StepHeight)
                {
                    // We walked onto ground that drops away within a step
                    // below us — a step down. Stay glued to it rather than start
                    // a fall.
                    newY = support;
                    rawVelocity = new Vector3(rawVelocity.X, 0f, rawVelocity.Z);
                    next.OnGround = true;
                }
                else
                {
                    // Leaving ground here keeps the coyote value GroundVelocity set, and it counts
                    // down from the next tick.
                    next.OnGround = false;
                }
            }

            // A leap counts down one tick per Step while it is airborne.
            if (state.LeapTicks > 0)
            {
                // Whichever comes first, landing or water, ends the leap at once, even with ticks
                // left.
                if (next.OnGround || swimming)
                {
                    next.LeapTicks = 0;

                    // Landing from a leap drops its horizontal speed.
                    // Buoyancy is the one other thing that ends a leap, and it
                    // keeps its speed.
                    if (next.OnGround && !state.OnGround)
                        rawVelocity = new Vector3(0f, rawVelocity.Y, 0f);
                }
                else
                {
                    // Counting down to zero mid-air hands control back to normal ground steering
                    // and gravity while still falling.
                    next.LeapTicks = (byte)(state.LeapTicks - 1);
                }
            }

            next.Position = new Vector3(newXraw, newY, newZraw);
            next.Velocity = rawVelocity;
            // Yaw is copied straight from the input with no smoothing, so both peers agree on it.
            next.Yaw = input.Yaw;
            next.BreathTicks = Breathe(
                state.BreathTicks, inWater, surfaceY, feetY, body.Height);
            return next;
        }

        private static Vector3 Wish(in InputCommand input)
        {
            Vector3 wish = input.MoveVector;
            // The scale applies to the whole vector, so a diagonal backpedal is slowed on its
            // sideways part too.
            if (wish.Z < 0f) wish *= SimConstants.BackpedalScale; // backpedal penalty
            return wish;
        }

        private static Vector3 GroundVelocity(
            in CharacterState state, in InputCommand input, float dt, Vector2 groundGradient,
            out byte coyoteNext, out byte jumpBufferNext)
        {
            // Squared length above 1 means the ground rises faster than one unit per unit of
            // distance, the same limit IsClimbable uses.
            bool walled = groundGradient.LengthSquared() > SimConstants.MaxSlopeRatio * SimConstants.MaxSlopeRatio;
            var horizontal = new Vector3(state.Velocity.X, 0f, state.Velocity.Z);
            Vector3 wishHorizontal;
            float accel;
            if (walled)
            {
                // Back down the slope: the way off is decided by the reported
                // gradient alone. Our own velocity has no say in which side of
                // the wall we leave by, and at a standstill it has none.
                Vector2 outward = -Vector2.Normalize(groundGradient);
                wishHorizontal = new Vector3(outward.X, 0f, outward.Y) * SimConstants.MaxSlideSpeed;
                accel = 22f;
            }
            else
            {
                Vector3 wish = Wish(in input);
                Vector3 worldWish = RotateToWorld(wish, input.YawRadians);
                wishHorizontal = worldWish * SimConstants.MoveSpeed;
                // Turning is quicker than stopping, 45 against 30 per second squared; at 0.05s a
                // tick that is 2.25 against 1.5 m/s per tick.
                accel = worldWish.LengthSquared() > 0f ? SimConstants.Acceleration : SimConstants.Friction;
            }
            horizontal = MoveTowards(horizontal, wishHorizontal, accel * dt);

            float vy = state.Velocity.Y;
            bool jumpHeld = input.Has(InputButtons.Jump);
            // A wall denies the jump even with coyote time left, so you can't jump your way up it.
            bool canJump = !walled && (state.OnGround || state.CoyoteRemaining > 0);
            bool wantsJump = jumpHeld || state.JumpBufferRemaining > 0;

            byte newCoyote;
            if (state.OnGround && !walled)
                newCoyote = SimConstants.CoyoteTicks; // 0.15s
            else
                newCoyote = Decay(state.CoyoteRemaining);
            // A press is remembered for four ticks, so at 0.05s a jump tapped 0.2s before landing
            // still fires.
            byte newBuffer = jumpHeld ? (byte)SimConstants.JumpBufferTicks : Decay(state.JumpBufferRemaining);
            if (canJump && wantsJump)
            {
                vy = SimConstants.JumpSpeed; // ~1.25m jump with 22 m/s² gravity
                newCoyote = 0;
                newBuffer = 0;
            }
            else if (state.OnGround)
            {
                // Standing on ground: no gravity builds up while we are held there.
                vy = 0f;
            }
            else
            {
                // 22 per second squared times 0.05s takes 1.1 m/s off each tick; 7.5 m/s up
                // reaches about 1.28m.
                vy -= SimConstants.Gravity * dt;
            }
            coyoteNext = newCoyote;
            jumpBufferNext = newBuffer;
            return new Vector3(horizontal.X, vy, horizontal.Z);
        }

        /// <summary>
        /// A leap coasts on the line it took off with. No control, full
        /// gravity — the arc is the ability's, not the player's to amend.
        /// </summary>
        private static Vector3 LeapVelocity(
            in CharacterState state, in InputCommand input, float dt,
            out byte coyoteNext, out byte jumpBufferNext)
        {
            // A leap is not walking off a ledge, so it grants no coyote time and
            // no free second jump mid-air.
            //
            // A buffered jump still tracks the key, so a press on the way down is
            // remembered the same way it is on foot.
            coyoteNext = 0;
            jumpBufferNext = input.Has(InputButtons.Jump) ? (byte)SimConstants.JumpBufferTicks : Decay(state.JumpBufferRemaining);
            return new Vector3(state.Velocity.X, state.Velocity.Y - SimConstants.Gravity * dt, state.Velocity.Z);
        }

        private static Vector3 SwimVelocity(
            in CharacterState state, in InputCommand input, float dt,
            float surfaceY, float feetY)
        {
            Vector3 wish = Wish(in input);

            // Forward is where you look, pitch included.
            float pitch = input.PitchRadians;
            float sinPitch = MathF.Sin(pitch);
            float cosPitch = MathF.Cos(pitch);
            // With a positive pitch (the camera looking down), forward gets a downward part: at 90
            // degrees, Z input moves straight down and adds no Z at all.
            Vector3 water = new Vector3(wish.X, -wish.Z * sinPitch, wish.Z * cosPitch);

            Vector3 world = RotateToWorld(water, input.YawRadians);

            // Ascend and Descend move straight up and down.
            float vertical = (input.Has(InputButtons.Ascend) ? 1f : 0f)
                           - (input.Has(InputButtons.Descend) ? 1f : 0f);
            // Capped after adding Ascend, so forward and up together go no faster than either one
            // alone.
            world = ClampLength(new Vector3(world.X, world.Y + vertical, world.Z), 1f);

            // Top swimming speed: 5.3 m/s.
            Vector3 target = world * SimConstants.SwimSpeed;

            // Hold the feet about 1.4m under the surface: sink when you've drifted
            // high, rise when you've drifted low, capped so it never yanks you.
            float towardSurface = (surfaceY - SimConstants.SwimFloatDepth - feetY) * SimConstants.BuoyancyRate;
            // Ten times the 3 gain is 30, so the vertical pull stays within one metre per second
            // wherever you are in the water.
            target.Y += Math.Max(-SimConstants.MaxBuoyancySpeed, Math.Min(SimConstants.MaxBuoyancySpeed, towardSurface));
            target = ClampLength(target, SimConstants.SwimSpeed);

            // Water's drag: swimming accelerates at one rate, and letting go
            // glides to a stop more slowly.
            float accel = world.LengthSquared() > 0f ? SimConstants.SwimAcceleration : SimConstants.SwimFriction;
            return MoveTowards(state.Velocity, target, accel * dt);
        }

        /// <summary>
        /// Breath ticks down while the head is under the surface, and recovers
        /// slowly any time it isn't.
        /// </summary>
        private static ushort Breathe(
            ushort breath, bool inWater, float surfaceY, float feetY, float height)
        {
            // The head counts as under once the surface is at or above feetY plus the body height.
            if (inWater && surfaceY >= feetY + height)
            {
                // Stays at zero; running out of breath is left to whoever reads BreathTicks.
                return breath <= 0 ? (ushort)0 : (ushort)(breath - 1);
            }

            int recovered = breath + SimConstants.BreathRefillPerTick;
            // Four per tick to go up, one per tick to go down, to a maximum of 1200: that is 300
            // ticks, 15 seconds, to refill from empty.
            return recovered >= SimConstants.MaxBreathTicks ? (ushort)SimConstants.MaxBreathTicks : (ushort)recovered;
        }

        private static Vector3 RotateToWorld(Vector3 local, float yaw)
        {
            float s = MathF.Sin(yaw);
            float c = MathF.Cos(yaw);
            // Yaw 0 maps local Z to world Z, so forward means +Z when unturned.
            float worldX = local.X * c + local.Z * s;
            float worldZ = -local.X * s + local.Z * c;
            return new Vector3(worldX, local.Y, worldZ);
        }

        private static Vector3 ClampLength(Vector3 v, float max)
        {
            float len = v.LengthSquared();
            if (len <= max * max) return v;
            return v / MathF.Sqrt(len) * max;
        }

        private static byte Decay(byte ticks) => ticks <= 0 ? (byte)0 : (byte)(ticks - 1);

        /// <summary>
        /// Takes the horizontal push if the climb from the floor under us is no
        /// steeper than one unit of rise per unit moved.
        ///
        /// All of it first, not per axis: only if the whole push is too steep is
        /// each axis tried on its own, and if neither is climbable the push is
        /// zeroed.
        /// </summary>
        private static void LimitBySlope(CollisionWorld collision,
            float fromX, float fromZ, float feetY, ref float x, ref float z)
        {
            float here = collision.SupportHeightAt(fromX, fromZ, feetY);
            // The first check tests the whole move, which may be steep as a whole even when one
            // axis alone is fine.
            if (IsClimbable(collision, fromX, fromZ, here, feetY, x, z)) return;

            // The whole push dies on a wall; one of its components may not. Only
            // a move fit to follow as it is stands — blocking may have slid it
            // along that wall, and that too can go straight up it.
            if (IsClimbable(collision, fromX, fromZ, here, feetY, x, fromZ))
            {
                // X is tried before Z, so on an even split the slide runs along X.
                z = fromZ;
                return;
            }

            if (IsClimbable(collision, fromX, fromZ, here, feetY, fromX, z))
            {
                x = fromX;
                return;
            }

            x = fromX;
            z = fromZ;
        }

        /// <summary>
        /// Takes the horizontal push if it lands us on no more than a step up.
        ///
        /// Unlike <see cref="LimitBySlope"/> this is absolute rather than relative
        /// to where the move began: a leap arrives at its destination carrying the
        /// height it started from, and refusing the climb because of that would say
        /// the ability could never climb a step at all.
        /// </summary>
        private static void LimitByStep(CollisionWorld collision,
            float fromX, float fromZ, float feetY, ref float x, ref float z)
        {
            float limit = feetY + SimConstants.StepHeight;

            // The height is measured at the target using the start feet, so one tick can't carry
            // more than 0.5 of climb in.
            if (collision.SupportHeightAt(x, z, feetY) <= limit) return;

            // Otherwise try each axis on its own, X first.
            if (collision.SupportHeightAt(x, fromZ, feetY) <= limit)
            {
                z = fromZ;
                return;
            }

            if (collision.SupportHeightAt(fromX, z, feetY) <= limit)
            {
                x = fromX;
                return;
            }

            x = fromX;
            z = fromZ;
        }

        private static bool IsClimbable(CollisionWorld collision,
            float fromX, float fromZ, float here, float feetY, float toX, float toZ)
        {
            float dx = toX - fromX;
            float dz = toZ - fromZ;
            float stepped = MathF.Sqrt(dx * dx + dz * dz);

            // Standing still climbs nothing.
            if (stepped <= 0f) return true;

            float rise = collision.SupportHeightAt(toX, toZ, feetY) - here;
            // The slope limit is 1, which is 45 degrees.
            return rise <= SimConstants.MaxSlopeRatio * stepped;
        }

        /// <summary>
        /// Replays a slice of the input log from a known state, using the SAME
        /// Movement.Step the client ran. This is the whole of server
        /// reconciliation: because both peers run this one function,
        /// the server can accept an older authoritative state and still produce
        /// the same predicted result by replaying the inputs since.
        ///
        /// <paramref name="startIndex"/> lets the client replay only the commands
        /// it had not yet seen confirmed, without scanning from the beginning.
        /// </summary>
        public static CharacterState Replay(
            CharacterState state,
            System.Collections.Generic.IReadOnlyList<InputCommand> inputs,
            int startIndex,
            int count,
            CollisionWorld collision,
            in BodySize body)
        {
            if (inputs == null) throw new System.ArgumentNullException(nameof(inputs));
            // startIndex + count could overflow for very large values; valid counts from a list
            // are far below that.
            if (startIndex < 0 || count < 0 || startIndex + count > inputs.Count)
                throw new System.ArgumentOutOfRangeException(nameof(count));

            for (int k = 0; k < count; k++)
            {
                var input = inputs[startIndex + k];
                // The tick is fixed at 0.05s and ignores wall clock, which is what makes a replay
                // come out the same on both peers.
                state = Step(in state, in input, SimConstants.TickDelta, collision, in body);
            }
            return state;
        }

        /// <summary>Replays an entire log slice. Convenience over the overload above.</summary>
        public static CharacterState Replay(
            CharacterState state,
            System.Collections.Generic.IReadOnlyList<InputCommand> inputs,
            CollisionWorld collision,
            in BodySize body)
            => Replay(state, inputs, 0, inputs?.Count ?? 0, collision, in body);

        private static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 delta = target - current;
            float sq = delta.LengthSquared();
            // Once within one tick's reach it snaps to the target, so the speed lands exactly and
            // doesn't overshoot.
            if (sq <= maxDelta * maxDelta || sq == 0f) return target;
            return current + delta / MathF.Sqrt(sq) * maxDelta;
        }
    }
}
