/*
 * Checks the 64-bit FNV-1a hash on "a", and that Combine folds a value in as its four
 * little-endian bytes.
 */
using System.Text;

namespace GameCore.Tests;

public class Fnv1aTests
{
    [Fact]
    public void HashMatchesThePublished64BitVector()
    {
        Assert.Equal(0xaf63dc4c8601ec8cUL, Fnv1a.Hash(Encoding.ASCII.GetBytes("a")));
    }

    [Fact]
    public void CombineFoldsTheLittleEndianBytesOfTheValue()
    {
        ulong basis = 14695981039346656037UL;
        Assert.Equal(Fnv1a.Hash(Encoding.ASCII.GetBytes("abcd")), Fnv1a.Combine(basis, 0x64636261));
        // 0x3f800000 is the IEEE 754 bit pattern of 1f, so the float overload hashes those bits.
        Assert.Equal(Fnv1a.Combine(basis, 0x3f800000), Fnv1a.Combine(basis, 1f));
    }
}
