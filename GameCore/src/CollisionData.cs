using System;
using System.IO;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Binary form of the ground and the collision shapes, so a world is baked once and the game loads
/// the result instead of computing the same answer every launch.
///
/// <para>Keep the field order in this file in step with the reader below. Little-endian throughout.</para>
///
/// <para>Fails closed on a version or magic mismatch -- a stale file is an error, not a hint, and is
/// to be re-baked.</para>
/// </summary>
public static class CollisionData
{
    private const uint Magic = 0x4D49_4C47; // "GLIM"

    /// <summary>The format version this build reads and writes.</summary>
    public const ushort Version = 15;

    /// <summary>A camp's chest placement: position and a yaw.</summary>
    private const int CampChestPlacementBytes = 3 * 4 + 2;

    /// <summary>One span instance: map, position, yaw and scale -- an int32 and seven floats.</summary>
    private const int SpanInstanceBytes = 4 + 7 * 4;

    /// <summary>A span map's header -- origin, cell size, columns, rows and span count.</summary>
    private const int SpanMapHeaderBytes = 3 * 4 + 3 * 4;

    /// <summary>
    /// The largest grid a span map may declare, columns times rows. The bound is there so a corrupt
    /// file cannot drive an allocation of its own.
    /// </summary>
    public const int MaxSpanColumns = 1 << 20;

    /// <summary>
    /// The largest grid a *cave* map may declare. A cave's cells are coarse and its grid can run past
    /// <see cref="MaxSpanColumns"/>; the bound is still only there so a corrupt file declaring 2^31 by
    /// 2^31 columns cannot drive an enormous allocation.
    /// </summary>
    public const int MaxCaveColumns = 1 << 24;

    /// <summary>magic, version.</summary>
    private const int HeaderBytes = sizeof(uint) + sizeof(ushort);

    /// <summary>x, z, radius.</summary>
    private const int FishCoverBytes = 3 * sizeof(float);

    /// <summary>def id, x, y, z, radius.</summary>
    private const int InteractableBytes = sizeof(int) + 4 * sizeof(float);

    /// <summary>def id, x, y, z, radius, count, camp.</summary>
    private const int SpawnerBytes = InteractableBytes + 2 * sizeof(int);

    /// <summary>
    /// Shape, centre, half extents and yaw -- everything every volume is made of, and the header a
    /// prism or a river adds its own records to.
    /// </summary>
    private const int VolumeHeaderBytes = 1 + 4 * sizeof(float) + 3 * sizeof(float);

    /// <summary>A presence flag, then the spawn position.</summary>
    private const int PlayerSpawnBytes = 1 + 3 * sizeof(float);

    /// <summary>One river node: position, surface and half width.</summary>
    private const int RiverNodeBytes = sizeof(float) + sizeof(float) + 2 * sizeof(float);

    /// <summary>Writes the header and then everything the world holds.</summary>
    public static void Write(Stream stream, WorldContent content)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        // The payload is built before anything is written, so a null content throws while the
        // stream is still untouched, and the header and body go out as two writes.
        byte[] payload = WritePayload(content);

        // The header is six bytes: a four-byte magic, then a two-byte version.
        byte[] header = new byte[HeaderBytes];
        int at = 0;
        Protocol.WriteUInt32(header, ref at, Magic);
        Protocol.WriteUInt16(header, ref at, Version);
        stream.Write(header, 0, header.Length);
        stream.Write(payload, 0, payload.Length);
    }

    /// <summary>Reads and validates everything a prepared world ships with: ground, shapes, span maps, interactables, spawners and the rest.</summary>
    public static WorldContent Read(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        // The whole stream is read into memory, so every bounds test below compares an offset
        // against one array length rather than against a stream.
        byte[] all = ReadAllBytes(stream);
        if (all.Length < HeaderBytes)
        {
            throw new InvalidDataException("Collision file is too short to hold a header.");
        }

        int o = 0;
        // Magic comes before version, so a file of another kind is reported as such, not as an old
        // version.
        uint magic = Protocol.ReadUInt32(all, ref o);
        if (magic != Magic)
        {
            throw new InvalidDataException("Not a Glimgoria collision file (bad magic).");
        }

        ushort version = Protocol.ReadUInt16(all, ref o);
        if (version != Version)
        {
            throw new InvalidDataException(
                $"Collision file is version {version}, this build reads version {Version}. Re-bake it.");
        }

        // The order of reads from here down must match the order of writes in WritePayload. They
        // are: heights, volumes, water, span maps, span instances, interactables, spawners, player
        // spawn, world bounds, caves, camps and fish cover. Reordering one side alone shifts every
        // later field.
        float originX = Protocol.ReadSingle(all, ref o);
        float originZ = Protocol.ReadSingle(all, ref o);
        float cellSize = Protocol.ReadSingle(all, ref o);
        int width = Protocol.ReadInt32(all, ref o);
        int depth = Protocol.ReadInt32(all, ref o);

        // Bound the declared dimensions before allocating: a corrupt header must not drive a
        // multi-gigabyte allocation or an integer overflow when computing the cell count.
        const int MaxDimension = 8192;
        // The product is taken in long so that two large int dimensions cannot wrap to a small or
        // negative count. At the cap, 8192 × 8192 is 67,108,864 cells, which still fits in an int
        // and comes to 256 MiB of floats.
        if (width < 1 || depth < 1
            || (long)width * depth > (long)MaxDimension * MaxDimension)
        {
            throw new InvalidDataException(
                $"Collision file declares an implausible {width}x{depth} heightmap.");
        }

        // The heights are stored flat, in the order WritePayload emits them: z outer, x inner.
        float[] heights = new float[width * depth];
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i] = Protocol.ReadSingle(all, ref o);
        }

        CollisionVolume[] volumes = ReadVolumes(all, ref o, "volumes");
        // Only water may hold rivers. Every other volume list reads a river as a corrupt file.
        CollisionVolume[] water = ReadVolumes(all, ref o, "water bodies", riversAllowed: true);
        SpanMap[] maps = ReadSpanMaps(all, ref o, "span", MaxSpanColumns);
        // The span maps are read first, so each instance's map index can be checked against how
        // many maps actually arrived.
        SpanInstance[] instances = ReadSpanInstances(all, ref o, maps.Length);
        Interactable[] interactables = ReadInteractables(all, ref o);
        EntitySpawner[] spawners = ReadSpawners(all, ref o);
        Vector3? playerSpawn = ReadPlayerSpawn(all, ref o);
        CollisionVolume[] bounds = ReadVolumes(all, ref o, "world bounds");
        // Caves share the span map format but get the larger cell bound, MaxCaveColumns, because
        // their grids are coarser and wider.
        SpanMap[] caves = ReadSpanMaps(all, ref o, "cave", MaxCaveColumns);
        CampArea[] camps = ReadCamps(all, ref o);
        FishCover[] fishCover = ReadFishCovers(all, ref o);

        return new WorldContent(
            new CollisionWorld(
                new Heightmap(originX, originZ, cellSize, width, depth, heights),
                volumes, water, maps, instances, caves),
            new InteractableSet(interactables),
            new EntitySpawnerSet(spawners),
            playerSpawn,
            bounds,
            new CampSet(camps),
            fishCover);
    }

    private static FishCover[] ReadFishCovers(byte[] all, ref int o)
    {
        if (o + sizeof(int) > all.Length)
        {
            throw new InvalidDataException("Collision file ends before its fish cover.");
        }

        int count = Protocol.ReadInt32(all, ref o);
        // Each entry is three floats; testing a shortfall against both bounds first is what stops a
        // corrupt count driving an allocation of its own.
        if (count < 0 || o + (long)count * FishCoverBytes > all.Length)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} fish covers it does not contain.");
        }

        var covers = new FishCover[count];
        for (int i = 0; i < count; i++)
        {
            float x = Protocol.ReadSingle(all, ref o);
            float z = Protocol.ReadSingle(all, ref o);
            float radius = Protocol.ReadSingle(all, ref o);
            // A corrupt disc is a corrupt file, and says so.
            if (float.IsNaN(x) || float.IsInfinity(x)
                || float.IsNaN(z) || float.IsInfinity(z)
                || !(radius > 0f) || float.IsInfinity(radius))
            {
                throw new InvalidDataException(
                    $"Fish cover {i + 1} in the collision file is unusable.");
            }
            covers[i] = new FishCover(x, z, radius);
        }
        return covers;
    }

    private static CampArea[] ReadCamps(byte[] all, ref int o)
    {
        if (o + sizeof(int) > all.Length)
        {
            throw new InvalidDataException("Collision file ends before its camps.");
        }

        int count = Protocol.ReadInt32(all, ref o);
        // Each camp is at least its shape count; testing a shortfall against both bounds first is
        // what stops a corrupt count driving an allocation of its own.
        if (count < 0 || o + (long)count * sizeof(int) > all.Length)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} camps it does not contain.");
        }

        var camps = new CampArea[count];
        for (int i = 0; i < count; i++)
        {
            CollisionVolume[] shapes = ReadVolumes(all, ref o, "camp area");

            // A chest def id of zero is a camp without a chest.
            if (o + sizeof(int) > all.Length)
            {
                throw new InvalidDataException("Collision file ends before camp " + (i + 1) + "'s chest.");
            }
            CampChestSpot chest = CampChestSpot.None;
            int chestDef = Protocol.ReadInt32(all, ref o);
            if (chestDef != 0)
            {
                // A negative id is treated as corrupt, not as "no chest".
                if (chestDef < 0 || o + CampChestPlacementBytes > all.Length)
                {
                    throw new InvalidDataException(
                        $"Camp {i + 1} in the collision file has a chest it does not contain.");
                }
                var position = new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
                ushort yaw = Protocol.ReadUInt16(all, ref o);
                chest = new CampChestSpot(chestDef, position, yaw);
            }

            // Any ArgumentException from the CampArea constructor is rewrapped, so callers see
            // InvalidDataException for every bad file.
            try
            {
                camps[i] = new CampArea(shapes, chest);
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException(
                    $"Camp {i + 1} in the collision file is unusable: {error.Message}");
            }
        }
        return camps;
    }

    private static SpanMap[] ReadSpanMaps(byte[] all, ref int o, string what, int maxCells)
    {
        int count = Protocol.ReadInt32(all, ref o);
        // Each one is at least a header; testing the count against what the file can hold before
        // reserving room for it is what stops a corrupt count driving an allocation of its own.
        if (count < 0 || (long)count * SpanMapHeaderBytes > all.Length - o)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} {what} maps, which cannot fit.");
        }

        var maps = new SpanMap[count];
        for (int i = 0; i < count; i++)
        {
            float originX = Protocol.ReadSingle(all, ref o);
            float originZ = Protocol.ReadSingle(all, ref o);
            float cellSize = Protocol.ReadSingle(all, ref o);
            int columns = Protocol.ReadInt32(all, ref o);
            int rows = Protocol.ReadInt32(all, ref o);
            int spans = Protocol.ReadInt32(all, ref o);

            // cells is capped by maxCells, which is at most 2^24, so the `columns * rows` product
            // below cannot overflow an int.
            if (columns < 1 || rows < 1 || (long)columns * rows > maxCells)
            {
                throw new InvalidDataException(
                    $"{Capitalise(what)} map {i} declares an implausible {columns}x{rows} grid.");
            }
            // NaN fails the positive test as well as zero and negative.
            if (!(cellSize > 0f))
            {
                throw new InvalidDataException($"{Capitalise(what)} map {i} has a cell size of {cellSize}.");
            }

            // cells is the number of columns in the sense used below: one entry per grid cell,
            // each holding up to eight spans.
            int cells = columns * rows;
            // Every span costs eight bytes and a column costs two, so checking the spans against what
            // can remain after the offset table rejects a corrupt count before allocating for it.
            if (spans < 0 || spans > cells * 8L || cells * 2L + spans * 8L > all.Length - o)
            {
                throw new InvalidDataException(
                    $"{Capitalise(what)} map {i} declares {spans} spans over {cells} columns, which cannot fit.");
            }

            // Read the per-column counts into offsets, checking as the running total goes: the whole
            // thing must add up to exactly the spans the header declared, and no column may claim more
            // than eight.
            var offsets = new int[cells + 1];
            int running = 0;
            for (int column = 0; column < cells; column++)
            {
                offsets[column] = running;
                int width = Protocol.ReadUInt16(all, ref o);
                if (width > 8)
                {
                    throw new InvalidDataException(
                        $"{Capitalise(what)} map {i} column {column} claims {width} spans; 8 is the most.");
                }
                running += width;
            }
            offsets[cells] = running;

            // The declared span total must match the per-column sum exactly, or offsets would
            // index past values or leave spans unread.
            if (running != spans)
            {
                throw new InvalidDataException(
                    $"{Capitalise(what)} map {i} counted {running} spans across its columns but declared {spans}.");
            }

            var values = new SolidSpan[spans];
            for (int s = 0; s < spans; s++)
            {
                float bottom = Protocol.ReadSingle(all, ref o);
                float top = Protocol.ReadSingle(all, ref o);
                // bottom must be finite. top may not be NaN and may not lie below bottom, so a
                // zero-height span passes.
                if (float.IsNaN(bottom) || float.IsInfinity(bottom) || float.IsNaN(top) || top < bottom)
                {
                    throw new InvalidDataException(
                        $"{Capitalise(what)} map {i} span {s} runs from {bottom} to {top}, which is not a span.");
                }
                values[s] = new SolidSpan(bottom, top);
            }

            maps[i] = new SpanMap(originX, originZ, cellSize, columns, rows, offsets, values);
        }

        return maps;
    }

    private static string Capitalise(string what)
    {
        // This assumes a non-empty label. Every caller passes a fixed non-empty word.
        return char.ToUpperInvariant(what[0]) + what.Substring(1);
    }

    private static SpanInstance[] ReadSpanInstances(byte[] all, ref int o, int mapCount)
    {
        int count = Protocol.ReadInt32(all, ref o);
        // Each instance is a fixed 32 bytes: an int32 map index and seven floats.
        if (count < 0 || (long)count * SpanInstanceBytes > all.Length - o)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} span instances, which cannot fit.");
        }

        var instances = new SpanInstance[count];
        for (int i = 0; i < instances.Length; i++)
        {
            int map = Protocol.ReadInt32(all, ref o);
            // The map index must name a span map in this file. Caves are not counted here.
            if (map < 0 || map >= mapCount)
            {
                throw new InvalidDataException(
                    $"Span instance {i} names map {map}, and the file holds {mapCount}.");
            }

            // The argument order is position, yaw, then scale, matching the write order.
            instances[i] = new SpanInstance(
                map,
                new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o)),
                Protocol.ReadSingle(all, ref o),
                new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o)));
        }

        return instances;
    }

    private static CollisionVolume[] ReadVolumes(
        byte[] all, ref int o, string what, bool riversAllowed = false)
    {
        int count = Protocol.ReadInt32(all, ref o);
        // Each volume costs at least its fixed header; testing the count against that before reserving
        // room for the array is what stops a corrupt count driving an allocation of its own.
        if (count < 0 || (long)count * VolumeHeaderBytes > all.Length - o)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} {what} it does not contain.");
        }

        var volumes = new CollisionVolume[count];
        for (int i = 0; i < count; i++)
        {
            // The header is every volume's floor: a shape, a centre, three sizes and a spin. Testing the
            // bytes left covers the fields read unconditionally; a prism's footprint or a river's nodes
            // follow and are checked below, where their own count has arrived.
            if (o + VolumeHeaderBytes > all.Length)
            {
                throw new InvalidDataException("Collision file ends part way through its " + what + ".");
            }

            ref CollisionVolume volume = ref volumes[i];

            // The shape byte is cast without a range test. Any value other than Prism or River
            // reads as a bare header with no trailing records.
            volume.Shape = (VolumeShape)all[o++];
            volumes[i].Center = new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
            volumes[i].HalfX = Protocol.ReadSingle(all, ref o);
            volumes[i].HalfY = Protocol.ReadSingle(all, ref o);
            volumes[i].HalfZ = Protocol.ReadSingle(all, ref o);
            volumes[i].YawRadians = Protocol.ReadSingle(all, ref o);

            if (volumes[i].Shape == VolumeShape.Prism)
            {
                volumes[i].Footprint = ReadFootprint(all, ref o, what);
            }
            else if (volumes[i].Shape == VolumeShape.River)
            {
                if (!riversAllowed)
                {
                    throw new InvalidDataException(
                        "Collision file has a river among its " + what + ". A river is water and nothing else. Re-bake it.");
                }
                volumes[i].Nodes = ReadRiverNodes(all, ref o, what);
            }
        }

        return volumes;
    }

    /// <summary>A river's nodes: a <c>uint16</c> count, then each node's position, surface and half width.</summary>
    private static RiverNode[] ReadRiverNodes(byte[] all, ref int o, string what)
    {
        if (o + 2 > all.Length)
        {
            throw new InvalidDataException(
                "Collision file ends before a river's nodes among its " + what + ".");
        }

        int count = Protocol.ReadUInt16(all, ref o);
        // Two nodes are the fewest a river runs between; 256 is the most the format represents.
        if (count < 2 || count > 256)
        {
            throw new InvalidDataException(
                $"Collision file has a river among its {what} with {count} nodes; " +
                "2 to 256 is representable. Re-bake it.");
        }

        int needed = count * RiverNodeBytes;
        if (o + needed > all.Length)
        {
            throw new InvalidDataException(
                "Collision file declares river nodes it does not contain.");
        }

        var nodes = new RiverNode[count];
        for (int n = 0; n < count; n++)
        {
            nodes[n] = new RiverNode(
                Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o),
                Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
            // Validity is judged by RiverNode.IsValid. The message states the rule as a finite
            // position and surface and a positive half width.
            if (!nodes[n].IsValid)
            {
                throw new InvalidDataException(
                    $"Collision file has a river among its {what} whose node {n} is {nodes[n]}: " +
                    "every node needs a finite position and surface and a half width wider than nothing. Re-bake it.");
            }
        }
        return nodes;
    }

    private static Vector2[] ReadFootprint(byte[] all, ref int o, string what)
    {
        if (o + 2 > all.Length)
        {
            throw new InvalidDataException(
                "Collision file ends before a prism's footprint among its " + what + ".");
        }

        int count = Protocol.ReadUInt16(all, ref o);
        // Three is the fewest an edge function needs to bound a face at all; sixteen is the most the
        // format represents, and a count past it is a corrupt file rather than a bigger prism.
        if (count < 3 || count > 16)
        {
            throw new InvalidDataException(
                $"Collision file has a prism among its {what} with {count} footprint vertices; " +
                "3 to 16 is representable. Re-bake it.");
        }

        // At most 16 × 8 = 128 bytes, so the sum cannot overflow.
        int needed = count * 2 * sizeof(float);
        if (o + needed > all.Length)
        {
            throw new InvalidDataException(
                "Collision file declares a prism footprint it does not contain.");
        }

        var footprint = new Vector2[count];
        for (int v = 0; v < count; v++)
        {
            footprint[v] = new Vector2(
                Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
        }
        return footprint;
    }

    private static Interactable[] ReadInteractables(byte[] all, ref int o)
    {
        int count = Protocol.ReadInt32(all, ref o);
        // Each interactable is 20 bytes. The fields are read with no further validation.
        if (count < 0 || o + (long)count * InteractableBytes > all.Length)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} interactables it does not contain.");
        }

        var interactables = new Interactable[count];
        for (int i = 0; i < count; i++)
        {
            interactables[i].DefId = Protocol.ReadInt32(all, ref o);
            interactables[i].Position = new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
            interactables[i].Radius = Protocol.ReadSingle(all, ref o);
        }
        return interactables;
    }

    private static EntitySpawner[] ReadSpawners(byte[] all, ref int o)
    {
        int count = Protocol.ReadInt32(all, ref o);
        // Each spawner is 28 bytes: an interactable's 20 plus count and camp.
        if (count < 0 || o + (long)count * SpawnerBytes > all.Length)
        {
            throw new InvalidDataException(
                $"Collision file declares {count} entity spawners it does not contain.");
        }

        var spawners = new EntitySpawner[count];
        for (int i = 0; i < count; i++)
        {
            spawners[i].DefId = Protocol.ReadInt32(all, ref o);
            spawners[i].Position = new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
            spawners[i].Radius = Protocol.ReadSingle(all, ref o);
            spawners[i].Count = Protocol.ReadInt32(all, ref o);
            spawners[i].Camp = Protocol.ReadInt32(all, ref o);
        }
        return spawners;
    }

    private static Vector3? ReadPlayerSpawn(byte[] all, ref int o)
    {
        if (o + PlayerSpawnBytes > all.Length)
        {
            throw new InvalidDataException("Collision file ends before its player spawn.");
        }

        // The position is read even when the flag is clear, so the record is always 13 bytes and
        // later fields stay aligned.
        bool present = all[o++] != 0;
        var position = new Vector3(Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o), Protocol.ReadSingle(all, ref o));
        if (!present)
        {
            return null;
        }
        return position;
    }

    /// <summary>A fingerprint of the world: FNV-1a over the payload it would write.</summary>
    public static ulong ComputeHash(WorldContent content)
    {
        // The constant is the standard 64-bit FNV-1a offset basis. Only the payload is hashed, so
        // the magic and the version do not affect the fingerprint.
        return Fnv1a.Hash(WritePayload(content), 14695981039346656037UL);
    }

    private static byte[] WritePayload(WorldContent content)
    {
        if (content == null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        CollisionWorld collision = content.Collision;
        InteractableSet interactables = content.Interactables;
        EntitySpawnerSet spawners = content.Spawners;
        Heightmap heightmap = collision.Terrain;

        // Size everything up front so a single allocation holds the file.
        int volumesBytes = 0, waterBytes = 0, boundsBytes = 0, mapsBytes = 0, caveBytes = 0;
        for (int i = 0; i < collision.VolumeCount; i++)
        {
            var volume = collision.GetVolume(i);
            volumesBytes += VolumeBytesOf(in volume);
        }
        for (int i = 0; i < collision.WaterCount; i++)
        {
            var volume = collision.GetWater(i);
            waterBytes += VolumeBytesOf(in volume);
        }
        for (int i = 0; i < content.BoundsCount; i++)
        {
            var volume = content.GetBounds(i);
            boundsBytes += VolumeBytesOf(in volume);
        }
        for (int i = 0; i < collision.SpanMapCount; i++)
        {
            mapsBytes += SpanMapBytesOf(collision.GetSpanMap(i));
        }
        for (int i = 0; i < collision.CaveCount; i++)
        {
            caveBytes += SpanMapBytesOf(collision.GetCave(i));
        }

        CampSet camps = content.Camps;
        int campsBytes = 0;
        for (int i = 0; i < camps.Count; i++)
        {
            // Each camp's shape count, each of its shapes, and its chest record: a definition id and,
            // for a camp with a chest, its placement.
            campsBytes += sizeof(int);
            CampArea camp = camps.At(i);
            for (int s = 0; s < camp.ShapeCount; s++)
            {
                var shape = camp.GetShape(s);
                campsBytes += VolumeBytesOf(in shape);
            }
            // Every camp pays a four-byte chest id. Only a camp with a chest pays the 14-byte
            // placement.
            campsBytes += sizeof(int) + (camp.Chest.IsNone ? 0 : CampChestPlacementBytes);
        }

        // The buffer size must equal exactly what the writes below emit. The leading
        // InteractableBytes term stands for the 20-byte heightmap header (three floats and two
        // ints), which happens to be the same size. Changing either side alone misaligns
        // everything after it.
        byte[] buffer = new byte[
            InteractableBytes
            + heightmap.Width * heightmap.Depth * sizeof(float)
            + sizeof(int) + volumesBytes
            + sizeof(int) + waterBytes
            + sizeof(int) + mapsBytes
            + sizeof(int) + collision.SpanInstanceCount * SpanInstanceBytes
            + sizeof(int) + interactables.Count * InteractableBytes
            + sizeof(int) + spawners.Count * SpawnerBytes
            + PlayerSpawnBytes
            + sizeof(int) + boundsBytes
            + sizeof(int) + caveBytes
            + sizeof(int) + campsBytes
            + sizeof(int) + content.FishCoverCount * FishCoverBytes];
        int at = 0;

        Protocol.WriteSingle(buffer, ref at, heightmap.OriginX);
        Protocol.WriteSingle(buffer, ref at, heightmap.OriginZ);
        Protocol.WriteSingle(buffer, ref at, heightmap.CellSize);
        Protocol.WriteInt32(buffer, ref at, heightmap.Width);
        Protocol.WriteInt32(buffer, ref at, heightmap.Depth);

        // z outer, x inner: this is the order in which Read fills its flat heights array.
        for (int z = 0; z < heightmap.Depth; z++)
        {
            for (int x = 0; x < heightmap.Width; x++)
            {
                Protocol.WriteSingle(buffer, ref at, heightmap.GetHeight(x, z));
            }
        }

        Protocol.WriteInt32(buffer, ref at, collision.VolumeCount);
        for (int i = 0; i < collision.VolumeCount; i++)
        {
            var volume = collision.GetVolume(i);
            WriteVolume(buffer, ref at, in volume);
        }

        Protocol.WriteInt32(buffer, ref at, collision.WaterCount);
        for (int i = 0; i < collision.WaterCount; i++)
        {
            var volume = collision.GetWater(i);
            WriteVolume(buffer, ref at, in volume);
        }

        Protocol.WriteInt32(buffer, ref at, collision.SpanMapCount);
        for (int i = 0; i < collision.SpanMapCount; i++)
        {
            WriteSpanMap(buffer, ref at, collision.GetSpanMap(i));
        }

        Protocol.WriteInt32(buffer, ref at, collision.SpanInstanceCount);
        for (int i = 0; i < collision.SpanInstanceCount; i++)
        {
            SpanInstance instance = collision.GetSpanInstance(i);
            Protocol.WriteInt32(buffer, ref at, instance.Map);
            Protocol.WriteSingle(buffer, ref at, instance.Position.X);
            Protocol.WriteSingle(buffer, ref at, instance.Position.Y);
            Protocol.WriteSingle(buffer, ref at, instance.Position.Z);
            Protocol.WriteSingle(buffer, ref at, instance.YawRadians);
            Protocol.WriteSingle(buffer, ref at, instance.Scale.X);
            Protocol.WriteSingle(buffer, ref at, instance.Scale.Y);
            Protocol.WriteSingle(buffer, ref at, instance.Scale.Z);
        }

        Protocol.WriteInt32(buffer, ref at, interactables.Count);
        for (int i = 0; i < interactables.Count; i++)
        {
            Interactable interactable = interactables.At(i);
            Protocol.WriteInt32(buffer, ref at, interactable.DefId);
            Protocol.WriteSingle(buffer, ref at, interactable.Position.X);
            Protocol.WriteSingle(buffer, ref at, interactable.Position.Y);
            Protocol.WriteSingle(buffer, ref at, interactable.Position.Z);
            Protocol.WriteSingle(buffer, ref at, interactable.Radius);
        }

        Protocol.WriteInt32(buffer, ref at, spawners.Count);
        for (int i = 0; i < spawners.Count; i++)
        {
            EntitySpawner spawner = spawners.At(i);
            Protocol.WriteInt32(buffer, ref at, spawner.DefId);
            Protocol.WriteSingle(buffer, ref at, spawner.Position.X);
            Protocol.WriteSingle(buffer, ref at, spawner.Position.Y);
            Protocol.WriteSingle(buffer, ref at, spawner.Position.Z);
            Protocol.WriteSingle(buffer, ref at, spawner.Radius);
            Protocol.WriteInt32(buffer, ref at, spawner.Count);
            Protocol.WriteInt32(buffer, ref at, spawner.Camp);
        }

        // An absent spawn still writes three zero floats, keeping the record fixed at 13 bytes.
        // The flag byte is what tells the two cases apart.
        Vector3 authoredSpawn = content.PlayerSpawn ?? Vector3.Zero;
        buffer[at++] = content.PlayerSpawn.HasValue ? (byte)1 : (byte)0;
        Protocol.WriteSingle(buffer, ref at, authoredSpawn.X);
        Protocol.WriteSingle(buffer, ref at, authoredSpawn.Y);
        Protocol.WriteSingle(buffer, ref at, authoredSpawn.Z);

        Protocol.WriteInt32(buffer, ref at, content.BoundsCount);
        for (int i = 0; i < content.BoundsCount; i++)
        {
            var volume = content.GetBounds(i);
            WriteVolume(buffer, ref at, in volume);
        }

        Protocol.WriteInt32(buffer, ref at, collision.CaveCount);
        for (int i = 0; i < collision.CaveCount; i++)
        {
            WriteSpanMap(buffer, ref at, collision.GetCave(i));
        }

        Protocol.WriteInt32(buffer, ref at, camps.Count);
        for (int i = 0; i < camps.Count; i++)
        {
            CampArea camp = camps.At(i);
            Protocol.WriteInt32(buffer, ref at, camp.ShapeCount);
            for (int s = 0; s < camp.ShapeCount; s++)
            {
                var shape = camp.GetShape(s);
                WriteVolume(buffer, ref at, in shape);
            }

            CampChestSpot chest = camp.Chest;
            // The id is written even for a camp without a chest. Read takes zero to mean no chest
            // follows.
            Protocol.WriteInt32(buffer, ref at, chest.DefId);
            if (!chest.IsNone)
            {
                Protocol.WriteSingle(buffer, ref at, chest.Position.X);
                Protocol.WriteSingle(buffer, ref at, chest.Position.Y);
                Protocol.WriteSingle(buffer, ref at, chest.Position.Z);
                Protocol.WriteUInt16(buffer, ref at, chest.Yaw);
            }
        }

        Protocol.WriteInt32(buffer, ref at, content.FishCoverCount);
        for (int i = 0; i < content.FishCoverCount; i++)
        {
            FishCover cover = content.GetFishCover(i);
            Protocol.WriteSingle(buffer, ref at, cover.X);
            Protocol.WriteSingle(buffer, ref at, cover.Z);
            Protocol.WriteSingle(buffer, ref at, cover.Radius);
        }

        return buffer;
    }

    private static int SpanMapBytesOf(SpanMap map)
    {
        // The map costs its 24-byte header, plus 2 bytes per cell, plus 8 bytes per span. For
        // example, a 4 × 4 grid with 10 spans is 24 + 32 + 80 = 136 bytes.
        return SpanMapHeaderBytes + map.Columns * map.Rows * 2 + map.SpanCount * 2 * sizeof(float);
    }

    private static void WriteSpanMap(byte[] buffer, ref int o, SpanMap map)
    {
        Protocol.WriteSingle(buffer, ref o, map.OriginX);
        Protocol.WriteSingle(buffer, ref o, map.OriginZ);
        Protocol.WriteSingle(buffer, ref o, map.CellSize);
        Protocol.WriteInt32(buffer, ref o, map.Columns);
        Protocol.WriteInt32(buffer, ref o, map.Rows);
        Protocol.WriteInt32(buffer, ref o, map.SpanCount);
        int cells = map.Columns * map.Rows;
        for (int column = 0; column < cells; column++)
        {
            // The per-cell count is narrowed to ushort. Read rejects any count above 8.
            Protocol.WriteUInt16(buffer, ref o, (ushort)(map.SpanEnd(column) - map.SpanStart(column)));
        }
        // All counts come first, then all spans, column by column in the same order, so Read can
        // rebuild the offsets before it reads any span.
        for (int column = 0; column < cells; column++)
        {
            for (int span = map.SpanStart(column); span < map.SpanEnd(column); span++)
            {
                SolidSpan value = map.GetSpan(span);
                Protocol.WriteSingle(buffer, ref o, value.BottomY);
                Protocol.WriteSingle(buffer, ref o, value.TopY);
            }
        }
    }

    private static int VolumeBytesOf(in CollisionVolume volume)
    {
        int bytes = VolumeHeaderBytes;
        switch (volume.Shape)
        {
            case VolumeShape.Prism:
                // A prism adds a ushort count and eight bytes per vertex. A river adds a ushort
                // count and 16 bytes per node. These must match WriteVolume exactly.
                bytes += sizeof(ushort) + volume.Footprint.Length * 2 * sizeof(float);
                break;
            case VolumeShape.River:
                bytes += sizeof(ushort) + volume.Nodes.Length * RiverNodeBytes;
                break;
        }
        return bytes;
    }

    private static void WriteVolume(byte[] buffer, ref int o, in CollisionVolume v)
    {
        buffer[o++] = (byte)v.Shape;
        Protocol.WriteSingle(buffer, ref o, v.Center.X);
        Protocol.WriteSingle(buffer, ref o, v.Center.Y);
        Protocol.WriteSingle(buffer, ref o, v.Center.Z);
        Protocol.WriteSingle(buffer, ref o, v.HalfX);
        Protocol.WriteSingle(buffer, ref o, v.HalfY);
        Protocol.WriteSingle(buffer, ref o, v.HalfZ);
        Protocol.WriteSingle(buffer, ref o, v.YawRadians);

        // A river's node fields are written in the same order RiverNode's constructor takes them
        // in Read: x, z, surface, half width.
        if (v.Shape == VolumeShape.River)
        {
            Protocol.WriteUInt16(buffer, ref o, (ushort)v.Nodes.Length);
            for (int n = 0; n < v.Nodes.Length; n++)
            {
                Protocol.WriteSingle(buffer, ref o, v.Nodes[n].X);
                Protocol.WriteSingle(buffer, ref o, v.Nodes[n].Z);
                Protocol.WriteSingle(buffer, ref o, v.Nodes[n].SurfaceY);
                Protocol.WriteSingle(buffer, ref o, v.Nodes[n].HalfWidth);
            }
            return;
        }

        // Every shape other than River or Prism ends at the header, matching VolumeBytesOf.
        if (v.Shape != VolumeShape.Prism)
        {
            return;
        }

        Protocol.WriteUInt16(buffer, ref o, (ushort)v.Footprint.Length);
        for (int i = 0; i < v.Footprint.Length; i++)
        {
            Protocol.WriteSingle(buffer, ref o, v.Footprint[i].X);
            Protocol.WriteSingle(buffer, ref o, v.Footprint[i].Y);
        }
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
