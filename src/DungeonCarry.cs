/*
 * Repacks inventories taken from chests into new chest inventories and places them as wood chests
 * in a dungeon's start room. Pack parses each raw inventory record by record, keeping each
 * record's bytes and the offsets of its slot and count. It then splits stacks above their limit
 * and rewrites slot and count in copies, filling 5-by-2 chests per format version. Each written
 * chest is parsed and compared again before it is returned. Place finds floor spots near the
 * entrance, writes one chest object per packed inventory, and leaves a reason in LastMiss when
 * spots run short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons
{
    internal static class DungeonCarry
    {
        /// <summary>
        /// The 5-by-2 layout gives 10 slots per chest; with at most 32 chests, that is 320 slots in
        /// total.
        /// </summary>
        private const int Width = 5, Height = 2, Capacity = Width * Height, MaximumChests = 32;
        private static readonly int ChestHash = "piece_chest_wood".GetStableHashCode();
        internal static string LastMiss;
        private sealed class Stack
        {
            /// <summary>
            /// Bytes is one stack record copied as read. CellOffset and CountOffset are positions
            /// within it, and CountOffset is -1 when there is no count field to rewrite.
            /// </summary>
            internal byte[] Bytes; internal int CellOffset, CountOffset, Count, Maximum;
            internal bool Compact;
        }

        internal static List<byte[]> Pack(DungeonContents.Plan contents)
        {
            // Sorted by format version, so no chest mixes versions and lower versions are written
            // first.
            var grouped = new SortedDictionary<int, List<Stack>>();
            foreach (var carried in contents.Carry)
            {
                var input = new ZPackage(carried.Item2); int version = input.ReadInt();
                // Only versions 100 to 110 are parsed; from 108 on, the count is a ushort instead
                // of an int.
                if (version < 100 || version > 110) throw new InvalidDataException("chest format");
                bool compact = version >= 108;
                int count = compact ? input.ReadUShort() : input.ReadInt();
                // The count may not exceed the byte length, which bounds the loop on corrupt data.
                if (count <= 0 || count > carried.Item2.Length) throw new InvalidDataException("chest count");
                if (!grouped.TryGetValue(version, out var list)) grouped.Add(version, list = new List<Stack>());
                // Slots within one source chest must be unique, and every byte of it must be
                // consumed.
                var cells = new HashSet<Vector2i>();
                for (int i = 0; i < count; i++)
                {
                    var stack = ReadStack(input, carried.Item2, version, compact, out var cell);
                    if (!cells.Add(cell)) throw new InvalidDataException("duplicate chest slot"); list.Add(stack);
                }
                if (input.GetPos() != carried.Item2.Length) throw new InvalidDataException("extra chest inventory data");
            }
            var chests = new List<byte[]>();
            foreach (var version in grouped)
            {
                bool compact = version.Key >= 108;
                var slots = new List<byte[]>();
                foreach (var stack in version.Value)
                {
                    // Refuses when this stack's pieces no longer fit: with 3 chests written and 4
                    // slots used, (32 − 3) × 10 − 4 = 286 slots remain.
                    if (DungeonSwapRules.SplitCount(stack.Count, stack.Maximum) > (MaximumChests - chests.Count) * Capacity - slots.Count)
                        throw new InvalidDataException("too many carry chests");
                    // Splits into pieces of at most Maximum: a Count of 250 with a Maximum of 100
                    // gives 100, 100 and 50, each in the next slot. Ten slots close a chest.
                    for (int left = stack.Count; left > 0; )
                    {
                        int count = Math.Min(left, stack.Maximum);
                        slots.Add(WithPlacement(stack, slots.Count, count));
                        left -= count;
                        if (slots.Count == Capacity) { chests.Add(WriteChest(version.Key, compact, slots)); slots.Clear(); }
                    }
                }
                // The leftover slots of this version form a final, partly filled chest.
                if (slots.Count != 0) chests.Add(WriteChest(version.Key, compact, slots));
            }
            return chests;
        }

        private static Stack ReadStack(ZPackage input, byte[] bytes, int version, bool compact, out Vector2i cell)
        {
            int start = input.GetPos();
            int hash; int countOffset; int count; int cellOffset;
            if (compact)
            {
                var (readHash, itemData) = ItemDrop.ItemData.Load(input, (Version.Item)version);
                hash = readHash; count = itemData.m_stack; cell = itemData.m_gridPos;
                // Compact records keep the slot at offset 4. The count sits at 8 when bit 8 of
                // byte 7 is set, at 10 when bit 4 is also set, and otherwise the offset is -1.
                cellOffset = 4; byte mask = bytes[start + 7];
                countOffset = (mask & 8) != 0 ? 8 + ((mask & 4) != 0 ? 2 : 0) : -1;
            }
            else
            {
                // Legacy records are read field by field, so the count and slot offsets come from
                // the stream position. The later fields are read only to find where the record
                // ends.
                hash = input.ReadString().GetStableHashCode(); countOffset = input.GetPos() - start;
                count = input.ReadInt(); input.ReadSingle(); cellOffset = input.GetPos() - start;
                cell = input.ReadVector2i(); input.ReadBool();
                if (version >= 101) input.ReadInt(); if (version >= 102) input.ReadInt();
                if (version >= 103) { input.ReadLong(); input.ReadString(); }
                if (version >= 104) { int fields = input.ReadInt(); if (fields < 0 || fields > bytes.Length) throw new InvalidDataException("legacy custom fields"); for (int i = 0; i < fields; i++) { input.ReadString(); input.ReadString(); } }
                if (version >= 105) input.ReadInt(); if (version >= 106) input.ReadBool(); if (version == 107) input.ReadBool();
            }
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // An unknown prefab, an empty stack or a negative slot rejects the whole carry.
            if (hash == 0 || item == null || count <= 0 || cell.x < 0 || cell.y < 0) throw new InvalidDataException("chest item prefab, count or slot");
            var data = item.m_itemData;
            // Uses NativeMaximum when it is set, else the prefab's max stack size, capped at 65535
            // so a piece fits the compact ushort count.
            int maximum = Math.Min(65535, InventoryPersistence.NativeMaximum?.Invoke(data) ?? data.m_shared.m_maxStackSize);
            if (maximum <= 0) throw new InvalidDataException("chest item stack limit");
            var raw = new byte[input.GetPos() - start]; Buffer.BlockCopy(bytes, start, raw, 0, raw.Length);
            return new Stack { Bytes = raw, CellOffset = cellOffset, CountOffset = countOffset, Compact = compact, Count = count, Maximum = maximum };
        }

        private static byte[] WithPlacement(Stack stack, int index, int count)
        {
            // Each piece gets its own copy. Slot index i goes to column i % 5 and row i / 5, so 7
            // becomes (2, 1); compact records take two bytes, legacy ones two ints.
            var bytes = (byte[])stack.Bytes.Clone();
            using (var stream = new MemoryStream(bytes)) using (var writer = new BinaryWriter(stream))
            {
                stream.Position = stack.CellOffset;
                if (stack.Compact) { writer.Write((byte)(index % Width)); writer.Write((byte)(index / Width)); }
                else { writer.Write(index % Width); writer.Write(index / Width); }
                if (stack.CountOffset >= 0) { stream.Position = stack.CountOffset; if (stack.Compact) writer.Write((ushort)count); else writer.Write(count); }
                return bytes;
            }
        }

        private static byte[] WriteChest(int version, bool compact, List<byte[]> slots)
        {
            using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory))
            {
                // The header matches what Pack reads: the version as an int, then the slot count
                // as a ushort or an int.
                writer.Write(version);
                if (compact) writer.Write((ushort)slots.Count); else writer.Write(slots.Count);
                foreach (var slot in slots) writer.Write(slot);
                // Re-parsing checks that each slot lands at its grid position, stays within its
                // limit and round-trips byte for byte, and that nothing trails.
                var bytes = memory.ToArray(); var verify = new ZPackage(bytes); verify.ReadInt();
                int count = compact ? verify.ReadUShort() : verify.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    var stack = ReadStack(verify, bytes, version, compact, out var cell);
                    if (cell.x != i % Width || cell.y != i / Width || stack.Count > stack.Maximum || !stack.Bytes.SequenceEqual(slots[i]))
                        throw new InvalidDataException("carry chest verification");
                }
                if (count != slots.Count || verify.GetPos() != bytes.Length) throw new InvalidDataException("carry chest length");
                return bytes;
            }
        }

        internal static bool Place(Room start, IReadOnlyList<byte[]> packed, IReadOnlyList<ZDO> generated)
        {
            LastMiss = null;
            // Nothing to carry counts as success.
            if (packed.Count == 0) return true;
            var prefab = ZNetScene.instance.GetPrefab(ChestHash);
            var chest = prefab == null ? null : prefab.GetComponent<Container>();
            var view = prefab == null ? null : prefab.GetComponent<ZNetView>();
            // The prefab must persist, hold at least 5 by 2 slots and be public, so every packed
            // chest fits and any player can open it.
            if (chest == null || view == null || !view.m_persistent || chest.m_width < Width ||
                chest.m_height < Height || chest.m_privacy != Container.PrivacySetting.Public)
            { LastMiss = "wood chest prefab unusable"; return false; }
            var positions = Spots(start, packed.Count, generated, out string misses);
            if (positions.Count != packed.Count) { LastMiss = packed.Count + " chests, " + positions.Count + " spots in " + start.name + " " + start.m_size + "; " + misses; return false; }
            for (int i = 0; i < packed.Count; i++)
            {
                var zdo = ZDOMan.instance.CreateNewZDO(positions[i], ChestHash);
                zdo.SetPrefab(ChestHash); zdo.Persistent = true; zdo.Type = view.m_type;
                zdo.Distant = view.m_distant; zdo.SetRotation(start.transform.rotation);
                // Marked as already holding its default items and as player-filled, then given the
                // packed inventory.
                zdo.Set(ZDOVars.s_addedDefaultItems, true); zdo.Set(DungeonContents.PlayerFilledKey, true);
                zdo.Set(ZDOVars.s_items, packed[i]);
                // The stored array is read back; a mismatch fails placement with LastMiss left
                // null.
                if (!zdo.GetByteArray(ZDOVars.s_items).SequenceEqual(packed[i])) return false;
            }
            return true;
        }

        private static List<Vector3> Spots(Room start, int count, IReadOnlyList<ZDO> generated, out string misses)
        {
            var spots = new List<Vector3>(); var entrance = start.GetEntrance();
            var origin = start.transform; int portal = 0, floor = 0, taken = 0, blocked = 0;
            misses = "no entrance"; if (entrance == null) return spots;
            var candidates = new List<Vector3>();
            // Integer offsets strictly inside the footprint: a size of 8 gives −3 to 3 on that
            // axis, 7 values.
            for (int x = 1 - start.m_size.x / 2; x < start.m_size.x / 2; x++)
                for (int z = 1 - start.m_size.z / 2; z < start.m_size.z / 2; z++)
                    candidates.Add(origin.TransformPoint(new Vector3(x, 0f, z)));
            var entry = entrance.transform.position;
            // Nearest to the entrance first, by squared horizontal distance.
            candidates.Sort((a, b) => HorizontalDistance(a, entry).CompareTo(HorizontalDistance(b, entry)));

            // Brings physics in line with the current transforms, so the raycasts and overlap
            // tests see the room where it now stands.
            Physics.SyncTransforms();
            var colliders = start.GetComponentsInChildren<Collider>();
            var connections = start.GetConnections();
            // Rays start 3 above the entrance and reach 3 + max(2, room height) down.
            float depth = 3f + Math.Max(2f, start.m_size.y);
            foreach (var candidate in candidates)
            {
                // HorizontalDistance is squared, so 2.25 means 1.5 units from a room connection.
                if (Array.Exists(connections, port =>
                    HorizontalDistance(candidate, port.transform.position) < 2.25f)) { portal++; continue; }
                var ray = new Ray(new Vector3(candidate.x, entry.y + 3f, candidate.z), Vector3.down);
                float surface = float.NegativeInfinity;
                foreach (var collider in colliders)
                    if (!collider.isTrigger && collider.Raycast(ray, out var hit, depth) && hit.normal.y >= .8f)
                        surface = Math.Max(surface, hit.point.y);
                if (float.IsNegativeInfinity(surface)) { floor++; continue; }
                var feet = new Vector3(candidate.x, surface + .05f, candidate.z); bool open = true;
                // Rejects spots within 1.5 units (3D) of a generated object, or 1.5 horizontally
                // of a spot already chosen.
                foreach (var zdo in generated) { var d = feet - zdo.GetPosition(); if (d.sqrMagnitude < 2.25f) { open = false; break; } }
                if (!open || spots.Exists(p => HorizontalDistance(feet, p) < 2.25f)) { taken++; continue; }
                // A chest-sized box above the feet; only the room's own colliders block it, and
                // triggers are ignored.
                if (Array.Exists(Physics.OverlapBox(feet + Vector3.up * .65f, new Vector3(.65f, .6f, .55f),
                    origin.rotation, ~0, QueryTriggerInteraction.Ignore),
                    collider => collider.transform.IsChildOf(origin)))
                { blocked++; continue; }
                spots.Add(feet); if (spots.Count == count) break;
            }
            // The counters cover only the candidates examined before enough spots were found.
            misses = "candidates " + candidates.Count + " port " + portal + " no floor " + floor +
                " taken " + taken + " blocked " + blocked + " entry y " + entry.y.ToString("0.0") +
                " room y " + origin.position.y.ToString("0.0");
            return spots;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz;
        }
    }
}
