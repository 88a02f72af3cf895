namespace GameCore
{
    /// <summary>
    /// A caster's Mana, between zero and the cap its skills allow
    /// (<see cref="CombatRules.MaxManaFor(SkillSet)"/>), which every caller passes in.
    /// </summary>
    public sealed class Mana
    {
        public int Value { get; private set; }

        /// <summary>
        /// Whether <paramref name="cost"/> is there to spend, without spending it.
        /// </summary>
        public bool CanAfford(int cost)
        {
            // A zero or negative cost is always affordable.
            return cost <= 0 || Value >= cost;
        }

        public bool TrySpend(int cost)
        {
            if (!CanAfford(cost)) return false;
            // A non-positive cost succeeds without touching the value, so it can never add mana.
            if (cost > 0) Value -= cost;
            return true;
        }

        /// <summary>
        /// Gains <paramref name="amount"/>, never past <paramref name="max"/>. Returns whether the
        /// value changed.
        /// </summary>
        public bool Regenerate(int amount, int max)
        {
            if (amount <= 0 || Value >= max) return false;

            var next = Value + amount;
            Value = next > max ? max : next;
            return true;
        }

        /// <summary>
        /// Tops the pool up to <paramref name="max"/>. Returns whether anything changed.
        /// </summary>
        public bool Fill(int max)
        {
            if (Value >= max) return false;

            Value = max;
            return true;
        }

        /// <summary>
        /// 0-1 of <paramref name="max"/>, for the bar.
        /// </summary>
        public float FractionOf(int max) => Value / (float)max;
    }
}
