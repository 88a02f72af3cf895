namespace GameCore
{
    /// <summary>
    /// The parts fitted to a character's fishing station: one part id per
    /// <see cref="StationPartSlot"/>, 0 being the standard part.
    /// </summary>
    public struct StationKit
    {
        private int _floor;
        private int _flag;
        private int _barrel;

        /// <summary>The standard part in every slot.</summary>
        public static StationKit Default => default;

        public readonly bool IsDefault => Matches(Default);

        /// <summary>The part in a slot, or 0 for the standard one.</summary>
        public readonly int PartOf(StationPartSlot slot) => slot switch
        {
            StationPartSlot.Floor  => _floor,
            StationPartSlot.Flag   => _flag,
            StationPartSlot.Barrel => _barrel,
            _                      => 0,
        };

        /// <summary>Puts a part in a slot as given; a slot that is not one of the three is ignored.</summary>
        public void SetPart(StationPartSlot slot, int partId)
        {
            switch (slot)
            {
                case StationPartSlot.Floor:  _floor = partId; break;
                case StationPartSlot.Flag:   _flag = partId; break;
                case StationPartSlot.Barrel: _barrel = partId; break;
            }
        }

        public readonly bool Matches(in StationKit other)
            => _floor == other._floor && _flag == other._flag && _barrel == other._barrel;

        /// <summary>
        /// The outfitter's check: <paramref name="kit"/> is this kit with the part fitted, or this kit
        /// unchanged and <paramref name="why"/> says what stopped it. Part 0 (back to standard) is
        /// always allowed; any other must be a part of that slot whose requirement
        /// <paramref name="skills"/> meets.
        /// </summary>
        public readonly bool TryWithPart(StationPartSlot slot, int partId, StationPartDefSet parts, SkillSet skills,
            out StationKit kit, out StationKitRefusal why)
        {
            kit = this;
            if (!StationPartSlots.IsDefined((byte)slot))
            {
                why = StationKitRefusal.NoSuchSlot;
                return false;
            }
            if (partId != 0)
            {
                if (!parts.TryGet(partId, out var part) || part.Slot != slot)
                {
                    why = StationKitRefusal.NoSuchPart;
                    return false;
                }
                if (!part.Requires.IsMet(skills))
                {
                    why = StationKitRefusal.NeedsLevel;
                    return false;
                }
            }

            kit.SetPart(slot, partId);
            why = StationKitRefusal.None;
            return true;
        }
    }
}
