using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Drains a client's crafting stream and holds what the player should see about crafting:
    /// which station is open, its label, the recipes it offers, and the reason the server last
    /// refused something, shown for a few seconds. The client holds only what the server last
    /// told it.
    /// </summary>
    public sealed class CraftingSession
    {
        /// <summary>How long a reason stays up before it clears.</summary>
        public const double NoticeSeconds = 3.0;

        /// <summary>The open station's id; 0 while none is open.</summary>
        public int StationDefId { get; private set; }

        /// <summary>The open station itself, or None.</summary>
        public InteractTarget Station { get; private set; }

        public bool IsOpen => StationDefId != 0;

        /// <summary>The reason the server last refused something, or None; cleared
        /// after <see cref="NoticeSeconds"/>.</summary>
        public CraftEnd LastEnd { get; private set; }

        /// <summary>The recipes the open station offers - empty while nothing is open.</summary>
        public IReadOnlyList<RecipeDef> Recipes => _recipes;

        /// <summary>
        /// Advances the reason clock and applies whatever the stream has queued.
        /// </summary>
        public void Update(WorldClient client, double elapsedSeconds)
        {
            // The clock runs even while no client is attached, so expiry times stay comparable.
            _clock += elapsedSeconds;
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Reset();
            }
            if (client == null)
            {
                return;
            }
            while (client.TryDequeueCrafting(out CraftingMessage message))
            {
                Apply(client, in message);
            }
            // The expiry is checked after draining, so a reason that has just arrived always stays
            // up for its full time.
            if (LastEnd != CraftEnd.None && _clock >= _noticeExpiresAt)
            {
                LastEnd = CraftEnd.None;
            }
        }

        private void Apply(WorldClient client, in CraftingMessage message)
        {
            // A message for the station that is already open only updates the reason; the recipe
            // list is rebuilt only when a different station opens.
            bool wasOpen = IsOpen && StationDefId == message.StationDefId;
            StationDefId = message.StationDefId;
            Station = message.Station;
            // Running short of inputs part way through a stacked craft is not reported.
            CraftEnd reason = message.Reason;
            // A stacked craft ends when inputs run out, so that end is expected and no notice is
            // shown.
            if (_askedForMany && reason == CraftEnd.MissingInputs)
            {
                reason = CraftEnd.None;
            }
            // The flag covers only the first reply after a request.
            _askedForMany = false;
            // A closing station is not a refusal, so it shows no notice.
            if (reason != CraftEnd.None && reason != CraftEnd.Closed)
            {
                LastEnd = reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = CraftEnd.None;
                _noticeExpiresAt = 0.0;
            }
            if (wasOpen)
            {
                return;
            }

            // A newly opened station: list the recipes it offers.
            _recipes.Clear();
            DisplayName = string.Empty;
            if (StationDefId == 0)
            {
                return;
            }
            if (client.Defs.TryGet(StationDefId, out InteractableDef station))
            {
                DisplayName = station.DisplayName;
            }
            IReadOnlyList<RecipeDef> named = CraftingRules.RecipesAt(client.Recipes, StationDefId);
            for (int i = 0; i < named.Count; i++)
            {
                if (CanName(named[i], client.Items))
                {
                    _recipes.Add(named[i]);
                }
            }
        }

        /// <summary>
        /// Whether every item a recipe names is one this client defines. A recipe the client
        /// cannot fully name is left off the list.
        /// </summary>
        private static bool CanName(RecipeDef recipe, ItemDefSet items)
        {
            // A recipe with no outputs cannot be crafted, so it is never listed.
            if (recipe.OutputCount == 0)
            {
                return false;
            }
            for (int i = 0; i < recipe.InputCount; i++)
            {
                if (!items.TryGet(recipe.InputAt(i).ItemId, out _))
                {
                    return false;
                }
            }
            for (int i = 0; i < recipe.OutputCount; i++)
            {
                if (!items.TryGet(recipe.OutputAt(i).ItemId, out _))
                {
                    return false;
                }
            }
            return true;
        }

        private void Reset()
        {
            StationDefId = 0;
            Station = InteractTarget.None;
            LastEnd = CraftEnd.None;
            DisplayName = string.Empty;
            _recipes.Clear();
            _noticeExpiresAt = 0.0;
            _askedForMany = false;
        }

        /// <summary>
        /// Whether <paramref name="recipe"/> can be made with the client's current bag and
        /// skills, by the same rule the server applies.
        /// </summary>
        public static CraftEnd Check(RecipeDef recipe, Backpack bag, SkillBook skills, ItemDefSet items)
            => CraftingRules.Check(recipe, skills?.Own, bag?.Own, items);

        /// <summary>
        /// How many crafts of <paramref name="recipe"/> the bag and skills support, up to
        /// <see cref="CraftingRules.MaxCraftsPerRequest"/>.
        /// </summary>
        public static int CountMakeable(RecipeDef recipe, Backpack bag, SkillBook skills, ItemDefSet items)
        {
            int made = CraftingRules.CountMakeable(
                recipe, skills?.Own, bag?.Own, items, CraftingRules.MaxCraftsPerRequest, out _);
            return made;
        }

        /// <summary>
        /// Asks the server to make <paramref name="recipe"/> once, if the open station offers it.
        /// Returns true when a request was sent. The bag does not change until the server's
        /// reply arrives.
        /// </summary>
        public bool TryCraft(WorldClient client, RecipeDef recipe)
        {
            return Send(client, recipe, 1);
        }

        /// <summary>
        /// Asks for as many crafts as the bag supports, in one request.
        /// </summary>
        public bool TryCraftAll(WorldClient client, RecipeDef recipe)
        {
            return Send(client, recipe, CraftingRules.MaxCraftsPerRequest);
        }

        private bool Send(WorldClient client, RecipeDef recipe, int count)
        {
            // Only recipes listed at the open station can be asked for, so recipes that cannot be
            // fully named are never sent.
            if (client == null || !IsOpen || recipe == null || !_recipes.Contains(recipe))
            {
                return false;
            }
            // Set before sending, so the reply to this request knows whether it was stacked.
            _askedForMany = count > 1;
            client.Craft(recipe.Id, count);
            return true;
        }

        /// <summary>
        /// Asks the server to end the crafting, if a station is open. Returns true when a
        /// request was sent.
        /// </summary>
        public bool TryClose(WorldClient client)
        {
            if (client == null || !IsOpen)
            {
                return false;
            }
            client.CloseCrafting();
            return true;
        }

        private readonly List<RecipeDef> _recipes = new List<RecipeDef>();
        private WorldClient _drainedFor;
        private double _clock;
        private double _noticeExpiresAt;

        /// <summary>Whether the last request asked for more than one craft.</summary>
        private bool _askedForMany;

        /// <summary>The open station's name, for its panel; empty while none is open.</summary>
        public string DisplayName { get; private set; } = string.Empty;
    }
}
