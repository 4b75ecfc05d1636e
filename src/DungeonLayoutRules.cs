/*
 * Unity-free arithmetic behind the layout checks: counting rooms and floors, matching required
 * names, a breadth-first reachability search over room links, and decoding packed room records.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyriBex.Dungeons;

public static class DungeonLayoutRules
{
    public const float FloorGap = 2F;
    // int hash, float x, y, z, rotation.xyz.
    public const int RoomBytes = 28;
    const int MaximumRooms = 512;

    public static int PlacedRooms(int placed, int capsAndDividers) =>
        placed <= MaximumRooms && placed - capsAndDividers >= 2 ? placed - capsAndDividers : 0;
    /// <summary>
    /// The comparison is exact, so any nonzero size, however small, is still treated as a box.
    /// </summary>
    public static bool PivotOnly(float sizeX, float sizeZ) => sizeX == 0 || sizeZ == 0;
    public static bool Required(IEnumerable<string> required, string room)
    {
        foreach (var name in required)
            if (string.Equals(name, room, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    public static int Floors(IEnumerable<float> heights)
    {
        // Heights are sorted, and a new floor starts wherever the next height rises by more than
        // FloorGap. Example: 0, 1.5, 4 and 4.5 give two floors, since only the step from 1.5 to 4
        // exceeds 2. Small steps chain, so 0, 2, 4 stays one floor.
        var sorted = new List<float>(heights); sorted.Sort();
        int floors = 0;
        for (int index = 0; index < sorted.Count; index++)
            if (index == 0 || sorted[index] - sorted[index - 1] > FloorGap) floors++;
        return floors;
    }
    public static int Reachable(int rooms, IReadOnlyList<(int A, int B)> links)
    {
        // Room 0 is the start; with zero rooms nothing is reached.
        if (rooms < 1) return 0;
        var seen = new HashSet<int> { 0 };
        var pending = new Queue<int>(); pending.Enqueue(0);
        while (pending.Count > 0)
        {
            int room = pending.Dequeue();
            // Each dequeued room scans every link, so the cost grows with rooms times links; link
            // ends outside 0 to rooms-1 are ignored.
            foreach (var link in links)
            {
                int other = link.A == room ? link.B : link.B == room ? link.A : -1;
                if (other >= 0 && other < rooms && seen.Add(other)) pending.Enqueue(other);
            }
        }
        return seen.Count;
    }
    public readonly struct RoomRecord
    {
        public readonly int Hash;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Pitch;
        public readonly float Yaw;
        public readonly float Roll;
        public RoomRecord(int hash, float x, float y, float z, float pitch, float yaw, float roll)
        {
            Hash = hash; X = x; Y = y; Z = z; Pitch = pitch; Yaw = yaw; Roll = roll;
        }
    }
    public static List<RoomRecord> DecodeRooms(byte[] bytes, out string fault)
    {
        // The data must be a 4-byte count followed by whole 28-byte records, and the count must
        // fill it exactly. Example: 60 bytes holds 2 records.
        if (bytes == null || bytes.Length < 4 || (bytes.Length - 4) % RoomBytes != 0)
        { fault = "room data size " + (bytes == null ? 0 : bytes.Length) + " bytes"; return null; }
        using var reader = new BinaryReader(new MemoryStream(bytes));
        int count = reader.ReadInt32();
        if (count <= 0 || count > MaximumRooms || bytes.Length != 4 + count * RoomBytes)
        { fault = "room count " + count + " in " + bytes.Length + " bytes"; return null; }
        List<RoomRecord> rooms = new(count);
        for (int index = 0; index < count; index++)
            rooms.Add(new(reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        fault = null;
        return rooms;
    }
}
