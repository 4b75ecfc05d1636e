/*
 * Grows a dungeon one piece per call to Step. Each call picks a random unblocked open doorway,
 * ranks every matching door of every offered piece, and places the best-ranked choice that fits
 * and passes the dead-end checks. Subclasses supply the piece set, open doorways, randomness, fit
 * test and placement through the abstract members, so Step only decides what to try and in which
 * order. When no doorway is free, Step first tries to close a loop. While still below the room
 * floor, it then unblocks every doorway once for a loosened pass that lifts the hallway cap and
 * accepts held-back choices.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Dungeons {
    public abstract class DungeonMixLayout {
        /// <summary>
        /// One candidate placement: the world pose for attaching Door of Piece to the chosen
        /// doorway, its rank from DungeonMixRules.Offer (0 best, int.MaxValue never tried), and
        /// whether another of its doors would meet an open doorway.
        /// </summary>
        private sealed class Choice {
            public MixPiece Piece;
            public MixDoor Door;
            public MixVec Pos;
            public MixQuat Rot;
            public int Rank;
            public bool Loop;
        }

        /// <summary>
        /// Scratch lists reused across calls; each is cleared before use, so their contents only
        /// mean something within one Step.
        /// </summary>
        private readonly List<MixPort> _free = new List<MixPort>();
        private readonly List<MixPiece> _order = new List<MixPiece>();
        /// <summary>
        /// Set by the one-time retry when no doorway is free. While set, hallway runs count as zero
        /// and held-back choices may be placed; it is cleared once the room floor is passed with
        /// required pieces placed.
        /// </summary>
        private bool _loose;

        /// <summary>
        /// Caps how many offered pieces Continues actually tests per call, bounding the look-ahead
        /// cost.
        /// </summary>
        public const int FollowPieces = 12;

        public int Goal;
        public int Floor;
        public float StairBias;
        public bool OneEncounter;

        public abstract int Rooms { get; }

        protected abstract IReadOnlyList<MixPiece> Pieces { get; }
        protected abstract IReadOnlyList<MixPort> Open { get; }
        protected abstract bool RequiredPlaced { get; }
        protected abstract bool Required(MixPiece piece);
        protected abstract float Value();
        protected abstract float Range(float min, float max);
        protected abstract int Pick(int count);
        protected abstract bool Fits(MixPiece piece, MixVec pos, MixQuat rot);
        protected abstract bool Place(MixPort port, MixPiece piece, MixDoor door, MixVec pos, MixQuat rot);

        public bool Finished { get; private set; }

        /// <summary>
        /// Returns true only when a piece was placed. False covers finishing, loosening and
        /// blocking a doorway, so callers keep calling until Finished is set.
        /// </summary>
        public bool Step() {
            if (Finished) return false;
            bool required = RequiredPlaced;
            if (DungeonSwapRules.Reached(Rooms, Goal, required)) {
                Finished = true;
                return false;
            }

            // Loose passes are only used while still below the room floor, so
            // the target size remains a minimum rather than becoming a cap.
            bool low = Rooms <= Floor || !required;
            if (!low) _loose = false;

            IReadOnlyList<MixPort> open = Open;
            _free.Clear();
            // Only unblocked doorways are candidates, but blocked ones stay in open and still take
            // part in loop tests and CloseLoop.
            foreach (MixPort port in open) if (!port.Blocked) _free.Add(port);
            if (_free.Count == 0) {
                if (CloseLoop(open, required)) return true;
                // A loosened pass may legitimately discover that it still has
                // no door to take. Retry once later as closely as the piece
                // rules permit before accepting the plan.
                if (low && !_loose && open.Count > 0) {
                    _loose = true;
                    // Unblocking gives every doorway a second try under the loose rules; returning
                    // false without finishing lets the next Step pick them up. _loose stays set,
                    // so this branch runs at most once per low spell.
                    foreach (MixPort dead in open) dead.Blocked = false;
                    return false;
                }
                Finished = true;
                return false;
            }

            // Pick's result indexes _free, so it must lie below the count.
            MixPort doorway = _free[Pick(_free.Count)];
            _order.Clear();
            // Only pieces allowed at this doorway's depth that have at least one door of its type
            // are kept, then shuffled by weight so that choices within one rank come out in
            // weighted random order.
            foreach (MixPiece piece in Pieces)
                if (Offered(piece, doorway.Order, required) && HasDoor(piece, doorway.Type))
                    _order.Add(piece);
            DungeonSwapRules.Shuffle(_order, piece => piece.Weight, Range);

            bool requiredFirst = DungeonSwapRules.RequiredFirst(required, Rooms, Goal, _free.Count);
            // Stairs are favoured on a step only when the bias is positive and Value() falls below
            // it; required-first mode suppresses this.
            bool stair = !requiredFirst && StairBias > 0 && Value() < StairBias;
            bool last = _free.Count == 1;
            // Under the loose pass the run is treated as zero, so Offer never caps hallways.
            int run = _loose ? 0 : doorway.Run;
            List<Choice> choices = new List<Choice>();
            foreach (MixPiece piece in _order) {
                foreach (MixDoor door in piece.Doors) {
                    if (!Same(door.Type, doorway.Type)) continue;
                    DungeonMixRules.Attach(
                        doorway.Pos, doorway.Rot, door.Pos, door.Rot, out MixVec pos, out MixQuat rot);
                    bool loop = Loops(open, doorway, piece, door, pos, rot);
                    choices.Add(new Choice {
                        Piece = piece,
                        Door = door,
                        Pos = pos,
                        Rot = rot,
                        Loop = loop,
                        Rank = DungeonMixRules.Offer(
                            Required(piece), piece.Stair, piece.Hall, loop, requiredFirst, stair, run)
                    });
                }
            }

            // OrderOffers is stable, so within a rank choices keep the shuffled piece order and
            // each piece's door order. int.MaxValue entries stay at the tail, which is why the
            // loop can stop at the first one.
            DungeonMixRules.OrderOffers(choices, choice => choice.Rank);
            Choice heldBack = null;
            foreach (Choice choice in choices) {
                if (choice.Rank == int.MaxValue) break;
                if (!Fits(choice.Piece, choice.Pos, choice.Rot)) continue;
                // A single-door piece never takes the last free doorway at once,
                // and any other piece needs a required role, a loop, a terminal
                // name or a continuation. The first such choice is kept back.
                if ((choice.Piece.Doors.Length < 2 && last) ||
                    (choice.Rank != 0 && !choice.Loop &&
                    !DungeonMixRules.Terminal(choice.Piece.Name, Required(choice.Piece)) &&
                    !Continues(doorway, choice, required))) {
                    // Only the first held-back choice is kept, which is also the best-ranked one
                    // among them.
                    if (heldBack == null) heldBack = choice;
                    continue;
                }
                if (Place(doorway, choice.Piece, choice.Door, choice.Pos, choice.Rot)) return true;
            }
            // Fall back to the kept choice when this was the last free doorway
            // or the pass has been loosened.
            if (heldBack != null && (last || _loose) &&
                Place(doorway, heldBack.Piece, heldBack.Door, heldBack.Pos, heldBack.Rot)) return true;
            // Blocking drops this doorway from _free on later steps until a loose pass unblocks
            // it.
            doorway.Blocked = true;
            return false;
        }

        /// <summary>
        /// Null and empty types compare equal; the comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.Ordinal);

        private static bool HasDoor(MixPiece piece, string type) {
            foreach (MixDoor door in piece.Doors) if (Same(door.Type, type)) return true;
            return false;
        }

        /// <summary>
        /// A piece is offered only at or beyond its MinOrder depth, and SkipEncounter may further
        /// drop it under OneEncounter.
        /// </summary>
        private bool Offered(MixPiece piece, int order, bool required) =>
            order >= piece.MinOrder && !DungeonSwapRules.SkipEncounter(OneEncounter, required, Required(piece));

        // Does one of the proposed piece's other doors point straight into
        // a still-open doorway other than the one being used?
        private static bool Loops(IReadOnlyList<MixPort> open, MixPort port, MixPiece piece, MixDoor used,
            MixVec pos, MixQuat rot) {
            // The used door sits on port itself, so that door and port are both skipped.
            foreach (MixDoor door in piece.Doors) {
                if (ReferenceEquals(door, used)) continue;
                MixVec doorPos = DungeonMixRules.PortPos(pos, rot, door.Pos);
                MixVec forward = DungeonMixRules.Forward(DungeonMixRules.PortRot(rot, door.Rot));
                foreach (MixPort other in open) {
                    if (ReferenceEquals(other, port)) continue;
                    if (DungeonMixRules.Meets(
                            doorPos, forward, door.Type,
                            other.Pos, DungeonMixRules.Forward(other.Rot), other.Type)) return true;
                }
            }
            return false;
        }

        // Look a short way ahead: could some offered piece fit on another
        // door of the proposed piece without overlapping it?
        private bool Continues(MixPort port, Choice choice, bool required) {
            MixPiece from = choice.Piece;
            // The look-ahead works one doorway deeper. A hallway extends the run by one and
            // anything else resets it: a hallway on a doorway with Run 1 gives run 2, so further
            // hallways are then skipped unless loose.
            int run = from.Hall ? port.Run + 1 : 0;
            IReadOnlyList<MixPiece> pieces = Pieces;
            // Starting at a random index and wrapping round spreads the limited checks over the
            // whole piece list; the zero test keeps Pick from being asked for an empty range.
            int start = pieces.Count == 0 ? 0 : Pick(pieces.Count);
            for (int checks = 0, n = 0; n < pieces.Count && checks < FollowPieces; n++) {
                MixPiece piece = pieces[(start + n) % pieces.Count];
                if (!Offered(piece, port.Order + 1, required)) continue;
                if (!_loose && piece.Hall && run >= 2) continue;
                // Only pieces that pass both filters count toward FollowPieces.
                checks++;

                foreach (MixDoor used in from.Doors) {
                    if (ReferenceEquals(used, choice.Door)) continue;
                    MixVec pos = DungeonMixRules.PortPos(choice.Pos, choice.Rot, used.Pos);
                    MixQuat rot = DungeonMixRules.PortRot(choice.Rot, used.Rot);
                    foreach (MixDoor door in piece.Doors) {
                        if (!Same(door.Type, used.Type)) continue;
                        DungeonMixRules.Attach(
                            pos, rot, door.Pos, door.Rot, out MixVec p, out MixQuat r);
                        // The proposed piece is not placed yet, so overlap with it is tested here
                        // before Fits.
                        if (DungeonMixRules.Overlaps(
                                p, r, piece.X, piece.Y, piece.Z,
                                choice.Pos, choice.Rot, from.X, from.Y, from.Z)) continue;
                        if (Fits(piece, p, r)) return true;
                    }
                }
            }
            return false;
        }

        // With no free doorway left, a non-hallway piece may still close a
        // loop on any open doorway.
        private bool CloseLoop(IReadOnlyList<MixPort> open, bool required) {
            // Blocked doorways are included, since a loop only has to land on an open doorway.
            // Hallways are excluded, and the first piece that loops, fits and is placed wins.
            foreach (MixPort connection in open) {
                foreach (MixPiece piece in Pieces) {
                    if (piece.Hall || !Offered(piece, connection.Order, required)) continue;
                    foreach (MixDoor door in piece.Doors) {
                        if (!Same(door.Type, connection.Type)) continue;
                        DungeonMixRules.Attach(
                            connection.Pos, connection.Rot, door.Pos, door.Rot,
                            out MixVec pos, out MixQuat rot);
                        if (!Loops(open, connection, piece, door, pos, rot) ||
                            !Fits(piece, pos, rot) ||
                            !Place(connection, piece, door, pos, rot)) continue;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
