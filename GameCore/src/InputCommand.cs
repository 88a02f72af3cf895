using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// One frame of player input: the unit of client to server traffic.
///
/// Every field is a fixed-size quantised value, so client and server read
/// the same command identically.
/// </summary>
public struct InputCommand
{
    // Move axes resolve to 1 / 127 and angles to 360 / 65536 degrees.
    private const float AxisScale = 1f / 127f;
    /// <summary>
    /// One full turn in radians; angles are stored as fractions of this.
    /// </summary>
    private const float TwoPi = (float)(2 * Math.PI);

    /// <summary>Radians per Yaw or Pitch unit.</summary>
    public const float YawToRadians = TwoPi / 65536f;

    /// <summary>Client-chosen command number.</summary>
    public uint Sequence;

    /// <summary>Sideways push in camera-relative space, right is positive.</summary>
    public sbyte MoveX;

    /// <summary>Forward push in camera-relative space, toward where the
    /// camera is pointing.</summary>
    public sbyte MoveZ;

    /// <summary>The orbit camera's yaw, in units of 360 / 65536 degrees.</summary>
    public ushort Yaw;

    /// <summary>The orbit camera's pitch, in the same units as Yaw.</summary>
    public ushort Pitch;

    /// <summary>
    /// A flag set; test individual buttons with Has.
    /// </summary>
    public InputButtons Buttons;

    public static InputCommand Create(
        uint sequence,
        float moveX,
        float moveZ,
        float yawRadians,
        float pitchRadians,
        InputButtons buttons) =>
        new()
        {
            Sequence = sequence,
            MoveX = QuantizeAxis(moveX),
            MoveZ = QuantizeAxis(moveZ),
            Yaw = QuantizeAngle(yawRadians),
            Pitch = QuantizeAngle(pitchRadians),
            Buttons = buttons,
        };

    /// <summary>The desired move vector, unit length or shorter.</summary>
    public Vector3 MoveVector
    {
        get
        {
            // Each axis maps -127..127 back to about -1..1, so full diagonal input gives a length
            // near 1.41 before the clamp.
            Vector3 v = new Vector3(MoveX * AxisScale, 0, MoveZ * AxisScale);
            float lengthSqr = v.LengthSquared();
            // Only vectors longer than one are normalised; shorter ones keep their analogue
            // magnitude.
            if (lengthSqr > 1f)
            {
                v /= MathF.Sqrt(lengthSqr);
            }
            return v;
        }
    }

    public float YawRadians => Yaw * YawToRadians;
    public float PitchRadians => Pitch * YawToRadians;

    public bool Has(InputButtons button) => (Buttons & button) != 0;

    private static sbyte QuantizeAxis(float value)
    {
        // Clamping first keeps value * 127 inside the sbyte range, so the cast cannot wrap.
        if (value < -1f)
        {
            value = -1f;
        }
        else if (value > 1f)
        {
            value = 1f;
        }
        // Rounds to nearest: 0.5 becomes 64, -1 becomes -127; -128 is never produced.
        return (sbyte)MathF.Round(value * 127f);
    }

    /// <summary>
    /// Wraps the angle into one turn and scales it to the 16-bit range.
    /// </summary>
    public static ushort QuantizeAngle(float radians)
    {
        // Floor rather than remainder keeps negative angles positive: -π/2 becomes 0.75 of a turn,
        // or 49152.
        float wrapped = radians / TwoPi;
        wrapped -= MathF.Floor(wrapped);
        // wrapped is below 1 after the floor, so the product stays under 65536 except where float
        // rounding reaches exactly 1.
        return (ushort)(wrapped * 65536f);
    }
}
