using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// How fast one figure is moving and which way it is heading, smoothed over
/// recent samples.
/// </summary>
public sealed class Locomotion
{
    /// <summary>
    /// Seconds for an old reading to lose all but 37% of its sway.
    /// </summary>
    public const float SmoothingSeconds = 0.12f;

    /// <summary>
    /// Metres a second below which a figure counts as standing.
    /// </summary>
    public const float MovingSpeed = 0.35f;

    /// <summary>
    /// Metres a second above which a sample is ignored as a jump.
    /// </summary>
    public const float MaxPlausibleSpeed = 24f;

    /// <summary>
    /// Seconds over which a figure swings round toward its destination heading.
    /// </summary>
    public const float TurnSeconds = 0.1f;

    /// <summary>
    /// Past this angle from the resting yaw, travel counts as backwards: 100°.
    /// </summary>
    public const float BackwardsRadians = 1.7453294f;

    /// <summary>
    /// 2π as a float.
    /// </summary>
    private const float Tau = 6.2831855f;

    private Vector3 _previous;
    private bool _seeded;
    private bool _headed;

    /// <summary>
    /// Metres a second, smoothed and kept out of reach of one oversized gap.
    /// </summary>
    public float Speed { get; private set; }

    /// <summary>
    /// At or above <see cref="MovingSpeed"/>.
    /// </summary>
    public bool IsMoving => Speed >= MovingSpeed;

    /// <summary>
    /// The angle a figure is facing as it goes, in radians from +Z toward +X,
    /// used to turn its body.
    /// </summary>
    public float Heading { get; private set; }

    /// <summary>
    /// Whether one heading has come at a figure yet. Until then it has had
    /// nothing to turn from.
    /// </summary>
    public bool HasHeading => _headed;

    /// <summary>
    /// Whether the figure is travelling backwards against its resting yaw.
    /// </summary>
    public bool Reversed { get; private set; }

    /// <summary>
    /// Clears everything measured here, leaving what the next two samples teach.
    /// </summary>
    public void Forget()
    {
        _seeded = false;
        _headed = false;
        _previous = default;
        Speed = 0f;
        Heading = 0f;
        Reversed = false;
    }

    /// <summary>
    /// Teaches the tracker one more sample of a figure's position, measured <paramref name="dt"/>
    /// seconds after the last. A frame that measured nothing moves nothing.
    /// </summary>
    public void Sample(in Vector3 position, float dt)
        => Sample(in position, dt, 0f, holdWhenStill: true, facesAim: false, backing: null);

    public void Sample(in Vector3 position, float dt, float restingYawRadians)
        => Sample(in position, dt, restingYawRadians, holdWhenStill: false, facesAim: false, backing: null);

    public void Sample(in Vector3 position, float dt, float yawRadians, bool facesAim)
        => Sample(in position, dt, yawRadians, holdWhenStill: false, facesAim: facesAim, backing: null);

    public void Sample(in Vector3 position, float dt, float yawRadians, bool facesAim, bool backing)
        => Sample(in position, dt, yawRadians, holdWhenStill: false, facesAim: facesAim, backing: backing);

    private void Sample(
        in Vector3 position, float dt, float restingYawRadians, bool holdWhenStill, bool facesAim, bool? backing)
    {
        if (dt <= 0f) return;

        if (!_seeded)
        {
            _previous = position;
            _seeded = true;
            return;
        }

        var dx = position.X - _previous.X;
        var dz = position.Z - _previous.Z;
        _previous = position;

        // Exponential blend: with a 1/60 s frame, 1 - e^(-0.0167/0.12) ≈ 0.13 of the gap is
        // closed.
        var blend = 1f - MathF.Exp(-dt / SmoothingSeconds);
        var speed = MathF.Sqrt(dx * dx + dz * dz) / dt;
        // An over-fast sample is dropped before it touches Speed, but _previous has already moved,
        // so the next sample measures from the new spot.
        if (speed > MaxPlausibleSpeed) return;
        Speed += (speed - Speed) * blend;

        // The raw speed, not the smoothed one, decides whether the figure is standing.
        if (speed < MovingSpeed)
        {
            // Standing still: hold the heading, or turn back to the resting yaw.
            if (!holdWhenStill) TurnToward(restingYawRadians, dt);
            return;
        }

        // direction of travel
        var travel = MathF.Atan2(dx, dz);

        // The one-argument overload always faces the way of travel and never reports reversing.
        if (holdWhenStill)
        {
            Reversed = false;
            TurnToward(travel, dt);
            return;
        }

        var back = MathF.Abs(WrapAngle(travel - restingYawRadians)) > BackwardsRadians;
        // When the caller says whether it is backing, Reversed changes only if the geometry agrees
        // with it.
        if (!backing.HasValue || backing.Value == back) Reversed = back;

        var destination = facesAim
            ? restingYawRadians
            : (Reversed ? travel + MathF.PI : travel);
        TurnToward(destination, dt);
    }

    /// <summary>
    /// Turns the body toward <paramref name="target"/> over
    /// <see cref="TurnSeconds"/>, taking the near way.
    /// </summary>
    private void TurnToward(float target, float dt)
    {
        if (!_headed)
        {
            // The first heading snaps straight to its target, with no turn from 0.
            Heading = WrapAngle(target);
            _headed = true;
            return;
        }

        // With a 1/60 s frame, 1 - e^(-0.0167/0.1) ≈ 0.15 of the remaining angle is turned.
        var turn = (1f - MathF.Exp(-dt / TurnSeconds));
        Heading = WrapAngle(Heading + ShortestDelta(Heading, target) * turn);
    }

    private static float ShortestDelta(float from, float to)
        => WrapAngle(to - from);

    private static float WrapAngle(float radians)
        => radians - Tau * MathF.Floor((radians + MathF.PI) / Tau);
}
