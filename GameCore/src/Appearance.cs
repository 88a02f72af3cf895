namespace GameCore
{
    /// <summary>
    /// A character's look: one piece id per <see cref="AppearanceSlot"/> (0 = nothing there), the
    /// body, the skin and hair tones, and whether worn gear hides the hair or the face.
    /// <c>default</c> is "nothing chosen".
    /// </summary>
    /// <remarks>
    /// The same shape carries both what a player chose at the tailor and what their gear draws over
    /// it (<see cref="AppearanceMessage"/>).
    /// </remarks>
    public struct Appearance
    {
        public BodyType BodyType;
        public SkinTone SkinTone;
        public HairTone HairTone;
        public bool HidesHair;
        public bool HidesFace;

        private int _shirt;
        private int _trousers;
        private int _head;
        private int _hands;
        private int _feet;
        private int _mainHand;
        private int _offHand;
        private int _carried;
        private int _hair;

        public readonly bool IsDefault => Matches(default);

        /// <summary>The piece in a slot, or 0 when there is none.</summary>
        public readonly int PieceOf(AppearanceSlot slot) => slot switch
        {
            AppearanceSlot.Shirt    => _shirt,
            AppearanceSlot.Trousers => _trousers,
            AppearanceSlot.Head     => _head,
            AppearanceSlot.Hands    => _hands,
            AppearanceSlot.Feet     => _feet,
            AppearanceSlot.MainHand => _mainHand,
            AppearanceSlot.OffHand  => _offHand,
            AppearanceSlot.Carried  => _carried,
            AppearanceSlot.Hair     => _hair,
            _                       => 0,
        };

        /// <summary>Puts a piece in a slot as given; a slot that is not one of the nine is ignored.</summary>
        public void SetPiece(AppearanceSlot slot, int pieceId)
        {
            switch (slot)
            {
                case AppearanceSlot.Shirt:    _shirt = pieceId; break;
                case AppearanceSlot.Trousers: _trousers = pieceId; break;
                case AppearanceSlot.Head:     _head = pieceId; break;
                case AppearanceSlot.Hands:    _hands = pieceId; break;
                case AppearanceSlot.Feet:     _feet = pieceId; break;
                case AppearanceSlot.MainHand: _mainHand = pieceId; break;
                case AppearanceSlot.OffHand:  _offHand = pieceId; break;
                case AppearanceSlot.Carried:  _carried = pieceId; break;
                case AppearanceSlot.Hair:     _hair = pieceId; break;
            }
        }

        /// <summary>Field-wise equality, so an edit that changes nothing can be skipped.</summary>
        public readonly bool Matches(in Appearance other)
            => BodyType == other.BodyType && SkinTone == other.SkinTone && HairTone == other.HairTone
            && HidesHair == other.HidesHair && HidesFace == other.HidesFace
            && _shirt == other._shirt && _trousers == other._trousers && _head == other._head
            && _hands == other._hands && _feet == other._feet && _mainHand == other._mainHand
            && _offHand == other._offHand && _carried == other._carried && _hair == other._hair;

        /// <summary>
        /// Gear and NPCs: the piece goes in when it is 0 or a piece authored for that slot; nobody
        /// asks the tailor. Otherwise the look is unchanged.
        /// </summary>
        public readonly Appearance WithPiece(AppearanceSlot slot, int pieceId, AppearancePieceDefSet pieces)
        {
            var next = this;
            if (pieceId == 0 || pieces.IsAuthoredFor(pieceId, slot)) next.SetPiece(slot, pieceId);
            return next;
        }

        /// <summary>
        /// The tailor: the piece goes in when it is 0, or a piece the tailor offers, authored for
        /// that slot and cut for this body. Otherwise the look is unchanged.
        /// </summary>
        public readonly Appearance WithChosenPiece(AppearanceSlot slot, int pieceId, AppearancePieceDefSet pieces)
        {
            var next = this;
            if (pieceId == 0
                || (pieces.IsOfferedByTailor(pieceId) && pieces.IsAuthoredFor(pieceId, slot)
                    && pieces.IsCutFor(pieceId, BodyType)))
                next.SetPiece(slot, pieceId);
            return next;
        }

        public readonly Appearance WithSkinTone(SkinTone tone)
        {
            var next = this;
            next.SkinTone = tone;
            return next;
        }

        public readonly Appearance WithHairTone(HairTone tone)
        {
            var next = this;
            next.HairTone = tone;
            return next;
        }

        /// <summary>
        /// Changes the body at the mirror and takes off every chosen piece the new body is not cut
        /// for.
        /// </summary>
        public readonly Appearance WithChosenBodyType(BodyType body, AppearancePieceDefSet pieces)
        {
            var next = this;
            next.BodyType = body;
            foreach (var slot in AppearanceSlots.All)
            {
                int pieceId = next.PieceOf(slot);
                if (pieceId != 0 && !pieces.IsCutFor(pieceId, body)) next.SetPiece(slot, 0);
            }
            return next;
        }
    }
}
