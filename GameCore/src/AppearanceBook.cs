using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Every character's look as the server has told this client, chosen and worn, kept from the
/// appearance messages. <see cref="Version"/> moves on with every change, so a view redraws only
/// when something did change.
/// </summary>
public sealed class AppearanceBook
{
    private readonly Dictionary<int, BodyAppearance> _looks = new Dictionary<int, BodyAppearance>();
    private WorldClient _drainedFor;

    public int Version { get; private set; }

    /// <summary>
    /// Drains the appearance messages. A different client starts from an empty book, since its
    /// characters are not the last one's.
    /// </summary>
    public void Update(WorldClient client)
    {
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            _looks.Clear();
            Version++;
        }

        if (client == null) return;

        while (client.TryDequeueAppearance(out AppearanceMessage message))
        {
            var look = new BodyAppearance { Chosen = message.Appearance, Gear = message.Gear };
            // The server resends a look on every gear change; one that changes nothing leaves the
            // version where it was.
            if (_looks.TryGetValue(message.CharacterId, out BodyAppearance known) && known.Matches(in look)) continue;
            _looks[message.CharacterId] = look;
            Version++;
        }
    }

    /// <summary>A character's look; <see cref="BodyAppearance.Default"/> for one never told of.</summary>
    public BodyAppearance Of(int characterId)
        => _looks.TryGetValue(characterId, out BodyAppearance look) ? look : BodyAppearance.Default;
}
