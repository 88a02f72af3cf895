using System;
using System.IO;
using System.Numerics;
using GameCore;

namespace WorldBake;

/// <summary>
/// Bakes the small world the game ships with into <c>world.collision</c> (CollisionData's binary
/// format): the ground, a lake, the world's bounds, the player spawn, and the placements whose
/// ids <c>Content/defs.server</c> and <c>StreamingAssets/defs.client</c> define. Run from the
/// repository root: <c>dotnet run --project tools/WorldBake [-- &lt;output path&gt;]</c>.
/// </summary>
public static class Program
{
    private const float LakeX = 30f, LakeZ = 0f, LakeRadius = 10f;

    public static void Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : Path.Combine("GameClient", "Assets", "StreamingAssets", "world.collision");
        WorldContent content = Build();
        using (FileStream file = File.Create(path)) CollisionData.Write(file, content);
        Console.WriteLine($"Wrote {path}: hash {content.ContentHash:x16}.");
    }

    public static WorldContent Build()
    {
        // Flat ground at 0 over 128 m, 2 m a sample, with a basin 2.5 m deep under the lake.
        const int size = 65;
        const float cell = 2f, origin = -64f;
        var heights = new float[size * size];
        for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
                heights[z * size + x] = Vector2.Distance(new Vector2(origin + x * cell, origin + z * cell),
                    new Vector2(LakeX, LakeZ)) < LakeRadius ? -2.5f : 0f;

        var house = new CollisionVolume { Shape = VolumeShape.Box, Center = new Vector3(0f, 1.5f, 17f), HalfX = 4f, HalfY = 1.5f, HalfZ = 3f };
        var lake = new CollisionVolume { Shape = VolumeShape.Cylinder, Center = new Vector3(LakeX, -1.375f, LakeZ), HalfX = LakeRadius, HalfY = 1.125f };
        var collision = new CollisionWorld(new Heightmap(origin, origin, cell, size, size, heights), new[] { house }, new[] { lake });

        var interactables = new InteractableSet(new[]
        {
            Place(201, 19f, 0f, 4f),     // 1: perch shoal, on the lake's west shore
            Place(202, -4f, -14f, 2f),   // 2: berry bush
            Place(203, -24f, 0f, 2f),    // 3-5: copper rocks, three spots of one ore field
            Place(203, -26f, 5f, 2f),
            Place(203, -21f, 5f, 2f),
            Place(205, -10f, 10f, 2.5f), // 6: anvil
            Place(206, 16f, -8f, 3f),    // 7: fish market crate, the collection point
            Place(207, 8f, 17f, 2f),     // 8: cellar door, east of the elder's house
        });
        var spawners = new EntitySpawnerSet(new[]
        {
            Spawn(301, 6f, 4f, 1f, 1, 0),   // shopkeeper
            Spawn(302, -6f, 4f, 1f, 1, 0),  // banker
            Spawn(304, 6f, -4f, 1f, 1, 0),  // tailor
            Spawn(305, -6f, -4f, 1f, 1, 0), // outfitter
            Spawn(306, 0f, 11f, 1f, 1, 0),  // elder, before his house
            Spawn(307, 0f, -40f, 6f, 3, 1), // wolves of camp 1
        });
        var den = new CollisionVolume { Shape = VolumeShape.Cylinder, Center = new Vector3(0f, 0f, -40f), HalfX = 10f, HalfY = 2f };
        var camps = new CampSet(new[] { new CampArea(new[] { den }, new CampChestSpot(308, new Vector3(0f, 0f, -45f), 0)) });
        var bounds = new[] { new CollisionVolume { Shape = VolumeShape.Box, Center = Vector3.Zero, HalfX = 60f, HalfY = 50f, HalfZ = 60f } };
        return new WorldContent(collision, interactables, spawners, Vector3.Zero, bounds, camps,
            new[] { new FishCover(LakeX + 3f, LakeZ + 3f, 3f) });
    }

    private static Interactable Place(int defId, float x, float z, float radius) =>
        new Interactable { DefId = defId, Position = new Vector3(x, 0f, z), Radius = radius };

    private static EntitySpawner Spawn(int defId, float x, float z, float radius, int count, int camp) =>
        new EntitySpawner { DefId = defId, Position = new Vector3(x, 0f, z), Radius = radius, Count = count, Camp = camp };
}
