/*
 * Per-tick movement state of a character, as a mutable struct. Spawn zeroes velocity and fills
 * breath, and AtOrigin builds a new value on each access. Unplaced is a sentinel position at
 * float.MinValue. IsUnplaced checks only X against -1e30, so any far-negative X counts as
 * unplaced.
 */
using System.Numerics;
namespace GameCore;
public struct CharacterState
{
	public Vector3 Position;
	public Vector3 Velocity;
	public ushort Yaw;
	public bool OnGround;
	public byte CoyoteRemaining;
	public byte JumpBufferRemaining;
	public bool Swimming;
	public ushort BreathTicks;
	public byte LeapTicks;
	public static CharacterState Spawn(Vector3 position, ushort yaw, bool onGround)
	{
		return new CharacterState
		{
			Position = position,
			Velocity = Vector3.Zero,
			Yaw = yaw,
			OnGround = onGround,
			Swimming = false,
			BreathTicks = SimConstants.MaxBreathTicks
		};
	}
	public static CharacterState AtOrigin => Spawn(new Vector3(0f, 0f, 0f), 0, onGround: true);
	public static Vector3 Unplaced { get; } = new Vector3(float.MinValue, float.MinValue, float.MinValue);
	public static bool IsUnplaced(in Vector3 position)
	{
		return position.X <= -1E+30f;
	}
	/// <summary>
	/// Only position is compared; velocity, yaw and the flags are ignored. Squaring epsilon avoids
	/// a square root.
	/// </summary>
	public bool ApproximatelyEquals(in CharacterState other, float epsilon)
	{
		return Vector3.DistanceSquared(Position, other.Position) <= epsilon * epsilon;
	}
	public override string ToString()
	{
		return $"pos=({Position.X:F3}, {Position.Y:F3}, {Position.Z:F3}) vel=({Velocity.X:F3}, {Velocity.Y:F3}, {Velocity.Z:F3}) ground={OnGround} swim={Swimming} breath={BreathTicks} leap={LeapTicks}";
	}
}
