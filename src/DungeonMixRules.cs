/*
 * Supplies the engine-free geometry and ranking rules the layout uses: a small vector and
 * quaternion pair, door attachment and facing tests, bounds and oriented-box overlap checks, and
 * name- and size-based piece classification. Attach is built so that PortPos undoes it, meaning a
 * door attached with Attach lands exactly on the doorway it was attached to. Offer produces ranks
 * 0 to 5 or int.MaxValue, and OrderOffers sorts only those six ranks, leaving anything else at the
 * tail. Every method is a pure function of its arguments and the constants.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Dungeons {
    /// <summary>
    /// Immutable three-component vector; Sqr is the squared length, used to compare distances
    /// without a square root.
    /// </summary>
    public readonly struct MixVec {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public MixVec(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Sqr => X * X + Y * Y + Z * Z;

        public static MixVec operator +(MixVec a, MixVec b) => new MixVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static MixVec operator -(MixVec a, MixVec b) => new MixVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static MixVec operator *(MixVec a, float s) => new MixVec(a.X * s, a.Y * s, a.Z * s);
    }

    /// <summary>
    /// Quaternion with X, Y, Z as the imaginary parts and W as the real part; Identity is no
    /// rotation.
    /// </summary>
    public readonly struct MixQuat {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float W;

        public MixQuat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static MixQuat Identity => new MixQuat(0, 0, 0, 1);
        /// <summary>
        /// A 180-degree turn about the Y axis, which maps +Z to -Z and so reverses a doorway's
        /// outward ray.
        /// </summary>
        public static MixQuat HalfTurn => new MixQuat(0, 1, 0, 0);

        /// <summary>
        /// Hamilton product; rotating a vector by Mul(a, b) applies b first, then a.
        /// </summary>
        public static MixQuat Mul(MixQuat a, MixQuat b) => new MixQuat(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
            a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        /// <summary>
        /// Conjugate divided by the squared norm, so non-unit quaternions also invert; a zero
        /// quaternion has no inverse and yields Identity instead.
        /// </summary>
        public static MixQuat Inverse(MixQuat q) {
            float length = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            return length == 0 ? Identity : new MixQuat(-q.X / length, -q.Y / length, -q.Z / length, q.W / length);
        }

        /// <summary>
        /// Computes q v q⁻¹ with v as a pure quaternion, which preserves length even for a non-unit
        /// q, so rotated unit axes stay unit length.
        /// </summary>
        public static MixVec Rotate(MixQuat q, MixVec v) {
            MixQuat r = Mul(Mul(q, new MixQuat(v.X, v.Y, v.Z, 0)), Inverse(q));
            return new MixVec(r.X, r.Y, r.Z);
        }
    }

    // Engine-free room placement rules.
    public static class DungeonMixRules {
        /// <summary>
        /// A hallway whose run has reached this count is ranked int.MaxValue by Offer.
        /// </summary>
        public const int CorridorCap = 2;

        // Hallways are at most this long on their longer horizontal axis.
        public const int HallSpan = 15;

        /// <summary>
        /// Squared in Meets so the distance test needs no root; Overlaps also shrinks the new box
        /// by it.
        /// </summary>
        public const float DoorMeet = 0.1f;
        /// <summary>
        /// Compared against the dot of two unit forward rays, so below -0.9 means within roughly 26
        /// degrees of exactly opposite.
        /// </summary>
        public const float DoorFace = -0.9f;

        /// <summary>
        /// Added to every separating-axis bound, so a gap must exceed it to count; boxes closer
        /// than this are treated as overlapping.
        /// </summary>
        private const float TerminalEpsilon = 0.0001f;

        /// <summary>
        /// Flagged pieces and empty names are rejected first, then anything longer than HallSpan.
        /// Excluding words are checked before including ones, so "CorridorRoom" is not a hallway,
        /// while a 4 by 12 "Bend_A" is.
        /// </summary>
        public static bool Hallway(
            string name, int sizeX, int sizeZ,
            bool entrance, bool endCap, bool divider) {
            if (entrance || endCap || divider || string.IsNullOrEmpty(name)) return false;
            if ((Math.Abs(sizeX) > Math.Abs(sizeZ) ? Math.Abs(sizeX) : Math.Abs(sizeZ)) > HallSpan) return false;
            string lower = name.ToLowerInvariant();
            if (lower.IndexOf("shrine", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("room", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("cross", StringComparison.Ordinal) >= 0) return false;
            return lower.IndexOf("corridor", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("bend", StringComparison.Ordinal) >= 0;
        }

        // Required depth/boss pieces are always valid ends. The name list only
        // helps small vanilla terminal rooms and odd custom encounter pieces.
        public static bool Terminal(string name, bool required) {
            // Case-insensitive substring match on the lowercased name.
            if (required) return true;
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.IndexOf("shrine", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("burial", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("treasure", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("boss", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("hildir", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("lake", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("loot", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("crystal", StringComparison.Ordinal) >= 0;
        }

        // A piece with at most one playable link is a dead end unless it is
        // the entrance or a terminal.
        public static bool DeadEnd(int playableLinks, bool entrance, bool terminal) =>
            !entrance && !terminal && playableLinks <= 1;

        // Required pieces come first when asked for, then stairs when asked
        // for. Loops always precede ordinary hallways, and a hallway run at
        // the corridor cap is not offered at all.
        public static int Offer(bool required, bool stair, bool hallway, bool loop,
            bool requiredFirst, bool stairFirst, int run) {
            // The cap is checked first, so even a required or stair hallway is withheld at run 2
            // or more. For example, a looping non-hallway with neither first flag gets 2, and the
            // same piece without a loop gets 3.
            if (hallway && run >= CorridorCap) return int.MaxValue;
            if (requiredFirst && required) return 0;
            if (stairFirst && stair) return 1;
            if (loop && !hallway) return 2;
            if (!hallway) return 3;
            if (loop) return 4;
            return 5;
        }

        // Stable in-place sort with deterministic bucket construction.
        public static void OrderOffers<T>(IList<T> items, Func<T, int> rank) {
            // For each rank 0 to 5, matching items are pulled forward to start by shifting the
            // items in between down one slot; scanning left to right keeps equal ranks in order.
            // Ranks [3,0,3,1] become [0,1,3,3]. Other ranks such as int.MaxValue never move and
            // end up last in their original order. The cost is quadratic in the list length.
            int start = 0;
            for (int wanted = 0; wanted <= 5; wanted++) {
                for (int i = start; i < items.Count; i++) {
                    if (rank(items[i]) != wanted) continue;
                    T moved = items[i];
                    for (int j = i; j > start; j--) items[j] = items[j - 1];
                    items[start++] = moved;
                }
            }
        }

        // Solve the new room's local root so its chosen local door appears on
        // the existing result-port ray, now rotated through a half turn.
        public static void Attach(MixVec portPos, MixQuat portRot,
            MixVec connPos, MixQuat connRot, out MixVec pos, out MixQuat rot) {
            // ray is the doorway's rotation turned to face back into it. rot is chosen so that rot
            // times connRot equals ray, making the new door face opposite the doorway.
            MixQuat ray = MixQuat.Mul(portRot, MixQuat.HalfTurn);
            rot = MixQuat.Mul(ray, MixQuat.Inverse(connRot));
            // Placing the root at portPos minus the rotated door offset makes PortPos(pos, rot,
            // connPos) equal portPos exactly.
            pos = portPos - MixQuat.Rotate(rot, connPos);
        }

        /// <summary>
        /// Turns a room-local door offset into world space: rotate by the room rotation, then add
        /// the room position.
        /// </summary>
        public static MixVec PortPos(MixVec roomPos, MixQuat roomRot, MixVec local) =>
            roomPos + MixQuat.Rotate(roomRot, local);

        /// <summary>
        /// A door's world rotation: its local rotation applied first, then the room rotation.
        /// </summary>
        public static MixQuat PortRot(MixQuat roomRot, MixQuat local) => MixQuat.Mul(roomRot, local);

        // The doorway ray is the rotation's local +Z axis.
        public static MixVec Forward(MixQuat rot) =>
            MixQuat.Rotate(rot, new MixVec(0, 0, 1));

        // Two doors agree only when their types match, their positions lie
        // within the meeting distance and their normals oppose.
        public static bool Meets(MixVec pos, MixVec forward, string type, MixVec otherPos,
            MixVec otherForward, string otherType) =>
            string.Equals(type ?? "", otherType ?? "", StringComparison.Ordinal) &&
            (pos - otherPos).Sqr < DoorMeet * DoorMeet &&
            forward.X * otherForward.X + forward.Y * otherForward.Y + forward.Z * otherForward.Z < DoorFace;

        // Every corner of the room's rotated box must lie within the bounds;
        // a corner may touch but may not poke through. Without a size only
        // the room position itself is tested.
        public static bool Inside(MixVec center, MixVec size, MixVec pos, MixQuat rot,
            int roomX, int roomY, int roomZ) {
            // A zero X or Z size falls back to the position test, while a zero Y size still runs
            // the corner loop with flat corners.
            if (roomX == 0 || roomZ == 0) return Contains(center, size, pos);
            MixVec half = new MixVec(roomX * 0.5f, roomY * 0.5f, roomZ * 0.5f);
            // The three loops visit all eight sign combinations of the half-extents; a 10 by 4 by
            // 6 room has corners at (±5, ±2, ±3) before rotation.
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = -1; sz <= 1; sz += 2) {
                MixVec corner = pos + MixQuat.Rotate(rot, new MixVec(
                    half.X * sx, half.Y * sy, half.Z * sz));
                if (!Contains(center, size, corner)) return false;
            }
            return true;
        }

        public static bool Contains(MixVec center, MixVec size, MixVec point) {
            // Inclusive comparisons on an axis-aligned box, so a point exactly on a face counts as
            // inside.
            MixVec half = size * 0.5f;
            return point.X >= center.X - half.X && point.X <= center.X + half.X &&
                point.Y >= center.Y - half.Y && point.Y <= center.Y + half.Y &&
                point.Z >= center.Z - half.Z && point.Z <= center.Z + half.Z;
        }

        // Oriented-box intersection. Separating axis theorem covers face
        // axes and all edge-edge axes. The new room is shrunk by the door
        // meeting distance, so a connector may touch its consumed opening
        // but must not share interior volume. Unsized boxes never overlap.
        public static bool Overlaps(MixVec pos, MixQuat rot,
            int sizeX, int sizeY, int sizeZ,
            MixVec otherPos, MixQuat otherRot,
            int otherX, int otherY, int otherZ) {
            // A zero X or Z size on either box marks it as unsized.
            if (sizeX == 0 || sizeZ == 0 || otherX == 0 || otherZ == 0) return false;
            // A cheap early out: half the sum of all six sizes is at least the sum of both
            // half-diagonals, so centres farther apart than this cannot touch.
            float radius = 0.5f * (Math.Abs(sizeX) + Math.Abs(sizeY) + Math.Abs(sizeZ) +
                Math.Abs(otherX) + Math.Abs(otherY) + Math.Abs(otherZ));
            if ((pos - otherPos).Sqr > radius * radius) return false;
            // Shrinking each size by DoorMeet pulls every face of the new box in by 0.05; size 8
            // gives half 3.95. Rooms touching only face to face are then separated by far more
            // than TerminalEpsilon.
            MixVec half = Half(sizeX - DoorMeet, sizeY - DoorMeet, sizeZ - DoorMeet);
            MixVec otherHalf = Half(otherX, otherY, otherZ);
            MixVec[] axes = Axes(rot);
            MixVec[] otherAxes = Axes(otherRot);
            MixVec delta = otherPos - pos;
            // Face axes of both boxes. On a box's own axis its projected half-length is simply
            // that half-size, so only the other box needs Extent.
            for (int i = 0; i < 3; i++) {
                if (Separated(delta, axes[i], 0 == i ? half.X : 1 == i ? half.Y : half.Z, otherHalf, otherAxes) ||
                    Separated(delta, otherAxes[i], 0 == i ? otherHalf.X : 1 == i ? otherHalf.Y : otherHalf.Z, half, axes)) return false;
            }
            // Edge-edge axes come from cross products. Nearly parallel edges give a near-zero
            // vector and are skipped, since the face axes already cover that case. These axes are
            // not normalised, but both sides of Gap scale with the axis length.
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) {
                MixVec axis = Cross(axes[i], otherAxes[j]);
                if (axis.Sqr < 1e-8f) continue;
                if (Gap(delta, axis, axes, half, otherAxes, otherHalf)) return false;
            }
            return true;
        }

        private static MixVec Half(float x, float y, float z) =>
            new MixVec(Math.Abs(x) * 0.5f, Math.Abs(y) * 0.5f, Math.Abs(z) * 0.5f);

        private static MixVec[] Axes(MixQuat rot) => new[] {
            MixQuat.Rotate(rot, new MixVec(1, 0, 0)),
            MixQuat.Rotate(rot, new MixVec(0, 1, 0)),
            MixQuat.Rotate(rot, new MixVec(0, 0, 1))
        };

        private static MixVec Cross(MixVec a, MixVec b) => new MixVec(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

        private static float Dot(MixVec a, MixVec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Projected half-length onto axis of a box given by its three unit axes and half-sizes.
        /// </summary>
        private static float Extent(MixVec axis, MixVec[] axes, MixVec half) =>
            Math.Abs(Dot(axis, axes[0])) * half.X +
            Math.Abs(Dot(axis, axes[1])) * half.Y +
            Math.Abs(Dot(axis, axes[2])) * half.Z;

        /// <summary>
        /// True when the centre distance along axis exceeds both projected half-lengths plus the
        /// epsilon, meaning the boxes do not overlap.
        /// </summary>
        private static bool Separated(MixVec delta, MixVec axis, float myHalf,
            MixVec otherHalf, MixVec[] otherAxes) =>
            Math.Abs(Dot(delta, axis)) > myHalf + Extent(axis, otherAxes, otherHalf) + TerminalEpsilon;

        /// <summary>
        /// Same test as Separated, for an axis that belongs to neither box, so both extents are
        /// projected.
        /// </summary>
        private static bool Gap(MixVec delta, MixVec axis,
            MixVec[] aAxes, MixVec aHalf, MixVec[] bAxes, MixVec bHalf) =>
            Math.Abs(Dot(delta, axis)) > Extent(axis, aAxes, aHalf) + Extent(axis, bAxes, bHalf) + TerminalEpsilon;
    }
}
