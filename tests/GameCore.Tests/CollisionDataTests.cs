/*
 * Checks the collision file format: the empty world hashes to a fixed agreed value and writes to
 * 83 bytes that read back with the same hash. The shipped world file must read and then write back
 * unchanged.
 */
using System.IO;

namespace GameCore.Tests;

public class CollisionDataTests
{
    [Fact]
    public void TheEmptyWorldHashesToTheAgreedVectorAndSurvivesARoundTrip()
    {
        Assert.Equal(0x273E490A8F15B718UL, WorldContent.Empty.ContentHash);

        var file = new MemoryStream();
        CollisionData.Write(file, WorldContent.Empty);
        Assert.Equal(83, file.Length);
        // The stream has to be rewound before the bytes just written can be read back.
        file.Position = 0;

        Assert.Equal(WorldContent.Empty.ContentHash, CollisionData.Read(file).ContentHash);
    }

    [Fact]
    public void TheShippedWorldIsWrittenBackByteForByte()
    {
        byte[] shipped = File.ReadAllBytes(ContentTests.Shipped("GameClient/Assets/StreamingAssets/world.collision"));
        WorldContent world = CollisionData.Read(new MemoryStream(shipped));

        var written = new MemoryStream();
        CollisionData.Write(written, world);

        Assert.Equal(shipped, written.ToArray());
    }
}
