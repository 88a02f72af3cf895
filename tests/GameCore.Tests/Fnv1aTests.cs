using System.Text;

namespace GameCore.Tests;

public class Fnv1aTests
{
    [Fact]
    public void Hash_matches_the_published_64_bit_vector()
    {
        Assert.Equal(0xaf63dc4c8601ec8cUL, Fnv1a.Hash(Encoding.ASCII.GetBytes("a")));
    }

    [Fact]
    public void Combine_folds_the_little_endian_bytes_of_the_value()
    {
        ulong basis = 14695981039346656037UL;
        Assert.Equal(Fnv1a.Hash(Encoding.ASCII.GetBytes("abcd")), Fnv1a.Combine(basis, 0x64636261));
        Assert.Equal(Fnv1a.Combine(basis, 0x3f800000), Fnv1a.Combine(basis, 1f));
    }
}
