
namespace GameCore.Tests;

public class AppearanceTests
{
    // 1: offered unisex shirt, 2: shirt not offered, 3: offered shirt cut for Female only,
    // 4: offered shirt cut for Male only, 5: offered unisex trousers.
    private static readonly AppearancePieceDefSet Pieces = new AppearancePieceDefSet(new[]
    {
        Piece(1, AppearanceSlot.Shirt, true, PieceCut.Unisex),
        Piece(2, AppearanceSlot.Shirt, false, PieceCut.Unisex),
        Piece(3, AppearanceSlot.Shirt, true, PieceCut.Female),
        Piece(4, AppearanceSlot.Shirt, true, PieceCut.Male),
        Piece(5, AppearanceSlot.Trousers, true, PieceCut.Unisex),
    });

    private static AppearancePieceDef Piece(int id, AppearanceSlot slot, bool offered, PieceCut cut)
        => new AppearancePieceDef(id, "piece." + id, "Piece " + id, slot, "", offered, cut, "");

    [Theory]
    [InlineData(AppearanceSlot.Shirt, 1, 1)]    // offered, right slot, cut for the body
    [InlineData(AppearanceSlot.Shirt, 2, 0)]    // not offered by the tailor
    [InlineData(AppearanceSlot.Shirt, 3, 0)]    // not cut for a Male body
    [InlineData(AppearanceSlot.Trousers, 1, 0)] // authored for another slot
    public void TailorTakesOnlyAnOfferedPieceForTheSlotAndBody(AppearanceSlot slot, int pieceId, int expected)
    {
        var chosen = default(Appearance).WithChosenPiece(slot, pieceId, Pieces);

        Assert.Equal(expected, chosen.PieceOf(slot));
    }

    [Fact]
    public void ChangingBodyTakesOffPiecesNotCutForIt()
    {
        var male = default(Appearance)
            .WithChosenPiece(AppearanceSlot.Shirt, 4, Pieces)
            .WithChosenPiece(AppearanceSlot.Trousers, 5, Pieces);

        var female = male.WithChosenBodyType(BodyType.Female, Pieces);

        Assert.Equal(BodyType.Female, female.BodyType);
        Assert.Equal(0, female.PieceOf(AppearanceSlot.Shirt));
        Assert.Equal(5, female.PieceOf(AppearanceSlot.Trousers));
    }
}
