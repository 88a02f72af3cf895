namespace GameCore
{
    // Client→server messages with no payload: the event type alone carries the meaning.

    /// <summary>"Put my whole bag in my bank."</summary>
    public struct BankDepositBagMessage { }

    /// <summary>"Put everything I wear in my bank."</summary>
    public struct BankDepositWornMessage { }

    public struct BankCloseMessage { }

    public struct FishingCastMessage { }

    public struct OutfitterCloseMessage { }

    public struct ShopCloseMessage { }

    public struct WardrobeCloseMessage { }
}
