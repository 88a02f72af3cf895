/*
 * Immutable collision dimensions, checked at construction; Player carries the player's radius and
 * height from SimConstants.
 */
using System;
using System.Numerics;
namespace GameCore;
public readonly struct BodySize
{
	public readonly float Radius;
	public readonly float Height;
	public static readonly BodySize Player = new BodySize(SimConstants.PlayerRadius, SimConstants.PlayerHeight);
	public BodySize(float radius, float height)
	{
		// The negated form also rejects NaN, because any comparison with NaN is false.
		if (!(radius > 0f))
		{
			throw new ArgumentOutOfRangeException("radius", "A body needs a positive radius. Zero is a thing that fits through walls.");
		}
		if (!(height > 0f))
		{
			throw new ArgumentOutOfRangeException("height", "A body needs a positive height. Zero is a thing with its head at its feet.");
		}
		Radius = radius;
		Height = height;
	}
}
