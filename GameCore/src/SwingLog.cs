using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The last attack or gathering swing of every character in view.
///
/// Landing is computed here from the server tick a message arrived on,
/// not from how long this machine took to handle it.
/// </summary>
public sealed class SwingLog
{
    public readonly struct Swing
    {
        internal Swing(
            AttackAnimation animation, InteractTarget target, ushort travelTicks,
            int count, BlowKind kind, uint arrivedTick)
        {
            Animation = animation;
            Target = target;
            TravelTicks = travelTicks;
            Count = count;
            Kind = kind;
            ArrivedTick = arrivedTick;
        }

        public AttackAnimation Animation { get; }

        public InteractTarget Target { get; }

        /// <summary>Ticks the strike travels after its wind-up.</summary>
        public ushort TravelTicks { get; }

        /// <summary>Strikes from this character so far - an identity for a changed flight.</summary>
        public int Count { get; }

        /// <summary>The server's verdict, riding under the animation.</summary>
        public BlowKind Kind { get; }

        /// <summary>The server tick the message was read on.</summary>
        public uint ArrivedTick { get; }

        /// <summary>
        /// The server tick the verdict lands: arrival, plus the animation's wind-up, plus travel.
        /// </summary>
        public uint ExpectedLandingTick
        {
            get
            {
                // The sum is unsigned tick arithmetic and wraps with the server tick.
                return ArrivedTick + (uint)AttackAnimations.WindUpTicks(Animation) + TravelTicks;
            }
        }
    }

    private readonly Dictionary<int, Swing> _swings = new();
    private readonly List<int> _characters = new();
    private WorldClient? _drainedFor;

    /// <summary>Characters with a recorded swing, oldest first.</summary>
    public IReadOnlyList<int> Characters => _characters;

    /// <summary>
    /// Drains <paramref name="client"/>'s swing queue into the log.
    /// A new client (a new world) clears it: ids repeat between servers.
    /// </summary>
    public void Poll(WorldClient? client)
    {
        // Character ids repeat between servers, so a new client clears everything.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            _swings.Clear();
            _characters.Clear();
        }

        if (client is null)
        {
            return;
        }

        while (client.TryDequeueSwing(out SwingMessage message))
        {
            // Every swing drained in one poll shares the latest server tick as its arrival.
            Record(message, client.LatestServerTick);
        }
    }

    public void Record(in SwingMessage message, uint arrivedTick)
    {
        // A swing with no animation is ignored and leaves the last real one standing.
        if (message.Animation == AttackAnimation.None)
        {
            return;
        }

        // A failed lookup leaves previous at default, so a first swing gets Count 1.
        if (!_swings.TryGetValue(message.CharacterId, out Swing previous))
        {
            // Only new characters are appended, so Characters keeps first-seen order.
            _characters.Add(message.CharacterId);
        }

        _swings[message.CharacterId] = new Swing(
            message.Animation, message.Target, message.TravelTicks,
            previous.Count + 1, message.Kind, arrivedTick);
    }

    /// <summary>The swing they last made - an identity, an animation and an aim.</summary>
    public bool TryGet(int characterId, out Swing swing) => _swings.TryGetValue(characterId, out swing);

    public void Forget(int characterId)
    {
        if (_swings.Remove(characterId))
        {
            _characters.Remove(characterId);
        }
    }
}
