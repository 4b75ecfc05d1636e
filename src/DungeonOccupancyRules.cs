/*
 * Holds pure rules for dungeon occupancy: reconciling player IDs, deciding when away entries may
 * clear, timing chest writes, room bounds, and encoding away sets. Away sets are stored as
 * concatenated 64-bit integers, and 0 stands for an unidentified player.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyriBex.Dungeons;

/// <summary>Pure rules of dungeon occupancy.</summary>
public static class DungeonOccupancyRules
{
    /// <summary>
    /// Marks a departure whose player could not be identified.
    /// </summary>
    public const long UnknownPlayer = 0;

    public const double PlainChestFlushSeconds = 10;

    public static bool ChestWritesSettled(double now, double outsideSince) =>
        now - outsideSince >= PlainChestFlushSeconds;

    /// <summary>Absence is blocked without evidence or while either position is inside.</summary>
    public static bool Blocks(bool evidence, bool characterInside, bool referenceInside) =>
        !evidence | characterInside | referenceInside;

    /// <summary>The away bits may clear only for the exact recorded player under full absence.</summary>
    public static bool CanClearAway(long recorded, long observed, bool evidence,
        bool characterInside, bool referenceInside)
    { return recorded != UnknownPlayer && recorded == observed && !Blocks(evidence, characterInside, referenceInside); }

    /// <summary>The character's ID wins; an unknown one falls back to the announced ID,
    /// and a conflicting announced ID yields the unknown player.</summary>
    public static long PeerPlayerId(long characterId, long announcedId)
    {
        if (characterId == UnknownPlayer) return announcedId;
        // With character 0 and announced 5, the result is 5. With character 7 and announced 9, it
        // is 0. With character 7 and announced 0 or 7, it is 7.
        return announcedId == UnknownPlayer || announcedId == characterId ? characterId : UnknownPlayer;
    }

    /// <summary>Whether a local point lies within a room's bounds plus a fixed margin.</summary>
    public static bool RoomCovers(float x, float y, float z, float width, float height, float depth) =>
        Math.Abs(x) <= width * 0.5f + 1f && Math.Abs(z) <= depth * 0.5f + 1f
        && y >= -height * 0.5f - 1f && y <= height * 0.5f + 4f;

    public static byte[] WriteAway(ICollection<long> ids)
    {
        using MemoryStream stream = new(ids.Count * 8);
        using BinaryWriter writer = new(stream);
        // BinaryWriter writes each ID as 8 little-endian bytes in the collection's enumeration
        // order.
        foreach (long id in ids) writer.Write(id);
        return stream.ToArray();
    }

    public static HashSet<long> ReadAway(byte[] bytes)
    {
        HashSet<long> ids = [];
        // Null reads as an empty set.
        if (bytes == null) return ids;
        // A length that is not a multiple of 8 cannot be parsed, so it reads as {UnknownPlayer};
        // for example, 12 bytes yields {0}.
        if (bytes.Length % 8 != 0) { ids.Add(UnknownPlayer); return ids; }
        using BinaryReader reader = new(new MemoryStream(bytes));
        for (int i = 0; i < bytes.Length / 8; i++) ids.Add(reader.ReadInt64());
        return ids;
    }
}
