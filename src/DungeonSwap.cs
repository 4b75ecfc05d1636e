/*
 * Renews one dungeon site at a time on the server. Proxy IDs wait in a queue. TryStart either
 * refreshes a site's fixtures at once through RenewContents, or creates a ResetJob that Tick
 * advances once per ZNet.Update. A job loads room prefabs, builds a vanilla baseline, builds
 * replacement candidates a slice per frame through BuildFrame, and finally runs Attempt to
 * exchange the old generator's objects for the staged ones in the ZDOMan indexes. During each
 * build slice, the generator's static lists, the Unity Random state and ghost init are pointed at
 * a Generation and restored afterwards. SaveFence and Busy hold back saves, snapshots and
 * replication while objects are detached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CyriBex.Dungeons {
    internal static class DungeonSwap {
        /// <summary>
        /// Later code compares phases by order (Phase &lt; Cleanup), so the order of these members
        /// matters. Setup through Finish build the layout, Cleanup tears down one piece per step,
        /// and Done ends the build.
        /// </summary>
        private enum BuildPhase { Setup, Entrance, Rooms, Caps, Doors, Finish, Cleanup, Done }

        /// <summary>
        /// State of the single running reset. Stage 0 builds Baseline, stage 1 builds Replacement
        /// candidates, and stage 2 runs Attempt. Held keeps the prefab references that Begin
        /// requested, and End releases them.
        /// </summary>
        private sealed class ResetJob {
            internal ZDOID Proxy;
            internal ZDOID Old;
            internal Vector2s Zone;
            internal int Layout;
            internal int Seed;
            internal int Stage;
            /// <summary>
            /// The count of async loads still pending: Begin increments it once per requested
            /// prefab and each load callback decrements it.
            /// </summary>
            internal int Waiting;
            internal bool LoadFailed;
            internal int Frames;
            internal double WorstMs;
            /// <summary>
            /// The seed used for the current replacement build; starts equal to Seed and moves to
            /// Seed + Tried or to BestSeed after a rejected candidate.
            /// </summary>
            internal int CandidateSeed;
            internal int Tried;
            /// <summary>
            /// Starting at -1 means the first candidate always counts as best, even with zero rooms
            /// (0 &gt; -1).
            /// </summary>
            internal int BestRooms = -1;
            internal int BestSeed;
            internal bool Rebuilt;
            internal bool GrowthOnly;
            internal bool StrictFrostCave;
            /// <summary>
            /// The playable room count of the layout in place, read only on the first candidate
            /// when GrowthOnly is set; replacements must exceed it.
            /// </summary>
            internal int GrowthFloor;
            internal string Timings = "";
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
            /// <summary>
            /// The vanilla build exists only to measure a baseline room count; its objects and
            /// rooms are discarded during its Cleanup phase.
            /// </summary>
            internal readonly Generation Baseline = new Generation(true);
            internal Generation Replacement = new Generation(false);
            internal readonly List<SoftReferenceableAssets.SoftReference<GameObject>> Held = new List<SoftReferenceableAssets.SoftReference<GameObject>>();
        }

        /// <summary>
        /// All state for one build in progress. Placed, Open, Doors, Available, Scratch and
        /// Snappers replace the generator's static lists while the build runs. Objects collects
        /// every ZDO created under capture. Random carries the generator's random sequence from one
        /// frame slice to the next.
        /// </summary>
        private sealed class Generation {
            internal readonly bool Vanilla;
            /// <summary>
            /// A positive value switches the build into strict frost cave mode and is the saved
            /// cave's room count that the candidate must satisfy.
            /// </summary>
            internal readonly int SavedFrostRooms;
            internal string FrostShrines;
            internal bool Drop;
            internal Steering Steer;
            internal ZDOMan Manager;
            internal ZDO Generator;
            internal GameObject Root;
            internal GameObject ParkedRooms;
            internal DungeonGenerator Native;
            internal UnityEngine.Random.State Random;
            internal BuildPhase Phase;
            /// <summary>
            /// Objects[0..Detached) have already been removed from the world indexes by
            /// DetachNewObjects; DiscardLast lowers it so the invariant Detached &lt;=
            /// Objects.Count holds.
            /// </summary>
            internal int Detached;
            /// <summary>
            /// The index into Placed up to which rooms have been moved under ParkedRooms.
            /// </summary>
            internal int Parked;
            internal int Attempts;
            /// <summary>
            /// Cap and Door are cursors into Open and Doors, so cap and door placement can advance
            /// one connection per step across frames.
            /// </summary>
            internal int Cap;
            internal int Door;
            internal int Rooms;
            internal int Floors;
            internal int Frames;
            internal double WorstMs;
            internal double LongestRoomMs;
            internal Bounds Bounds;
            internal string TraversalFault;
            internal bool StrictFrostCave => SavedFrostRooms > 0;
            internal readonly List<ZDO> Objects = new List<ZDO>();
            /// <summary>
            /// GameObjects spawned by ghost-initialized ZNetViews during this build, collected by
            /// the ZNetView.Awake postfix and destroyed by DestroyGhosts.
            /// </summary>
            internal readonly List<GameObject> Ghosts = new List<GameObject>();
            internal List<Room> Placed = new List<Room>();
            internal List<RoomConnection> Open = new List<RoomConnection>();
            internal List<RoomConnection> Doors = new List<RoomConnection>();
            internal List<DungeonDB.RoomData> Available = new List<DungeonDB.RoomData>();
            internal List<DungeonDB.RoomData> Scratch = new List<DungeonDB.RoomData>();
            internal List<SnapToGround> Snappers = new List<SnapToGround>();

            internal Generation(bool vanilla, int savedFrostRooms = 0) { Vanilla = vanilla; SavedFrostRooms = savedFrostRooms; }
            /// <summary>
            /// Builds a log fragment, e.g. Frames 3, WorstMs 12.34, LongestRoomMs 4.06 gives "=3f
            /// (worst 12.3ms, longest room 4.1ms, ...)", since "0.0" rounds to one decimal.
            /// </summary>
            internal string Timing() { return "=" + Frames + "f (worst " + WorstMs.ToString("0.0") + "ms, longest room " + LongestRoomMs.ToString("0.0") + "ms, attempts " + Attempts + ", floors " + Floors + ")"; }
        }

        /// <summary>
        /// A persistent object that the site template would place, with its position and rotation
        /// already mapped into world space.
        /// </summary>
        private readonly struct SiteFixture {
            internal readonly GameObject Prefab;
            internal readonly int PrefabHash;
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;

            internal SiteFixture(GameObject prefab, Vector3 position, Quaternion rotation) {
                Prefab = prefab;
                // Storing the stable hash of the prefab name lets the fixture be matched against
                // ZDO.GetPrefab() through the lookup in RenewContents.
                PrefabHash = Utils.GetPrefabName(prefab).GetStableHashCode();
                Position = position;
                Rotation = rotation;
            }
        }

        /// <summary>
        /// Pairs a generator with a SteeredLayout. It keeps the generator's own m_minRooms and
        /// m_maxRooms from before Enlarge overwrites them, so ClearLayout can put them back.
        /// MissingShrines stays null except in frost cave builds.
        /// </summary>
        internal sealed class Steering {
            internal readonly DungeonGenerator Native;
            internal HashSet<string> MissingShrines;
            internal readonly int NativeMinimum;
            internal readonly int NativeSteps;
            internal readonly SteeredLayout Layout;
            internal int Rooms;
            internal bool Finished => Layout.Finished;

            internal Steering(DungeonGenerator native, DungeonRoomTargets targets) {
                Native = native;
                NativeMinimum = native.m_minRooms;
                NativeSteps = native.m_maxRooms;
                // The constructor runs before Enlarge changes native.m_minRooms, so Floor receives
                // the generator's original minimum rather than the target.
                Layout = new SteeredLayout(this) { Goal = targets.Minimum, Floor = native.m_minRooms, StairBias = targets.Levels, OneEncounter = targets.OneEncounter };
            }
        }

        /// <summary>
        /// Adapts DungeonMixLayout to the generator's static lists. Open connections become
        /// MixPorts, available rooms become MixPieces, placement calls the generator's PlaceRoom,
        /// and randomness comes from UnityEngine.Random so the seeded sequence stays in use.
        /// </summary>
        internal sealed class SteeredLayout : DungeonMixLayout {
            private readonly Steering _steer;
            private List<MixPiece> _pieces;
            private ZoneSystem.SpawnMode _mode;
            private readonly Dictionary<RoomConnection, MixPort> _ports = new Dictionary<RoomConnection, MixPort>();
            private readonly Dictionary<Room, int> _runs = new Dictionary<Room, int>();
            private readonly List<MixPort> _open = new List<MixPort>();

            internal SteeredLayout(Steering steer) { _steer = steer; }

            /// <summary>
            /// Called in place of PlaceOneRoom by the SteerRoom prefix. Pieces are read once and
            /// then reused. Ports are rebuilt from m_openConnections on every step because the
            /// generator changes that list between steps. The boolean from the base Step becomes
            /// PlaceOneRoom's result.
            /// </summary>
            internal bool Step(ZoneSystem.SpawnMode mode) {
                _mode = mode;
                _pieces = _pieces ?? ReadPieces(_steer.Native);
                _open.Clear();
                foreach (RoomConnection connection in DungeonGenerator.m_openConnections) _open.Add(PortOf(connection));
                bool more = Step();
                _steer.Rooms = Rooms;
                return more;
            }

            /// <summary>
            /// Ports are cached per connection so each keeps its identity across steps. Run is
            /// copied from the hall run recorded for the owning room, or is 0 when the owner is
            /// unknown.
            /// </summary>
            private MixPort PortOf(RoomConnection connection) {
                if (_ports.TryGetValue(connection, out MixPort port)) return port;
                Room owner = connection.GetComponentInParent<Room>(true);
                int run;
                // For example, a hall piece placed from a port with Run 2 is recorded with 3 in
                // Place, so the ports on its connections get Run 3; a non-hall piece resets the
                // chain to 0.
                port = new MixPort { Type = connection.m_type, Order = connection.m_placeOrder, Tag = connection, Pos = ToMix(connection.transform.position), Rot = ToMix(connection.transform.rotation), Run = owner != null && _runs.TryGetValue(owner, out run) ? run : 0 };
                _ports.Add(connection, port);
                return port;
            }

            /// <summary>
            /// Entrances, end caps and dividers are excluded because other phases place them. Door
            /// positions stay in room-local space. Stair is set when connection heights span more
            /// than 2 units: connections at local y 0 and 4 span 4, so the piece counts as a stair.
            /// A single connection spans 0, and a piece with no connections compares -infinity, so
            /// neither counts.
            /// </summary>
            private static List<MixPiece> ReadPieces(DungeonGenerator native) {
                List<MixPiece> pieces = new List<MixPiece>();
                foreach (DungeonDB.RoomData data in DungeonGenerator.m_availableRooms) {
                    Room piece = data.RoomInPrefab;
                    if (piece == null || piece.m_entrance || piece.m_endCap || piece.m_divider) continue;
                    RoomConnection[] connections = piece.GetConnections();
                    MixDoor[] doors = new MixDoor[connections.Length];
                    float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
                    for (int i = 0; i < doors.Length; i++) {
                        Transform transform = connections[i].transform;
                        doors[i] = new MixDoor { Type = connections[i].m_type, Pos = ToMix(transform.localPosition), Rot = ToMix(transform.localRotation), Tag = connections[i] };
                        float lift = piece.transform.InverseTransformPoint(transform.position).y;
                        lowest = Mathf.Min(lowest, lift);
                        highest = Mathf.Max(highest, lift);
                    }
                    string name = piece.gameObject.name;
                    pieces.Add(new MixPiece { Name = name, X = piece.m_size.x, Y = piece.m_size.y, Z = piece.m_size.z, MinOrder = piece.m_minPlaceOrder, Weight = native.m_alternativeFunctionality ? piece.m_weight : 1f, Hall = DungeonMixRules.Hallway(name, piece.m_size.x, piece.m_size.z, false, false, false), Stair = highest - lowest > 2f, Doors = doors, Tag = data });
                }
                return pieces;
            }

            /// <summary>
            /// This reads the static list, which during BuildFrame is the build's own Placed list,
            /// so the count is the candidate's rooms.
            /// </summary>
            public override int Rooms { get { return DungeonGenerator.m_placedRooms.Count; } }
            protected override IReadOnlyList<MixPiece> Pieces { get { return _pieces; } }
            protected override IReadOnlyList<MixPort> Open { get { return _open; } }
            /// <summary>
            /// In frost cave builds the requirement is met once Place has removed every name from
            /// MissingShrines; otherwise the generator's required-room rule is counted.
            /// </summary>
            protected override bool RequiredPlaced { get { return _steer.MissingShrines != null ? _steer.MissingShrines.Count == 0 : DungeonSwap.RequiredPlaced(_steer.Native); } }
            protected override bool Required(MixPiece piece) { return _steer.MissingShrines != null ? _steer.MissingShrines.Contains(piece.Name) : IsRequired(_steer.Native, piece.Name); }
            protected override float Value() { return Random.value; }
            protected override float Range(float min, float max) { return Random.Range(min, max); }
            protected override int Pick(int count) { return Random.Range(0, count); }
            /// <summary>
            /// A piece with zero X or Z size skips the collision test and always fits.
            /// </summary>
            protected override bool Fits(MixPiece piece, MixVec pos, MixQuat rot) { return piece.X == 0 || piece.Z == 0 || !_steer.Native.TestCollision(((DungeonDB.RoomData)piece.Tag).RoomInPrefab, ToUnity(pos), ToUnity(rot)); }

            /// <summary>
            /// After a successful PlaceRoom, the used connection becomes a door when it allows one.
            /// If it only allows a door when the other side does, the piece's matching door
            /// connection decides. The connection then leaves the open list, the new room records
            /// its hall run, and a placed shrine leaves MissingShrines.
            /// </summary>
            protected override bool Place(MixPort port, MixPiece piece, MixDoor door, MixVec pos, MixQuat rot) {
                RoomConnection connection = (RoomConnection)port.Tag;
                Room placed = _steer.Native.PlaceRoom((DungeonDB.RoomData)piece.Tag, ToUnity(pos), ToUnity(rot), connection, _mode);
                if (placed == null) return false;
                if (connection.m_allowDoor && (!connection.m_doorOnlyIfOtherAlsoAllowsDoor || ((RoomConnection)door.Tag).m_allowDoor)) DungeonGenerator.m_doorConnections.Add(connection);
                DungeonGenerator.m_openConnections.Remove(connection);
                _runs[placed] = piece.Hall ? port.Run + 1 : 0;
                if (_steer.MissingShrines != null) _steer.MissingShrines.Remove(piece.Name);
                return true;
            }

            private static Vector3 ToUnity(MixVec v) { return new Vector3(v.X, v.Y, v.Z); }
            private static Quaternion ToUnity(MixQuat q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
        }

        /// <summary>
        /// Holds keyed by generator ZDOID pause WearNTear updates in an interior zone while that
        /// generator's rooms are loading and spawning. A hold lasts until
        /// DungeonSwapRules.SupportWearHeld returns false for its elapsed time and room state.
        /// </summary>
        private static class LayoutSettle {
            /// <summary>
            /// Mirrors Holds.Count != 0, so the wear prefix can return early without touching the
            /// dictionary.
            /// </summary>
            internal static bool Active;
            private static readonly Dictionary<ZDOID, Hold> Holds = new Dictionary<ZDOID, Hold>();
            /// <summary>
            /// Holding is called for every WearNTear update, so comparing against the frame count
            /// limits Expire to once per frame.
            /// </summary>
            private static int SeenFrame = -1;

            private sealed class Hold {
                internal Vector2s Zone;
                internal float Started;
                internal bool Rooms;
            }

            internal static void Reset() {
                Holds.Clear();
                Active = false;
                SeenFrame = -1;
            }

            /// <summary>
            /// A hold is armed only for a valid generator that sits in an interior and, when the
            /// scene exists, inside the active area. A repeat arm is ignored, so Started stays the
            /// time of the first arm.
            /// </summary>
            internal static void Arm(ZDO generator) {
                if (generator == null || !generator.IsValid()) return;
                Vector3 position = generator.GetPosition();
                if (!Character.InInterior(position)) return;
                if (ZNetScene.instance != null && ZNet.instance != null && ZNetScene.instance.OutsideActiveArea(position)) return;
                ZDOID id = generator.m_uid;
                if (Holds.ContainsKey(id)) return;
                Holds.Add(id, new Hold { Zone = ZoneSystem.GetZone(position), Started = Time.realtimeSinceStartup });
                Active = true;
            }

            /// <summary>
            /// Marks that rooms exist, then drops the hold at once unless the rule still holds it
            /// with rooms present.
            /// </summary>
            internal static void RoomsReady(ZDOID id) {
                if (!Holds.TryGetValue(id, out Hold hold)) return;
                hold.Rooms = true;
                if (DungeonSwapRules.SupportWearHeld(true, true, true, 0, Time.realtimeSinceStartup - hold.Started)) return;
                Holds.Remove(id);
                Active = Holds.Count != 0;
            }

            /// <summary>
            /// True only when some hold's zone equals the zone of this interior position.
            /// </summary>
            internal static bool Holding(Vector3 position) {
                if (SeenFrame != Time.frameCount) {
                    SeenFrame = Time.frameCount;
                    Expire();
                }
                if (!Active || !Character.InInterior(position)) return false;
                Vector2s zone = ZoneSystem.GetZone(position);
                foreach (Hold hold in Holds.Values) if (hold.Zone == zone) return true;
                return false;
            }

            /// <summary>
            /// Expired IDs are gathered first and removed afterwards, because a Dictionary cannot
            /// be changed while it is being enumerated.
            /// </summary>
            private static void Expire() {
                List<ZDOID> expired = null;
                foreach (KeyValuePair<ZDOID, Hold> entry in Holds) {
                    float held = Time.realtimeSinceStartup - entry.Value.Started;
                    if (DungeonSwapRules.SupportWearHeld(true, true, entry.Value.Rooms, 0, held)) continue;
                    if (expired == null) expired = new List<ZDOID>();
                    expired.Add(entry.Key);
                }
                if (expired == null) return;
                foreach (ZDOID id in expired) Holds.Remove(id);
                Active = Holds.Count != 0;
            }
        }

        private static class Patches {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
            private static bool SkipUnsettledSupport(WearNTear __instance, bool __runOriginal) {
                if (!__runOriginal || !LayoutSettle.Active) return __runOriginal;
                return !LayoutSettle.Holding(__instance.transform.position);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(DungeonGenerator), "LoadRoomPrefabsAsync")]
            private static void ArmWhileRoomsLoad(DungeonGenerator __instance) {
                ZNetView view = __instance.m_nview;
                if (view == null) view = __instance.GetComponent<ZNetView>();
                LayoutSettle.Arm(view == null ? null : view.GetZDO());
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(DungeonGenerator), "Spawn")]
            private static void RoomsSpawned(DungeonGenerator __instance) {
                ZNetView view = __instance.m_nview;
                if (view == null) view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo != null) LayoutSettle.RoomsReady(zdo.m_uid);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetView), "Awake")]
            private static void RememberGhost(ZNetView __instance) {
                if (_capture != null && __instance.m_ghost) _capture.Ghosts.Add(__instance.gameObject);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Update")]
            private static void Frame(ZNet __instance) {
                if (!__instance.IsServer()) return;
                if (_job == null) {
                    if (CanStart && DungeonSweep.Active) DungeonSweep.Step();
                    return;
                }
                if (!DungeonReset.Enabled) {
                    End(_job);
                    return;
                }
                Tick();
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "SaveWorld")]
            private static bool DeferSave(bool sync, bool __runOriginal) {
                if (!__runOriginal || !SaveFence.MaySave(sync)) return false;
                if (_job != null) {
                    Generation build = _job.Stage == 0 ? _job.Baseline : _job.Replacement;
                    MwLog.Debug("dungeons world save during reset at " + _job.Zone + " phase=" + build.Phase + " private objects=" + build.Detached + " sync=" + sync);
                    if (sync) End(_job);
                }
                return true;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "StopAll")]
            private static void EndOnStop() {
                if (_job != null) End(_job);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
            private static void RequireSettledSave() {
                if (Busy) throw new InvalidOperationException("world snapshot attempted during dungeon swap");
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
            private static bool HoldReplication(bool __runOriginal) {
                return __runOriginal && !Busy;
            }

            [HarmonyTranspiler]
            [HarmonyPatch(typeof(DungeonGenerator), "PlaceEndCaps")]
            private static IEnumerable<CodeInstruction> StepEndCaps(IEnumerable<CodeInstruction> instructions) {
                CodeInstruction[] code = instructions.ToArray();
                // The loop test is expected in the last five instructions.
                int loop = code.Length - 5;
                _canStepCaps = loop > 3
                    && code[0].opcode == OpCodes.Ldc_I4_0
                    && code[1].opcode == OpCodes.Stloc_0
                    && code[2].opcode == OpCodes.Br
                    && code[2].operand is Label start
                    && code[loop].labels.Contains(start)
                    && code[loop].opcode == OpCodes.Ldloc_0
                    && code[loop + 1].LoadsField(AccessTools.Field(typeof(DungeonGenerator), "m_openConnections"))
                    && code[loop + 2].Calls(AccessTools.PropertyGetter(typeof(List<RoomConnection>), "Count"))
                    && code[loop + 3].opcode == OpCodes.Blt
                    && code[loop + 4].opcode == OpCodes.Ret;
                if (_canStepCaps) {
                    code[0].opcode = OpCodes.Call;
                    code[0].operand = AccessTools.Method(typeof(DungeonSwap), "CapStart");
                    code[loop + 2].opcode = OpCodes.Call;
                    code[loop + 2].operand = AccessTools.Method(typeof(DungeonSwap), "CapLimit");
                }
                return code;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(DungeonGenerator), "PlaceOneRoom")]
            private static bool SteerRoom(DungeonGenerator __instance, ZoneSystem.SpawnMode mode, ref bool __result, bool __runOriginal) {
                Steering steer = _steer;
                if (!__runOriginal || steer == null || steer.Native != __instance) return __runOriginal;
                __result = steer.Layout.Step(mode);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the targets do not ask for a new layout. The Steering is created
        /// before the native limits are raised, so it keeps the original values.
        /// </summary>
        internal static DungeonSwap.Steering Enlarge(DungeonGenerator native, DungeonRoomTargets targets) {
            if (!targets.Layout) return null;
            Steering steer = new Steering(native, targets);
            native.m_minRooms = targets.Minimum;
            native.m_maxRooms = targets.Attempts;
            return steer;
        }

        /// <summary>
        /// next is assigned inside the prepare delegate, which runs after ClearLayout has restored
        /// the native limits, so Enlarge reads the original minimum again rather than the previous
        /// target.
        /// </summary>
        internal static DungeonSwap.Steering RebuildLarger(Steering steer, DungeonRoomTargets targets, List<ZDOID> created, ZoneSystem.SpawnMode mode, int tried) {
            Steering next = null;
            Regenerate(steer, created, mode, tried, delegate { BeginSteering(next = Enlarge(steer.Native, targets)); });
            return next;
        }

        /// <summary>
        /// Steering is ended first, so GenerateRooms runs the generator's own placement.
        /// </summary>
        internal static void RebuildNative(Steering steer, List<ZDOID> created, ZoneSystem.SpawnMode mode) {
            EndSteering();
            Regenerate(steer, created, mode, 0, null);
        }

        /// <summary>
        /// Every available room prefab is loaded for the duration and released in finally, so loads
        /// and releases stay balanced even when generation throws. The seed is the generated seed
        /// plus tried, e.g. 1000 with tried 2 gives 1002, so each retry produces a different
        /// layout.
        /// </summary>
        private static void Regenerate(Steering steer, List<ZDOID> created, ZoneSystem.SpawnMode mode, int tried, Action prepare) {
            DungeonDB.RoomData[] rooms = DungeonGenerator.m_availableRooms.ToArray();
            foreach (DungeonDB.RoomData room in rooms) room.m_prefab.Load();
            try {
                ClearLayout(steer, created);
                if (prepare != null) prepare();
                Random.InitState(steer.Native.m_generatedSeed + tried);
                steer.Native.GenerateRooms(mode);
            } finally { foreach (DungeonDB.RoomData room in rooms) room.m_prefab.Release(); }
        }

        /// <summary>
        /// Each created object's scene instance is deactivated before its ZDO is destroyed locally.
        /// Then the placed room objects and the generator's three connection and room lists are
        /// cleared, and the native room limits are put back from the Steering.
        /// </summary>
        private static void ClearLayout(Steering steer, List<ZDOID> created) {
            DungeonGenerator native = steer.Native;
            ZDOMan manager = ZDOMan.instance;
            foreach (ZDOID id in created) {
                ZDO zdo = manager.GetZDO(id);
                if (zdo != null) {
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null) view.gameObject.SetActive(false);
                    DestroyLocal(manager, id, zdo);
                }
            }
            created.Clear();
            foreach (Room room in DungeonGenerator.m_placedRooms) { if (room != null) UnityEngine.Object.DestroyImmediate(room.gameObject); }
            DungeonGenerator.m_placedRooms.Clear();
            DungeonGenerator.m_openConnections.Clear();
            DungeonGenerator.m_doorConnections.Clear();
            native.m_minRooms = steer.NativeMinimum;
            native.m_maxRooms = steer.NativeSteps;
        }

        internal static void BeginSteering(Steering steer) { _steer = steer; }
        internal static void EndSteering() { _steer = null; }

        internal static bool IsRequired(DungeonGenerator native, string room) { return DungeonLayoutRules.Required(native.m_requiredRooms, room); }

        /// <summary>
        /// Passes when nothing is required; otherwise it counts placed rooms with required names,
        /// e.g. a minimum of 2 with one required room placed returns false.
        /// </summary>
        private static bool RequiredPlaced(DungeonGenerator native) {
            if (native.m_minRequiredRooms == 0 || native.m_requiredRooms.Count == 0) return true;
            int count = 0;
            foreach (Room room in DungeonGenerator.m_placedRooms) if (IsRequired(native, room.gameObject.name)) count++;
            return count >= native.m_minRequiredRooms;
        }

        private static MixVec ToMix(Vector3 v) { return new MixVec(v.x, v.y, v.z); }
        private static MixQuat ToMix(Quaternion q) { return new MixQuat(q.x, q.y, q.z, q.w); }

        internal static bool Busy { get { return SaveFence.Busy; } }
        /// <summary>
        /// True while a replacement build, staged additions or site fixtures are being captured;
        /// vanilla baseline builds do not count.
        /// </summary>
        internal static bool RenewingLoot { get { return _capture != null && !_capture.Vanilla; } }

        /// <summary>
        /// Registers ClearWorld with Ledger under "dungeons swap state", so the queue, job, fence
        /// and holds are reset together with other world state.
        /// </summary>
        internal static void Init() {
            Harmony harmony = new Harmony("miteren.cyribex.dungeons.dungeonswap");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons layout swap");
            Ledger.Add("dungeons swap state", delegate { ClearWorld(); });
        }

        /// <summary>
        /// The order matters: queued IDs are dropped so nothing restarts, the job is ended, and
        /// only then is the fence finished, with its out result ignored.
        /// </summary>
        internal static void ClearWorld() {
            Due.Clear();
            Queued.Clear();
            if (_job != null) End(_job);
            SaveFence.Finish(out _);
            LayoutSettle.Reset();
        }

        /// <summary>
        /// Adds every ZDO that is reported while a build is capturing; these become the staged
        /// objects.
        /// </summary>
        internal static void RememberCreated(ZDO zdo) { if (_capture != null) _capture.Objects.Add(zdo); }

        /// <summary>
        /// Ignored while busy, while this proxy's job is running, or while a retry day is pending.
        /// Queued prevents the same proxy from entering Due twice.
        /// </summary>
        internal static void Schedule(ZDO proxy, int today) {
            if (Busy || (_job != null && _job.Proxy == proxy.m_uid) || RetryPending(proxy, today)) return;
            if (Queued.Add(proxy.m_uid)) Due.Enqueue(proxy.m_uid);
        }

        /// <summary>
        /// Retry writes tomorrow's day, e.g. a failure on day 10 stores 11. The reset stays pending
        /// on day 10 and becomes due again on day 11, since 11 &gt; 11 is false.
        /// </summary>
        internal static bool RetryPending(ZDO proxy, int today) { return proxy.GetInt(RetryDayKey, 0) > today; }

        /// <summary>
        /// A job may start only when none is running, the fence is idle and no ZNetView init mode
        /// is active.
        /// </summary>
        private static bool CanStart {
            get { return !(Busy || _job != null || ZNetView.m_useInitZDO || ZNetView.m_ghostInit || ZNetView.m_forceDisableInit); }
        }

        /// <summary>
        /// Starts at most one queued proxy per call. Removing it from Queued lets Schedule queue it
        /// again later.
        /// </summary>
        internal static void DrainOne() {
            if (!CanStart || DungeonSweep.Active || Due.Count == 0) return;
            ZDOID id = Due.Dequeue();
            Queued.Remove(id);
            TryStart(id);
        }

        /// <summary>
        /// Sites without a layout target renew their contents right away and report that result.
        /// Layout sites report whether Begin created a job, which fails when the generator prefab
        /// has no DungeonGenerator.
        /// </summary>
        internal static bool TryStart(ZDOID id) {
            if (!Eligible(id, out ZDO proxy, out ZDO generator, out DungeonContents.Plan contents, out DungeonRecord record, out int today, true)) return false;
            if (!DungeonReset.Targets(proxy).Layout) return RenewContents(proxy, generator, contents, record, today);
            Begin(proxy, generator, record);
            return _job != null;
        }

        /// <summary>
        /// The ZDO key that holds the next day on which a deferred proxy may be tried again.
        /// </summary>
        private static readonly int RetryDayKey = "cyribex.dungeons.reset.retry_day".GetStableHashCode();
        private static readonly Queue<ZDOID> Due = new Queue<ZDOID>();
        private static readonly HashSet<ZDOID> Queued = new HashSet<ZDOID>();
        private static readonly DungeonSaveFence SaveFence = new DungeonSaveFence();
        private static ResetJob _job;
        private static Generation _capture;
        /// <summary>
        /// Every generator call in this class uses ghost spawn mode, so spawned views go through
        /// ghost init and are captured.
        /// </summary>
        private const ZoneSystem.SpawnMode Ghost = ZoneSystem.SpawnMode.Ghost;
        private static bool _canStepCaps;
        /// <summary>
        /// -1 lets the rewritten PlaceEndCaps loop cover every open connection; PlaceCap sets it to
        /// one index for the duration of a call.
        /// </summary>
        private static int _capIndex = -1;
        private static Steering _steer;

        /// <summary>
        /// Refreshes a site's fixtures without changing the layout. Template fixtures are matched
        /// to the objects present, those needing renewal are chosen, new copies are staged as
        /// detached ZDOs, and DungeonSwapRules.Run is handed delegates to stage, validate, recheck
        /// the site, hide and restore old objects one by one, commit, revert the record, discard
        /// and verify. The SaveFence.Complete callback releases prefabs and settles the outcome.
        /// The result is true only when the commit stood without an index failure.
        /// </summary>
        private static bool RenewContents(ZDO proxy, ZDO generator, DungeonContents.Plan original, DungeonRecord record, int today) {
            ZDOMan manager = ZDOMan.instance;
            Vector3 origin = proxy.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(origin);
            bool surface = DungeonReset.Targets(proxy).Renewal == DungeonRenewal.SurfaceContents;
            List<ZDO> candidates = new List<ZDO>(original.Retire);
            List<ZDO> removed = null;
            Generation staged = new Generation(false) { Manager = manager };
            List<SoftReferenceableAssets.SoftReference<GameObject>> refs = new List<SoftReferenceableAssets.SoftReference<GameObject>>();
            // The record written on commit, starting a new interval with the layout cycle advanced
            // by one.
            DungeonRecord next = DungeonResetRules.Start(today, DungeonReset.Interval, record.Layout + 1);
            string failure = "site contents or occupancy changed";
            bool committed = false;
            bool indexFailed = false;
            int touched = 0;
            DungeonHold changedHold = DungeonHold.None;
            SaveFence.Begin();
            try {
                List<SiteFixture> fixtures = ReadSiteFixtures(proxy, generator, refs);
                ILookup<int, ZDO> existing = DungeonContents.SiteObjects(proxy, surface).ToLookup(delegate(ZDO zdo) { return zdo.GetPrefab(); });
                HashSet<ZDO> matched = new HashSet<ZDO>();
                List<SiteFixture> moves = new List<SiteFixture>();
                ZDO[] found = new ZDO[fixtures.Count];
                // Exact matches are claimed for all fixtures first, so the looser settled-position
                // pass below cannot take an object that another fixture matches exactly.
                for (int i = 0; i < fixtures.Count; i++) {
                    SiteFixture fixture = fixtures[i];
                    found[i] = FindSiteFixture(existing[fixture.PrefabHash], matched, fixture, surface, false);
                    if (found[i] != null) matched.Add(found[i]);
                }
                for (int i = 0; i < fixtures.Count; i++) {
                    SiteFixture fixture = fixtures[i];
                    // Any fixture outside its site makes the whole refresh fail.
                    if (!(surface ? DungeonContents.SurfaceContains(origin, fixture.Position, false) : DungeonOccupancy.Inside(fixture.Position, zone))) throw new InvalidOperationException("fixture outside its site at " + fixture.Position);
                    ZDO old = found[i];
                    bool moved = false;
                    // Interior fixtures with StaticPhysics may have settled away from their
                    // template pose, so they get a second, relaxed search. moved is true only when
                    // that search claims a new object.
                    if (old == null && !surface && fixture.Prefab.GetComponent<StaticPhysics>() != null) {
                        old = FindSiteFixture(existing[fixture.PrefabHash], matched, fixture, surface, true);
                        if (old != null) moved = matched.Add(old);
                    }
                    if (MayReplaceFixture(fixture.Prefab, old, origin, zone, surface, moved, out ZDO creature)) {
                        moves.Add(fixture);
                        if (old != null) candidates.Add(old);
                        if (creature != null) candidates.Add(creature);
                    }
                }
                // Distinct removes duplicates, because a fixture or its spawned creature may
                // already be among original.Retire.
                removed = candidates.Distinct().ToList();
                committed = DungeonSwapRules.Run(
                    delegate { StageSiteFixtures(staged, moves, surface); return true; },
                    delegate {
                        string fault = SiteFixtureFault(manager, removed, staged, moves.Count, surface);
                        if (fault == null) return true;
                        failure = "site fixture validation failed: " + fault;
                        return false;
                    },
                    delegate {
                        if (!DungeonReset.Enabled) return false;
                        // A surface site is rechecked only for occupancy, away players and
                        // admission blocks.
                        if (surface) return !DungeonReset.Occupied(proxy) && !DungeonOccupancy.HasAway(proxy) && !DungeonAdmission.Blocks(proxy.m_uid);
                        // An interior site is reinspected. Any hold, or any change to the set of
                        // objects due for retirement, cancels the commit, and the hold is kept for
                        // the finally block.
                        DungeonContents.Plan now = DungeonContents.InspectSite(proxy, false, true);
                        changedHold = DungeonReset.EvaluateHold(proxy, now);
                        return changedHold == DungeonHold.None && SameContents(original, now);
                    },
                    removed.Count,
                    delegate(int i) { touched = i + 1; Hide(manager, removed[i]); },
                    delegate(int i) { Restore(manager, removed[i]); },
                    delegate { foreach (ZDO zdo in staged.Objects) Restore(manager, zdo); DungeonReset.Write(proxy, next); },
                    delegate { DungeonReset.Write(proxy, record); },
                    delegate { Discard(staged); },
                    null,
                    delegate {
                        // Verification requires every removed object to be out of the indexes and
                        // every staged object to be in them exactly once. Replication follows only
                        // then. Surface sites pass no retired list, so only peers that know the
                        // proxy or cover the zone receive it.
                        indexFailed = !removed.All(delegate(ZDO zdo) { return Excluded(manager, zdo); }) || !staged.Objects.All(delegate(ZDO zdo) { return Indexed(manager, zdo); });
                        if (indexFailed) { failure = "site index verification failed"; return false; }
                        QueueReplacement(manager, zone, proxy.m_uid, staged.Objects, surface ? null : removed);
                        return true;
                    }
                );
                // Clearing staged.Objects hands the new objects over to the world, so later
                // rollback or discard code cannot destroy them.
                if (committed) {
                    int restored = staged.Objects.Count;
                    staged.Objects.Clear();
                    NotifyDestroyed(manager, removed);
                    MwLog.Debug("dungeons contents reset at " + zone + " cycle " + next.Layout + " retired=" + removed.Count + " restored=" + restored);
                }
            } catch (Exception exception) {
                failure = exception.GetType().Name + ": " + exception.Message;
                // An exception after the commit leaves the world in a changed state, so it is
                // treated as an index failure and pauses the site.
                indexFailed |= committed;
            } finally {
                // The callback releases every loaded prefab and rolls back when uncommitted. An
                // index failure pauses the site on whichever record now applies (next when
                // committed). A hold found during the recheck is stored. Any other failure defers
                // the site to the next day.
                SaveFence.Complete(delegate {
                    foreach (SoftReferenceableAssets.SoftReference<GameObject> reference in refs) reference.Release();
                    if (!committed) indexFailed |= FinishRollback(manager, removed, touched, ref failure, staged);
                    if (indexFailed) {
                        DungeonReset.UpdateHold(proxy, committed ? next : record, DungeonHold.Paused);
                        MwLog.Error("dungeons contents reset paused at " + zone + ": " + failure);
                        return;
                    }
                    if (!committed && changedHold != DungeonHold.None) {
                        DungeonReset.UpdateHold(proxy, record, changedHold);
                        return;
                    }
                    if (!committed) Retry(proxy, today, failure);
                }, delegate(bool sync) { ZNet.instance?.SaveWorld(sync); });
            }
            return committed && !indexFailed;
        }

        /// <summary>
        /// Returns the first problem found, or null. The count check catches fixtures that created
        /// extra objects: 5 fixtures staged as 6 ZDOs gives "6 objects for 5 fixtures".
        /// </summary>
        private static string SiteFixtureFault(ZDOMan manager, List<ZDO> removed, Generation staged, int fixtures, bool surface) {
            foreach (ZDO zdo in removed) {
                string fault = zdo.OutsideZones || !Indexed(manager, zdo) ? "retired object outside the world indexes" : surface && IsPortal(zdo) ? "portal" : null;
                if (fault != null) return fault + ": " + PrefabName(zdo) + " at " + zdo.GetPosition();
            }
            foreach (ZDO zdo in staged.Objects) {
                string fault = ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null ? "unknown prefab" : !Excluded(manager, zdo) ? "staged object already indexed" : null;
                if (fault != null) return fault + ": " + PrefabName(zdo) + " at " + zdo.GetPosition();
            }
            if (staged.Objects.Count != fixtures) return staged.Objects.Count + " objects for " + fixtures + " fixtures";
            return null;
        }

        /// <summary>
        /// Picks the candidate with the smallest FixtureDistance. Infinity means no match. Because
        /// only a strictly larger distance is skipped, a later candidate at an equal distance
        /// replaces an earlier one. Already claimed objects are skipped, and so are player-owned or
        /// tamed objects inside interiors.
        /// </summary>
        private static ZDO FindSiteFixture(IEnumerable<ZDO> candidates, HashSet<ZDO> matched, SiteFixture fixture, bool surface, bool settles) {
            float best = float.PositiveInfinity;
            ZDO found = null;
            foreach (ZDO zdo in candidates) {
                if (matched.Contains(zdo) || (!surface && Property(zdo))) continue;
                Vector3 offset = zdo.GetPosition() - fixture.Position;
                float distance = DungeonContentsRules.FixtureDistance(offset.sqrMagnitude, offset.x * offset.x + offset.z * offset.z, Quaternion.Angle(zdo.GetRotation(), fixture.Rotation), settles);
                if (float.IsPositiveInfinity(distance) || distance > best) continue;
                found = zdo;
                best = distance;
            }
            return found;
        }

        /// <summary>
        /// An intact plain breakable is left in place: an unmoved existing object that is not a
        /// container, spawner, door, fortress gate, pickable or spawn area, with stored health at
        /// least the prefab's maximum. Health 100 against a maximum of 100 keeps it; 60 lets it be
        /// replaced. A missing health value reads as infinity and keeps it.
        /// </summary>
        private static bool MayReplaceFixture(GameObject prefab, ZDO old, Vector3 origin, Vector2s zone, bool surface, bool moved, out ZDO creature) {
            creature = null;
            CreatureSpawner spawner = prefab.GetComponent<CreatureSpawner>();
            Container container = prefab.GetComponent<Container>();
            WearNTear wear = prefab.GetComponent<WearNTear>();
            Destructible destructible = prefab.GetComponent<Destructible>();
            bool breakable = wear != null || destructible != null;
            if (old != null && !moved && breakable && container == null && spawner == null && prefab.GetComponent<Door>() == null
                && !Utils.GetPrefabName(prefab).StartsWith("Ashlands_Fortress_Gate", StringComparison.Ordinal)
                && prefab.GetComponent<Pickable>() == null && prefab.GetComponent<SpawnArea>() == null
                && old.GetFloat(ZDOVars.s_health, float.PositiveInfinity) >= (wear != null ? wear.m_health : destructible.m_health)) return false;
            // For a spawner, the creature it is linked to may be retired along with it.
            if (old != null && spawner != null) creature = ZDOMan.instance.GetZDO(old.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // On the surface, a linked creature that cannot be retired or stands outside the site
            // blocks replacement of its spawner.
            bool blockedSpawn = surface && creature != null && (!CanRetireSpawn(creature) || !DungeonContents.SurfaceContains(origin, creature.GetPosition(), false));
            // Inside, the creature is only included when the rule accepts it as the spawner's
            // expected, retirable creature still in the zone.
            if (!surface && creature != null && !DungeonContentsRules.RetireInteriorSpawn(ExpectedSpawn(spawner, creature), CanRetireSpawn(creature), DungeonOccupancy.Inside(creature.GetPosition(), zone))) creature = null;
            // A surface chest may only be refilled when its owner's item data can be relied on and
            // the rule accepts its current items; non-containers and missing objects always pass.
            bool refill = surface && (container == null || old == null || (CanTrustSiteOwner(old) && DungeonContentsRules.CanRefillSiteChest(old.GetByteArray(ZDOVars.s_items, null))));
            return DungeonContentsRules.ReplaceSiteFixture(old != null && Property(old), false, true, container != null, refill, blockedSpawn, surface);
        }

        /// <summary>
        /// Ownerless objects and objects owned by this server pass; otherwise the owning peer must
        /// be connected with the dungeons module present.
        /// </summary>
        private static bool CanTrustSiteOwner(ZDO zdo) {
            long owner = zdo.GetOwner();
            if (owner == 0L || owner == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            return peer != null && ModuleSetParity.ClientModule(peer.m_rpc, "dungeons") == ModulePresence.Present;
        }

        /// <summary>
        /// Built by a player (creator set) or tamed.
        /// </summary>
        private static bool Property(ZDO zdo) { return zdo.GetLong(ZDOVars.s_creator, 0L) != 0L || zdo.GetBool(ZDOVars.s_tamed, false); }

        private static bool CanRetireSpawn(ZDO zdo) {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Players, containers, owned or tamed creatures and protected camp spawns are never
            // retired.
            return !Property(zdo) && prefab != null && prefab.GetComponent<Player>() == null && prefab.GetComponent<Container>() == null && !CampRespawn.ProtectedSpawn(prefab);
        }

        private static bool ExpectedSpawn(CreatureSpawner spawner, ZDO target) {
            return spawner.m_creaturePrefab != null && target.GetPrefab() == Utils.GetPrefabName(spawner.m_creaturePrefab).GetStableHashCode();
        }

        /// <summary>
        /// Instantiates each fixture under ghost init while this build captures, so its ZDO lands
        /// in staged.Objects. An interior spawner must have produced exactly one new ZDO, owned by
        /// this session and linked to nothing. The finally block always destroys the ghosts, drops
        /// non-persistent objects and detaches the rest, then restores Random and clears the
        /// capture.
        /// </summary>
        private static void StageSiteFixtures(Generation staged, List<SiteFixture> fixtures, bool surface) {
            Random.State random = Random.state;
            _capture = staged;
            ZNetView.StartGhostInit();
            try {
                foreach (SiteFixture fixture in fixtures) {
                    int index = staged.Objects.Count;
                    GameObject instance = UnityEngine.Object.Instantiate(fixture.Prefab, fixture.Position, fixture.Rotation);
                    staged.Ghosts.Add(instance);
                    if (surface || fixture.Prefab.GetComponent<CreatureSpawner>() == null) continue;
                    ZNetView view = instance.GetComponent<ZNetView>();
                    ZDO zdo = view == null ? null : view.GetZDO();
                    if (staged.Objects.Count != index + 1 || zdo != staged.Objects[index] || zdo.GetOwner() != ZDOMan.GetSessionID() || zdo.GetConnectionType() != ZDOExtraData.ConnectionType.None) throw new InvalidOperationException("staged spawner did not start fresh: " + fixture.Prefab.name);
                }
            } finally {
                try { DestroyGhosts(staged); DropStagedEffects(staged); DetachNewObjects(staged); }
                finally { ZNetView.FinishGhostInit(); Random.state = random; _capture = null; }
            }
        }

        /// <summary>
        /// Works from the end down to Detached, so RemoveAt leaves lower indices valid and already
        /// detached objects untouched.
        /// </summary>
        private static void DropStagedEffects(Generation staged) {
            for (int i = staged.Objects.Count - 1; i >= staged.Detached; i--) {
                ZDO zdo = staged.Objects[i];
                if (zdo.Persistent) continue;
                staged.Objects.RemoveAt(i);
                DestroyLocal(staged.Manager, zdo.m_uid, zdo);
            }
        }

        /// <summary>
        /// A site with no generator is read from its location prefab at the proxy's pose and seed;
        /// surface fixtures are chosen when the location has no interior. A site with a generator
        /// is read room by room from the saved room plan, each room with its own derived seed.
        /// </summary>
        private static List<SiteFixture> ReadSiteFixtures(ZDO proxy, ZDO generator, List<SoftReferenceableAssets.SoftReference<GameObject>> refs) {
            List<SiteFixture> fixtures = new List<SiteFixture>();
            GameObject site = HoldSitePrefab(DungeonReset.LocationOf(proxy).m_prefab, refs);
            Location location = site.GetComponent<Location>();
            if (location == null) throw new InvalidOperationException("missing location template");
            if (generator == null) {
                ReadSitePrefab(fixtures, site, proxy.GetPosition(), proxy.GetRotation(), proxy.GetInt(ZDOVars.s_seed, 0), !location.m_hasInterior, location, null);
                return fixtures;
            }
            DungeonGenerator native = ZNetScene.instance.GetPrefab(generator.GetPrefab())?.GetComponent<DungeonGenerator>();
            List<DungeonLayout.Placement> layout = DungeonLayout.Read(generator);
            if (native == null || layout == null) throw new InvalidOperationException("missing saved room plan");
            Vector3 position = generator.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(position);
            // The base seed mixes the world seed, zone and generator position with fixed
            // multipliers when the generator adds its base seed, and is 0 otherwise.
            int baseSeed = native.m_addBaseSeedToRandomSpawn ? WorldGenerator.instance.GetSeed() + zone.x * 4271 - zone.y * 7187 - (int)position.x * 4271 + (int)position.y * 9187 - (int)position.z * 2134 : 0;
            foreach (DungeonLayout.Placement placement in layout) {
                DungeonDB.RoomData room = DungeonDB.instance.GetRoom(placement.Hash);
                if (room == null || (room.m_theme & native.m_themes) == 0) throw new InvalidOperationException("unknown saved room " + placement.Hash);
                // Generators with a custom interior transform seed rooms from positions relative
                // to the generator.
                Vector3 local = native.m_useCustomInteriorTransform ? placement.Position - position : placement.Position;
                int seed = baseSeed + (int)local.x * 4271 + (int)local.y * 9187 + (int)local.z * 2134;
                ReadSitePrefab(fixtures, HoldSitePrefab(room.m_prefab, refs), placement.Position, placement.Rotation, seed, false, null, native);
            }
            return fixtures;
        }

        /// <summary>
        /// The reference is added to refs before the null check, so the completion callback also
        /// releases a load that produced nothing.
        /// </summary>
        private static GameObject HoldSitePrefab(SoftReferenceableAssets.SoftReference<GameObject> reference, List<SoftReferenceableAssets.SoftReference<GameObject>> refs) {
            reference.Load();
            refs.Add(reference);
            if (reference.Asset == null) throw new InvalidOperationException("site prefab could not load");
            return reference.Asset;
        }

        /// <summary>
        /// Runs the template's RandomSpawn and RandomObject choices with the site seed, so the
        /// fixtures that end up active are the ones that would exist at this site. Enabled,
        /// persistent, renewable views are then mapped into world space. The finally block restores
        /// every transform's active flag, the location biome and the Random state, because the
        /// randomizers change the shared template.
        /// </summary>
        private static void ReadSitePrefab(List<SiteFixture> fixtures, GameObject root, Vector3 origin, Quaternion rotation, int seed, bool surface, Location location, DungeonGenerator generator) {
            ZNetView[] views = Utils.GetEnabledComponentsInChildren<ZNetView>(root);
            RandomSpawn[] spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(root);
            RandomObject[] objects = Utils.GetEnabledComponentsInChildren<RandomObject>(root);
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            bool[] active = transforms.Select(delegate(Transform t) { return t.gameObject.activeSelf; }).ToArray();
            // Maps template space onto the placement: a child's offset from the root is rotated by
            // this and added to origin.
            Quaternion relative = rotation * Quaternion.Inverse(root.transform.rotation);
            Vector3 Position(Transform t) { return origin + relative * (t.position - root.transform.position); }
            Random.State random = Random.state;
            Heightmap.Biome biome = location == null ? Heightmap.Biome.None : location.m_biome;
            try {
                foreach (RandomSpawn spawn in spawns) spawn.Prepare();
                Random.InitState(seed);
                foreach (RandomSpawn spawn in spawns) spawn.Randomize(Position(spawn.transform), location, generator);
                foreach (RandomObject item in objects) item.Randomize(Position(item.transform), location, generator);
                foreach (ZNetView view in views) {
                    if (!view.gameObject.activeSelf || !view.m_persistent || !RenewableFixture(view.gameObject)) continue;
                    Vector3 position = Position(view.transform);
                    // Keeps only fixtures on the requested side: outside positions for a surface
                    // read, interior positions otherwise.
                    if (surface != Character.InInterior(position)) fixtures.Add(new SiteFixture(view.gameObject, position, relative * view.transform.rotation));
                }
            } finally {
                if (location != null) location.m_biome = biome;
                for (int i = 0; i < transforms.Length; i++) {
                    if (transforms[i].gameObject.activeSelf != active[i]) transforms[i].gameObject.SetActive(active[i]);
                }
                Random.state = random;
            }
        }

        /// <summary>
        /// Progression fixtures, protected spawns, key doors and doors that cannot close are
        /// excluded. Containers count only as loot chests, and other fixtures count when they carry
        /// a renewable component. Teleports, characters, item drops and offering bowls are never
        /// renewable.
        /// </summary>
        private static bool RenewableFixture(GameObject prefab) {
            string name = Utils.GetPrefabName(prefab);
            Container container = prefab.GetComponent<Container>();
            CreatureSpawner spawner = prefab.GetComponent<CreatureSpawner>();
            SpawnArea area = prefab.GetComponent<SpawnArea>();
            TriggerSpawner trigger = prefab.GetComponent<TriggerSpawner>();
            Pickable pickable = prefab.GetComponent<Pickable>();
            Door door = prefab.GetComponent<Door>();
            bool protectedFixture = DungeonContentsRules.ProgressionFixture(name, pickable == null ? null : pickable.m_itemPrefab?.name)
                || (spawner != null && CampRespawn.ProtectedSpawn(spawner.m_creaturePrefab))
                || (area != null && area.m_prefabs.Any(delegate(SpawnArea.SpawnData entry) { return CampRespawn.ProtectedSpawn(entry.m_prefab); }))
                || (trigger != null && trigger.m_creaturePrefabs.Any(CampRespawn.ProtectedSpawn))
                || (door != null && (door.m_consumeKey || door.m_canNotBeClosed));
            bool renewable = container != null ? DungeonContents.IsLootChest(container)
                : spawner != null || area != null || trigger != null || pickable != null || door != null || prefab.GetComponent<PickableItem>() != null || prefab.GetComponent<WearNTear>() != null || prefab.GetComponent<Destructible>() != null;
            return prefab.GetComponent<Teleport>() == null && prefab.GetComponent<Character>() == null && prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<OfferingBowl>() == null && DungeonContentsRules.ReplaceSiteFixture(false, protectedFixture, renewable, false, true, false, true);
        }

        /// <summary>
        /// Every out value is defaulted before the first exit. The check fails for a disabled
        /// feature, a missing or untargeted proxy, an unreadable or paused record, a reset not yet
        /// due, or a pending retry. Otherwise the site is inspected; a hold other than None is
        /// written to the proxy and the check fails.
        /// </summary>
        private static bool Eligible(ZDOID id, out ZDO proxy, out ZDO generator, out DungeonContents.Plan contents, out DungeonRecord record, out int today, bool retireSite = false) {
            generator = null;
            contents = null;
            today = -1;
            proxy = ZDOMan.instance?.GetZDO(id);
            record = default;
            if (!DungeonReset.Enabled || proxy == null || !DungeonReset.Targets(proxy).Enabled || !DungeonReset.TryRead(proxy, out record) || record.Hold == DungeonHold.Paused) return false;
            today = ChestRefill.Today();
            if (!DungeonResetRules.Due(record, today) || RetryPending(proxy, today)) return false;
            contents = DungeonReset.Inspect(proxy, DungeonReset.Targets(proxy), out generator, retireSite);
            DungeonHold hold = DungeonReset.EvaluateHold(proxy, contents);
            if (hold == DungeonHold.None) return true;
            DungeonReset.UpdateHold(proxy, record, hold);
            return false;
        }

        /// <summary>
        /// _job is set before the async loads start, so the load callbacks update the live job.
        /// Waiting counts each enabled room of a matching theme plus the custom location prefab.
        /// Iterating over a copy keeps the list stable if a callback completes synchronously. The
        /// seed comes from a new Guid.
        /// </summary>
        private static void Begin(ZDO proxy, ZDO generator, DungeonRecord record) {
            GameObject prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
            DungeonGenerator native = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
            if (native == null) return;
            ResetJob job = new ResetJob { Proxy = proxy.m_uid, Old = generator.m_uid, Zone = ZoneSystem.GetZone(proxy.GetPosition()), Layout = record.Layout, Seed = Guid.NewGuid().GetHashCode(), GrowthOnly = record.GrowthOnly, StrictFrostCave = DungeonReset.Targets(proxy).StrictFrostCave };
            job.CandidateSeed = job.Seed;
            _job = job;
            foreach (DungeonDB.RoomData room in DungeonDB.GetRooms()) {
                if ((room.m_theme & native.m_themes) == 0 || !room.m_enabled) continue;
                job.Held.Add(room.m_prefab);
                job.Waiting++;
            }
            ZoneSystem.ZoneLocation location = native.m_useCustomInteriorTransform ? ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location, 0)) : null;
            if (location != null) {
                job.Held.Add(location.m_prefab);
                job.Waiting++;
            }
            foreach (SoftReferenceableAssets.SoftReference<GameObject> reference in job.Held.ToArray()) reference.LoadAsync(delegate(SoftReferenceableAssets.AssetID _, SoftReferenceableAssets.LoadResult result) {
                if (result != SoftReferenceableAssets.LoadResult.Succeeded) job.LoadFailed = true;
                job.Waiting--;
            });
        }

        /// <summary>
        /// _job is cleared only when it still refers to this job. Both builds are discarded and
        /// every held reference is released, even when a discard throws.
        /// </summary>
        private static void End(ResetJob job) {
            if (_job == job) _job = null;
            try {
                try { Discard(job.Baseline); } finally { Discard(job.Replacement); }
            } finally {
                foreach (SoftReferenceableAssets.SoftReference<GameObject> reference in job.Held) reference.Release();
                job.Held.Clear();
            }
        }

        /// <summary>
        /// Each call does at most one unit of work. NextStep may wait for loads or abandon after a
        /// failure or timeout. Any return here that does not set keepJob ends the job in finally,
        /// so a stale proxy, generator or record simply stops the reset.
        /// </summary>
        private static void Tick() {
            ResetJob job = _job;
            if (job == null || Busy || ZNetView.m_useInitZDO || ZNetView.m_ghostInit || ZNetView.m_forceDisableInit) return;
            job.Frames++;
            DungeonResetStep input = DungeonSwapRules.NextStep(job.Stage, job.Waiting, job.LoadFailed, job.Clock.Elapsed.TotalSeconds);
            if (input == DungeonResetStep.Wait) return;
            Stopwatch frame = Stopwatch.StartNew();
            bool keepJob = false;
            try {
                ZDO proxy = ZDOMan.instance.GetZDO(job.Proxy);
                ZDO old = ZDOMan.instance.GetZDO(job.Old);
                int today = ChestRefill.Today();
                DungeonRecord record;
                if (proxy == null || old == null) return;
                DungeonRoomTargets targets = DungeonReset.Targets(proxy);
                if (!targets.Enabled || !DungeonReset.TryRead(proxy, out record) || record.Hold == DungeonHold.Paused || record.Layout != job.Layout || !DungeonResetRules.Due(record, today) || RetryPending(proxy, today)) return;
                ZDO changedProxy;
                ZDO changedGenerator;
                DungeonContents.Plan changedContents;
                DungeonRecord changedRecord;
                int changedToday;
                // While the site is occupied or blocked, Eligible is called only so that it
                // records the hold, and the job then ends.
                if (DungeonAdmission.Blocks(proxy.m_uid) || DungeonGuard.OccupiedForReset(ZoneSystem.GetZone(proxy.GetPosition())) || DungeonOccupancy.HasAway(proxy)) {
                    Eligible(job.Proxy, out changedProxy, out changedGenerator, out changedContents, out changedRecord, out changedToday, false);
                    return;
                }
                if (input == DungeonResetStep.Abandon) { Retry(proxy, today, job.LoadFailed ? "room prefabs failed to load" : "room prefabs did not load in time"); return; }
                if (job.Stage < 2) {
                    Generation build = job.Stage == 0 ? job.Baseline : job.Replacement;
                    if (build.Phase == BuildPhase.Setup) {
                        ZDO eligibleOld;
                        // Before a build's first slice, the site is rechecked and must still point
                        // at the same generator.
                        if (!Eligible(job.Proxy, out changedProxy, out eligibleOld, out changedContents, out changedRecord, out changedToday, false) || eligibleOld != old) return;
                        if (job.Stage == 0) {
                            job.Timings = " load=" + job.Clock.ElapsedMilliseconds + "ms/" + (job.Frames - 1) + "f";
                            MwLog.Debug("dungeons reset building at " + job.Zone);
                            // A strict frost cave skips the vanilla baseline. It counts the saved
                            // rooms and goes straight to stage 1 with a replacement sized to them.
                            if (job.StrictFrostCave) {
                                int savedRooms = SavedFrostRooms(old, out string prefabFault);
                                if (savedRooms == 0) { Retry(proxy, today, "invalid saved frost cave: " + prefabFault); return; }
                                job.Replacement = new Generation(false, savedRooms);
                                job.Stage++;
                                keepJob = true;
                                return;
                            }
                        }
                    }
                    // The baseline uses job.Seed; replacements use CandidateSeed.
                    bool complete = BuildFrame(proxy, old, job.Stage == 0 ? job.Seed : job.CandidateSeed, build, frame);
                    // BuildFrame can end the job, for example through a synchronous save, so a
                    // replaced or cleared job is left alone.
                    if (_job != job) return;
                    if (complete) {
                        if (job.Stage == 0) {
                            job.Timings += " vanilla" + build.Timing();
                            job.Stage++;
                        }
                        else if (build.StrictFrostCave) { if (!NextFrostCandidate(job, proxy, build, today)) return; }
                        else if (build.Drop) job.Replacement = new Generation(false);
                        else NextCandidate(job, old, build, DungeonReset.Targets(proxy).Minimum);
                    }
                    keepJob = true;
                    return;
                }
                DungeonRecord current;
                ZDO currentProxy;
                ZDO currentGenerator;
                // Stage 2 swaps only when the site is still eligible with the same generator and
                // the native layout's contents raise no hold.
                if (Eligible(job.Proxy, out currentProxy, out currentGenerator, out changedContents, out current, out changedToday, false) && currentGenerator == old) {
                    DungeonContents.Plan before = DungeonContents.InspectLayout(old);
                    DungeonHold hold = DungeonReset.EvaluateHold(currentProxy, before);
                    if (hold == DungeonHold.None) Attempt(currentProxy, old, before, current, changedToday, job, frame);
                    else if (before == null) Retry(currentProxy, changedToday, "native layout contents could not be read");
                    else DungeonReset.UpdateHold(currentProxy, current, hold);
                }
            } catch (Exception exception) {
                // Any exception defers the site to the next day with the accumulated timings; the
                // finally block ends the job.
                ZDO proxy = ZDOMan.instance?.GetZDO(job.Proxy);
                if (proxy != null) Retry(proxy, ChestRefill.Today(), exception.GetType().Name + ": " + exception.Message + " |" + job.Timings);
                else MwLog.Warn("dungeons reset stopped: " + exception.GetType().Name + ": " + exception.Message);
            } finally {
                if (!keepJob && _job == job) End(job);
                job.WorstMs = Math.Max(job.WorstMs, frame.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Judges a finished candidate. With baseline 10 and GrowthFloor 12, the floor is 12. A
        /// candidate with 14 rooms becomes the best, and AfterCandidate decides whether to accept,
        /// rebuild the best seed, or try the next one. On rejection, the next seed is BestSeed or
        /// Seed + Tried (e.g. 500 + 1 = 501), and the build is marked Drop and sent to Cleanup so
        /// its rooms are torn down over later frames.
        /// </summary>
        private static void NextCandidate(ResetJob job, ZDO old, Generation build, int goal) {
            job.Tried++;
            if (job.Tried == 1 && job.GrowthOnly) {
                List<DungeonLayout.Placement> current = DungeonLayout.Rooms(old, out _);
                if (current != null) job.GrowthFloor = DungeonLayout.Playable(current);
            }
            job.Timings += " replacement" + job.Tried + "=" + build.Rooms + "r" + build.Timing();
            bool best = build.Rooms > job.BestRooms;
            if (best) { job.BestRooms = build.Rooms; job.BestSeed = job.CandidateSeed; }
            int floor = Math.Max(job.Baseline.Rooms, job.GrowthFloor);
            DungeonSwapRules.SeedStep step = DungeonSwapRules.AfterCandidate(build.Rooms, goal, job.Tried, best, job.Rebuilt, floor, job.BestRooms);
            if (step == DungeonSwapRules.SeedStep.Keep) { job.Stage++; return; }
            job.Rebuilt = step == DungeonSwapRules.SeedStep.Best;
            job.CandidateSeed = job.Rebuilt ? job.BestSeed : job.Seed + job.Tried;
            build.Drop = true;
            build.Phase = BuildPhase.Cleanup;
        }

        /// <summary>
        /// Performs the exchange. The old layout must be readable, and a frost cave's room count
        /// must not have changed since staging. Every object to retire, including the generator
        /// itself, must be indexed. DungeonSwapRules.Run is then handed the steps for additions,
        /// validation, recheck, per-object hide and restore, commit, record revert, discard and
        /// verification with replication.
        /// </summary>
        private static void Attempt(ZDO proxy, ZDO old, DungeonContents.Plan original, DungeonRecord record, int today, ResetJob job, Stopwatch frame) {
            ZDOMan manager = ZDOMan.instance;
            List<DungeonLayout.Placement> oldLayout = DungeonLayout.Read(old, out string oldLayoutFault);
            if (oldLayout == null) { Retry(proxy, today, "invalid old layout: " + oldLayoutFault); return; }
            int savedRooms = 0;
            if (job.Replacement.StrictFrostCave) {
                savedRooms = SavedFrostRooms(oldLayout, out string prefabFault);
                if (savedRooms != job.Replacement.SavedFrostRooms) { Retry(proxy, today, prefabFault ?? "saved frost cave room count changed while staging"); return; }
            }
            List<ZDO> retired = new List<ZDO>(original.Retire) { old };
            ZDO unsafeObject = retired.FirstOrDefault(delegate(ZDO zdo) { return zdo.OutsideZones || !Indexed(manager, zdo); });
            if (unsafeObject != null) { Retry(proxy, today, "retired object outside the world indexes: " + PrefabName(unsafeObject) + " at " + unsafeObject.GetPosition()); return; }
            Stopwatch stats = Stopwatch.StartNew();
            int skipped = 0;
            // For non-frost builds the old playable count is recomputed, and skipped counts
            // unreadable rooms for the log.
            if (!job.Replacement.StrictFrostCave) savedRooms = DungeonLayout.Playable(oldLayout, out skipped);
            long lap = 0;
            string timings = job.Timings;
            Generation baseline = job.Baseline;
            ZDOID[] retiredIds = retired.Select(delegate(ZDO zdo) { return zdo.m_uid; }).ToArray();
            DungeonRecord next = DungeonResetRules.Start(today, DungeonReset.Interval, record.Layout + 1);
            string failure = "generation did not complete";
            bool succeeded = false;
            bool indexFailed = false;
            int touched = 0;
            DungeonHold changedHold = DungeonHold.None;
            SaveFence.Begin();
            try {
                succeeded = DungeonSwapRules.Run(
                    delegate { StageAdditions(job.Replacement); timings += " additions=" + Lap(stats, ref lap); return true; },
                    delegate {
                        if (job.Replacement.StrictFrostCave) {
                            // A frost cave must meet the size rule for its saved rooms; other
                            // layouts must have more rooms than the vanilla baseline and more than
                            // GrowthFloor.
                            if (!FrostCaveRules.MeetsSize(savedRooms, job.Replacement.Rooms)) {
                                failure = "replacement room count " + job.Replacement.Rooms + " below " + FrostCaveRules.Need(savedRooms) + " for the saved frost cave's " + savedRooms;
                                return false;
                            }
                        } else if (!DungeonSwapRules.Larger(job.Replacement.Rooms, baseline.Rooms)) {
                            failure = "replacement room count " + job.Replacement.Rooms + " did not exceed vanilla " + baseline.Rooms + " (vanilla: " + (baseline.TraversalFault ?? "ok") + "; replacement: " + (job.Replacement.TraversalFault ?? "ok") + ")";
                            return false;
                        }
                        if (job.Replacement.Rooms <= job.GrowthFloor) { failure = "replacement room count " + job.Replacement.Rooms + " did not exceed the " + job.GrowthFloor + " in place"; return false; }
                        List<DungeonLayout.Placement> read = DungeonLayout.Read(job.Replacement.Generator, out string layoutFault);
                        if (read == null) { failure = "replacement layout unreadable: " + layoutFault; return false; }
                        // A replacement identical to the old layout is rejected.
                        if (DungeonLayout.Same(oldLayout, read)) { failure = "replacement layout repeats the old one"; return false; }
                        string fault = StagedObjectsFault(job.Replacement, old.GetPosition());
                        if (fault != null) { failure = "invalid staged object: " + fault; return false; }
                        timings += " validate=" + Lap(stats, ref lap);
                        return true;
                    },
                    delegate {
                        // The recheck reads the old layout again, with the staged objects allowed,
                        // so they do not count as changed contents.
                        HashSet<ZDOID> allowed = new HashSet<ZDOID>(job.Replacement.Objects.Select(delegate(ZDO zdo) { return zdo.m_uid; }));
                        DungeonContents.Plan now = DungeonContents.InspectLayout(old, allowed);
                        DungeonHold hold = DungeonReset.EvaluateHold(proxy, now);
                        DungeonRecord current;
                        // The commit is cancelled if the feature was disabled, a hold appeared, or
                        // the record's due day, due state, layout cycle or retirement set changed
                        // during staging.
                        if (!DungeonReset.Enabled || hold != DungeonHold.None || !DungeonReset.TryRead(proxy, out current) || current.DueDay != record.DueDay || !DungeonResetRules.Due(current, ChestRefill.Today()) || current.Layout != record.Layout || !SameContents(original, now)) {
                            failure = "interior or record changed while staging";
                            changedHold = hold;
                            return false;
                        }
                        return true;
                    },
                    retired.Count,
                    delegate(int i) { touched = i + 1; Hide(manager, retired[i]); },
                    delegate(int i) { Restore(manager, retired[i]); },
                    delegate { foreach (ZDO zdo in job.Replacement.Objects) { if (!Excluded(manager, zdo)) throw new InvalidOperationException("staged object already indexed"); Restore(manager, zdo); }
                              DungeonContents.WriteMembers(job.Replacement.Generator, job.Replacement.Objects.Where(delegate(ZDO zdo) { return zdo != job.Replacement.Generator; }).Select(delegate(ZDO zdo) { return zdo.m_uid; }).ToList());
                              DungeonReset.Write(proxy, next); },
                    delegate { DungeonReset.Write(proxy, record); },
                    delegate { Discard(job.Replacement); },
                    null,
                    delegate {
                        indexFailed = true;
                        indexFailed = !retired.All(delegate(ZDO zdo) { return Excluded(manager, zdo); }) || !job.Replacement.Objects.All(delegate(ZDO zdo) { return Indexed(manager, zdo); });
                        if (indexFailed) { failure = "replacement index verification failed"; return false; }
                        // Applied only after verification, to the objects now in the world.
                        ClearSupportGrace(job.Replacement.Objects);
                        QueueReplacement(manager, job.Zone, old.m_uid, job.Replacement.Objects);
                        return true;
                    }
                );
                // Clearing Objects hands the staged objects over to the world. The old generator's
                // member list is forgotten, the retired objects are destroyed and announced, and
                // any retired ID still resolving afterwards counts as an index failure.
                if (succeeded) {
                    int staged = job.Replacement.Objects.Count;
                    job.Replacement.Objects.Clear();
                    DungeonContents.ForgetMembers(old);
                    NotifyDestroyed(manager, retired);
                    indexFailed = (from id in retiredIds where manager.GetZDO(id) != null select id).Any();
                    if (indexFailed) failure = "destroyed object remained indexed";
                    timings += " swap+notify=" + Lap(stats, ref lap) + " retired=" + retired.Count + " staged=" + staged;
                    string result = "layout " + next.Layout + " rooms " + savedRooms + (skipped > 0 ? " (+" + skipped + " unreadable)" : "") + " -> " + job.Replacement.Rooms + (job.Replacement.StrictFrostCave ? " shrines=[" + job.Replacement.FrostShrines + "] seeds=" + job.Tried : "") + " floors=" + job.Replacement.Floors + " frames=" + job.Frames + " worst reset frame=" + Math.Max(job.WorstMs, frame.Elapsed.TotalMilliseconds).ToString("0.0") + "ms swap frame=" + frame.Elapsed.TotalMilliseconds.ToString("0.0") + "ms" + timings;
                    MwLog.Debug("dungeons reset at " + ZoneSystem.GetZone(proxy.GetPosition()) + " " + result);
                }
            } catch (Exception exception) {
                failure = exception.GetType().Name + ": " + exception.Message;
                if (succeeded) indexFailed = true;
            } finally {
                // A failed exchange is rolled back against both builds. An index failure pauses
                // the site. A hold found during the recheck is stored. Anything else defers the
                // site to the next day with the timings.
                SaveFence.Complete(delegate {
                    if (!succeeded) indexFailed |= FinishRollback(manager, retired, touched, ref failure, baseline, job.Replacement);
                    if (indexFailed) {
                        DungeonReset.UpdateHold(proxy, succeeded ? next : record, DungeonHold.Paused);
                        MwLog.Error("dungeons reset paused at " + ZoneSystem.GetZone(proxy.GetPosition()) + " after index failure: " + failure);
                    } else if (succeeded) {
                        return;
                    } else if (changedHold != DungeonHold.None) {
                        DungeonReset.UpdateHold(proxy, record, changedHold);
                    } else {
                        Retry(proxy, today, failure + " |" + timings);
                    }
                }, delegate(bool sync) { ZNet.instance?.SaveWorld(sync); });
            }
        }

        private static bool IsPortal(ZDO zdo) { return Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()); }
        private static bool Indexed(ZDOMan manager, ZDO zdo) { return Indexed(manager, zdo, IsPortal(zdo)); }

        /// <summary>
        /// True only when the ID map holds this exact instance, and the object appears exactly once
        /// in its own spatial index and not at all in the other one.
        /// </summary>
        private static bool Indexed(ZDOMan manager, ZDO zdo, bool portal) {
            if (manager.GetZDO(zdo.m_uid) != zdo) return false;
            ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
            List<ZDO> indexed = SpatialIndex(manager, sector, portal);
            List<ZDO> other = SpatialIndex(manager, sector, !portal);
            int first = indexed == null ? -1 : indexed.IndexOf(zdo);
            return first >= 0 && indexed.LastIndexOf(zdo) == first && !(other != null && other.Contains(zdo));
        }

        /// <summary>
        /// True only when neither the ID map nor either spatial index holds the object.
        /// </summary>
        private static bool Excluded(ZDOMan manager, ZDO zdo) {
            ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
            return manager.GetZDO(zdo.m_uid) == null && !(SpatialIndex(manager, sector, false) != null && SpatialIndex(manager, sector, false).Contains(zdo)) && !(SpatialIndex(manager, sector, true) != null && SpatialIndex(manager, sector, true).Contains(zdo));
        }

        /// <summary>
        /// Non-portals live in an array indexed by sector number; portals live in a dictionary by
        /// sector, and a sector without a list yields null.
        /// </summary>
        private static List<ZDO> SpatialIndex(ZDOMan manager, ZoneSystem.SectorIndex sector, bool portal) {
            if (!portal) return manager.m_objectsBySector[(int) sector.Sector];
            return manager.m_portalObjects.TryGetValue(sector, out List<ZDO> list) ? list : null;
        }

        /// <summary>
        /// Walks the touched prefix backwards, e.g. touched 3 checks old[2], old[1], old[0], and
        /// restores any object no longer indexed. Builds that still hold objects are then
        /// discarded. Any repair that was needed, or a failed discard, makes the result true, and
        /// the last exception message replaces failure.
        /// </summary>
        private static bool FinishRollback(ZDOMan manager, List<ZDO> old, int touched, ref string failure, params Generation[] builds) {
            bool partial = false;
            for (int i = touched - 1; i >= 0; i--) {
                if (!Indexed(manager, old[i])) {
                    partial = true;
                    try { Restore(manager, old[i]); } catch (Exception restoreException) { failure = restoreException.GetType().Name + ": " + restoreException.Message; }
                }
            }
            foreach (Generation build in builds) {
                if (build.Objects.Count == 0) continue;
                try { Discard(build); } catch (Exception discardException) { partial = true; failure = discardException.GetType().Name + ": " + discardException.Message; }
            }
            return partial;
        }

        /// <summary>
        /// Compares the retirement lists as sets; the count check also catches a list that differs
        /// only by duplicates.
        /// </summary>
        private static bool SameContents(DungeonContents.Plan before, DungeonContents.Plan after) {
            return after != null && before.Retire.Count == after.Retire.Count && new HashSet<ZDO>(before.Retire).SetEquals(after.Retire);
        }

        /// <summary>
        /// Falls back to the numeric prefab hash when the prefab or the scene is missing.
        /// </summary>
        private static string PrefabName(ZDO zdo) {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return prefab != null ? prefab.name : zdo.GetPrefab().ToString();
        }

        /// <summary>
        /// Stores tomorrow's day on the proxy, so RetryPending blocks the site for the rest of
        /// today.
        /// </summary>
        private static void Retry(ZDO proxy, int today, string reason) {
            proxy.Set(RetryDayKey, today + 1, false);
            MwLog.Debug("dungeons reset deferred at " + ZoneSystem.GetZone(proxy.GetPosition()) + " " + reason);
        }

        /// <summary>
        /// Returns the milliseconds since the previous lap and moves the lap forward, e.g. elapsed
        /// 120 with lap 80 returns 40 and sets lap to 120.
        /// </summary>
        private static long Lap(Stopwatch stats, ref long lap) {
            long now = stats.ElapsedMilliseconds;
            long delta = now - lap;
            lap = now;
            return delta;
        }

        /// <summary>
        /// More than 2048 staged objects fails outright. Otherwise the first object that lies
        /// outside the zone or the generator bounds, is marked outside zones, has an unknown
        /// prefab, or is a portal gives the fault.
        /// </summary>
        private static string StagedObjectsFault(Generation staged, Vector3 origin) {
            if (staged.Objects.Count > 2048) return staged.Objects.Count + " objects";
            Vector2s zone = ZoneSystem.GetZone(origin);
            foreach (ZDO zdo in staged.Objects) {
                string fault = !DungeonOccupancy.Inside(zdo.GetPosition(), zone) ? "outside zone"
                    : !staged.Bounds.Contains(zdo.GetPosition()) ? "outside bounds " + staged.Bounds
                    : zdo.OutsideZones ? "outside zones"
                    : ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null ? "unknown prefab"
                    : Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()) ? "portal"
                    : null;
                if (fault != null) return PrefabName(zdo) + " at " + zdo.GetPosition() + " " + fault;
            }
            return null;
        }

        private static void Hide(ZDOMan manager, ZDO old) { Hide(manager, old, IsPortal(old)); }

        /// <summary>
        /// The object must be indexed exactly once. It leaves its spatial index first and then the
        /// ID map; a failed ID removal throws.
        /// </summary>
        private static void Hide(ZDOMan manager, ZDO old, bool portal) {
            if (!Indexed(manager, old, portal)) throw new InvalidOperationException("old object outside its world indexes");
            ZoneSystem.SectorIndex sector = old.GetSectorIndex();
            if (portal) RemovePortalIndex(manager, sector, old);
            else manager.RemoveFromSector(old, sector);
            if (!manager.m_objectsByID.Remove(old.m_uid)) throw new InvalidOperationException("old object vanished");
        }

        /// <summary>
        /// An emptied portal list is removed from the dictionary, and the portal set is marked
        /// dirty in either case.
        /// </summary>
        private static void RemovePortalIndex(ZDOMan manager, ZoneSystem.SectorIndex sector, ZDO zdo) {
            if (manager.m_portalObjects.TryGetValue(sector, out List<ZDO> list) && list.Remove(zdo) && list.Count == 0) manager.m_portalObjects.Remove(sector);
            manager.SetDirtyPortals();
        }

        private static void Restore(ZDOMan manager, ZDO old) { Restore(manager, old, IsPortal(old)); }

        /// <summary>
        /// Restores idempotently. It throws when the ID map holds a different instance, when the
        /// other index holds the object, or when the object appears twice. A missing ID entry is
        /// added, and the spatial entry is added only when it is absent.
        /// </summary>
        private static void Restore(ZDOMan manager, ZDO old, bool portal) {
            ZoneSystem.SectorIndex sector = old.GetSectorIndex();
            ZDO existing = manager.GetZDO(old.m_uid);
            List<ZDO> indexed = SpatialIndex(manager, sector, portal);
            int primary = indexed != null ? indexed.IndexOf(old) : -1;
            if ((existing != null && existing != old) || (SpatialIndex(manager, sector, !portal) != null && SpatialIndex(manager, sector, !portal).Contains(old)) || (primary >= 0 && indexed.LastIndexOf(old) != primary)) throw new InvalidOperationException("cannot restore an object in conflicting world indexes");
            if (existing == null) manager.m_objectsByID.Add(old.m_uid, old);
            if (primary >= 0) return;
            if (!portal) {
                manager.AddToSector(old, sector);
                return;
            }
            if (indexed == null) manager.m_portalObjects[sector] = indexed = new List<ZDO>();
            indexed.Add(old);
            manager.SetDirtyPortals();
        }

        /// <summary>
        /// Normally the manager's own destroy handler does the work. If it throws, the object is
        /// torn down by hand, provided it was still in the ID map: removed from its sector, portal
        /// list, scene instance and every peer's sent list, recorded as dead with the current time,
        /// and returned to the pool.
        /// </summary>
        private static void DestroyLocal(ZDOMan manager, ZDOID id, ZDO zdo) {
            try { manager.HandleDestroyedZDO(id); }
            catch (Exception exception) {
                MwLog.Warn("dungeons local destroy notification " + exception.GetType().Name);
                if (!manager.m_objectsByID.Remove(id)) return;
                ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
                manager.RemoveFromSector(zdo, sector);
                if (IsPortal(zdo)) RemovePortalIndex(manager, sector, zdo);
                try { ZNetScene.instance.OnZDODestroyed(zdo); } catch (Exception sceneException) { MwLog.Warn("dungeons shell removal " + sceneException.GetType().Name); }
                foreach (ZDOMan.ZDOPeer peer in manager.m_peers) peer.m_zdos.Remove(id);
                manager.m_deadZDOs[id] = ZNet.instance.GetTime().Ticks;
                ZDOPool.Release(zdo);
            }
        }

        /// <summary>
        /// The retired objects are hidden at this point, so each is put back in the ID map for the
        /// destroy handler to find. Its ID is queued for sending even if the local destroy throws.
        /// If sending fails, every ID is queued again before the exception is rethrown.
        /// </summary>
        private static void NotifyDestroyed(ZDOMan manager, List<ZDO> retired) {
            ZDOID[] atomicRollback = retired.Select(delegate(ZDO zdo) { return zdo.m_uid; }).ToArray();
            foreach (ZDO zdo in retired) {
                ZDOID id = zdo.m_uid;
                manager.m_objectsByID.Add(id, zdo);
                try { DestroyLocal(manager, id, zdo); }
                finally { manager.m_destroySendList.Add(id); }
            }
            try { manager.SendDestroyed(); } catch { manager.m_destroySendList.AddRange(atomicRollback); throw; }
        }

        /// <summary>
        /// Generators without a custom interior transform use the zero vector; otherwise the offset
        /// is read from the location template, which is loaded only for this read.
        /// </summary>
        private static Vector3 OriginalPosition(ZDO proxy, DungeonGenerator generator) {
            if (!generator.m_useCustomInteriorTransform) return Vector3.zero;
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location, 0));
            if (location == null) throw new InvalidOperationException("location missing");
            location.m_prefab.Load();
            try {
                Location template = location.m_prefab.Asset == null ? null : location.m_prefab.Asset.GetComponent<Location>();
                if (template == null || template.m_generator == null) throw new InvalidOperationException("location generator missing");
                return template.m_generator.transform.localPosition;
            } finally {
                location.m_prefab.Release();
            }
        }

        /// <summary>
        /// Writes only to valid objects whose s_preSnow flag is currently true.
        /// </summary>
        private static void ClearSupportGrace(List<ZDO> objects) {
            foreach (ZDO zdo in objects) if (zdo != null && zdo.IsValid() && zdo.GetBool(ZDOVars.s_preSnow, false)) zdo.Set(ZDOVars.s_preSnow, false);
        }

        /// <summary>
        /// Each placed room's prefab is loaded just long enough to read its Room. Rooms that are
        /// neither end caps nor dividers are counted, e.g. 5 placements with 2 end caps give 3. An
        /// unavailable room, or fewer than two playable rooms, returns 0 with a fault.
        /// </summary>
        private static int SavedFrostRooms(IReadOnlyList<DungeonLayout.Placement> layout, out string fault, List<string> names = null) {
            int rooms = 0;
            foreach (DungeonLayout.Placement placement in layout) {
                DungeonDB.RoomData data = DungeonDB.instance.GetRoom(placement.Hash);
                bool found = false;
                if (data != null) {
                    data.m_prefab.Load();
                    try {
                        GameObject prefab = data.m_prefab.Asset;
                        Room room = prefab == null ? null : prefab.GetComponent<Room>();
                        found = room != null;
                        if (found && !room.m_endCap && !room.m_divider) {
                            rooms++;
                            if (names != null) names.Add(room.gameObject.name);
                        }
                    } finally {
                        data.m_prefab.Release();
                    }
                }
                if (!found) { fault = "unavailable room " + placement.Hash; return 0; }
            }
            if (rooms < 2) { fault = "fewer than two playable rooms"; return 0; }
            fault = null;
            return rooms;
        }

        private static int SavedFrostRooms(ZDO old, out string fault) {
            List<DungeonLayout.Placement> layout = DungeonLayout.Read(old, out fault);
            return layout == null ? 0 : SavedFrostRooms(layout, out fault);
        }

        private static string RoomName(DungeonDB.RoomData data) { return data.RoomInPrefab.gameObject.name; }

        /// <summary>
        /// The generator must require at least one room, list at least that many names, and offer
        /// every required name among its available playable rooms. The required set is
        /// case-insensitive and becomes MissingShrines, which shrinks as rooms are placed.
        /// </summary>
        private static void SetupShrines(Generation build) {
            DungeonGenerator native = build.Native;
            HashSet<string> required = new HashSet<string>(native.m_requiredRooms, StringComparer.OrdinalIgnoreCase);
            var shrines = build.Available.Where(delegate(DungeonDB.RoomData data) {
                Room room = data.RoomInPrefab;
                return room != null && !room.m_entrance && !room.m_endCap && !room.m_divider;
            }).ToArray();
            if (native.m_minRequiredRooms <= 0 || required.Count < native.m_minRequiredRooms || FrostCaveRules.MissingShrines(required, shrines.Select(RoomName)).Any()) throw new InvalidOperationException("frost cave shrine rooms unavailable");
            build.Steer.MissingShrines = required;
        }

        /// <summary>
        /// Counts the placed rooms, records which shrines were placed, and sets a fault when a
        /// shrine is missing or the room count fails the saved cave's size rule.
        /// </summary>
        private static bool FrostRoomsReady(Generation build) {
            build.Rooms = DungeonLayout.Placed(build.Placed);
            IEnumerable<string> placed = build.Placed.Where(delegate(Room room) { return !room.m_endCap && !room.m_divider; }).Select(delegate(Room room) { return room.gameObject.name; });
            List<string> required = build.Native.m_requiredRooms;
            string[] missing = FrostCaveRules.MissingShrines(required, placed).ToArray();
            build.FrostShrines = string.Join(", ", required.Except(missing, StringComparer.OrdinalIgnoreCase));
            if (missing.Length > 0) build.TraversalFault = "missing " + string.Join(", ", missing);
            else if (!FrostCaveRules.MeetsSize(build.SavedFrostRooms, build.Rooms)) build.TraversalFault = "room count " + build.Rooms + " below " + FrostCaveRules.Need(build.SavedFrostRooms);
            return build.TraversalFault == null;
        }

        /// <summary>
        /// Stops after 512 cap steps. A cap is placed when this open connection touches another or
        /// when an end cap fits it. FrostCaveRules.Closed then decides from whether a room was
        /// added, the facing of a touching connection of the same type, or a divider meeting a
        /// mismatched one. An unclosed doorway faults the candidate and sends it to Cleanup.
        /// </summary>
        private static void PlaceFrostCap(Generation build) {
            if (build.Cap >= FrostCaveRules.CapStepLimit) { build.TraversalFault = "end cap step limit"; build.Phase = BuildPhase.Cleanup; return; }
            RoomConnection port = build.Open[build.Cap];
            RoomConnection other = build.Open.FirstOrDefault(delegate(RoomConnection candidate) { return candidate != port && port.TestContact(candidate); });
            int placed = build.Placed.Count;
            if (other != null || build.Available.Any(delegate(DungeonDB.RoomData data) { return data.RoomInPrefab.m_endCap && data.RoomInPrefab.HaveConnection(port); })) PlaceCap(build);
            bool typed = other != null && other.m_type == port.m_type;
            if (FrostCaveRules.Closed(build.Placed.Count > placed, other != null, typed, typed ? Vector3.Dot(port.transform.forward, other.transform.forward) : 0f, other != null && !typed && build.Placed.Any(delegate(Room room) { return room.m_divider && room.GetConnections().Any(port.TestContact); }))) return;
            build.TraversalFault = "unclosed " + port.m_type + " doorway at " + port.transform.position;
            build.Phase = BuildPhase.Cleanup;
        }

        /// <summary>
        /// An empty candidate counts as not traversable. A valid candidate is saved, and its saved
        /// layout must read back with one placement per placed room before the staged objects are
        /// checked.
        /// </summary>
        private static void FinishFrostCandidate(ZDO old, Generation build) {
            if (build.Rooms == 0 && build.TraversalFault == null) build.TraversalFault = "not traversable";
            if (build.TraversalFault != null) return;
            if (!FrostCaveRules.MeetsSize(build.SavedFrostRooms, build.Rooms)) { build.TraversalFault = "room count " + build.Rooms + " below " + FrostCaveRules.Need(build.SavedFrostRooms); return; }
            build.Native.Save();
            List<DungeonLayout.Placement> layout = DungeonLayout.Read(build.Generator, out string layoutFault);
            if (layout == null || layout.Count != build.Placed.Count) { build.TraversalFault = "candidate layout unreadable: " + (layoutFault ?? "room count changed on save"); return; }
            string fault = StagedObjectsFault(build, old.GetPosition());
            if (fault != null) build.TraversalFault = "invalid staged object: " + fault;
        }

        /// <summary>
        /// FrostCaveRules.Decide accepts a traversable candidate, retries the next seed with a
        /// fresh Generation of the same saved size, or gives up. Giving up defers the site and
        /// keeps the existing cave.
        /// </summary>
        private static bool NextFrostCandidate(ResetJob job, ZDO proxy, Generation build, int today) {
            job.Tried++;
            job.Timings += " frost seed" + job.Tried + "=" + job.CandidateSeed + " rooms=" + build.Rooms + " shrines=[" + build.FrostShrines + "]" + build.Timing();
            switch (FrostCaveRules.Decide(job.Tried, build.TraversalFault == null)) {
                case FrostCaveDecision.Accept: job.Stage++; return true;
                case FrostCaveDecision.Retry:
                    job.Timings += " rejected: " + build.TraversalFault;
                    job.CandidateSeed = job.Seed + job.Tried;
                    job.Replacement = new Generation(false, build.SavedFrostRooms);
                    return true;
                default:
                    Retry(proxy, today, "kept frost cave with " + build.SavedFrostRooms + " rooms after " + job.Tried + " seeds |" + job.Timings + " rejected: " + build.TraversalFault);
                    return false;
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void Remember(ZDO proxy, string outcome) {
        }
        [System.Diagnostics.Conditional("DEBUG")]
        private static void ForgetOutcomes() {
        }

        /// <summary>
        /// Runs one frame's slice of a build. The generator's static lists and the snapper list are
        /// pointed at the build, and the capture, steering, fence and ghost init are switched on.
        /// The Random state carried from earlier slices is restored, and BuildOne is repeated
        /// within the frame budget. After a normal slice the root is hidden, ghosts are destroyed
        /// and new objects detached. If the slice throws, the whole build is discarded. Every
        /// global is restored in finally.
        /// </summary>
        private static bool BuildFrame(ZDO proxy, ZDO old, int seed, Generation build, Stopwatch frame) {
            if (build.Phase == BuildPhase.Setup) build.Manager = ZDOMan.instance;
            Random.State random = Random.state;
            int force = DungeonGenerator.m_forceSeed;
            List<Room> placed = DungeonGenerator.m_placedRooms;
            List<RoomConnection> open = DungeonGenerator.m_openConnections;
            List<RoomConnection> doors = DungeonGenerator.m_doorConnections;
            List<DungeonDB.RoomData> available = DungeonGenerator.m_availableRooms;
            List<DungeonDB.RoomData> scratch = DungeonGenerator.m_tempRooms;
            List<SnapToGround> snappers = SnapToGround.m_allSnappers;
            _capture = build;
            _steer = build.Steer;
            DungeonGenerator.m_placedRooms = build.Placed;
            DungeonGenerator.m_openConnections = build.Open;
            DungeonGenerator.m_doorConnections = build.Doors;
            DungeonGenerator.m_availableRooms = build.Available;
            DungeonGenerator.m_tempRooms = build.Scratch;
            SnapToGround.m_allSnappers = build.Snappers;
            DungeonGenerator.m_forceSeed = int.MinValue;
            SaveFence.Begin();
            ZNetView.StartGhostInit();
            bool completedFrame = false;
            try {
                if (build.Phase != BuildPhase.Setup) {
                    // Root is reactivated only while rooms are being built; during Cleanup it
                    // stays hidden.
                    if (build.Phase < BuildPhase.Cleanup) build.Root.SetActive(true);
                    Random.state = build.Random;
                }
                do {
                    BuildOne(proxy, old, seed, build);
                    if (build.Phase < BuildPhase.Cleanup) {
                        // Parking and snapping may draw on Random, so the state is saved and
                        // restored to keep the generation sequence the same as in an uninterrupted
                        // run.
                        Random.State snapperState = Random.state;
                        ParkNewRooms(build);
                        SettleGhosts(build);
                        Random.state = snapperState;
                    }
                    if (build.Phase == BuildPhase.Done) break;
                } while (DungeonSwapRules.WithinBuildBudget(frame.Elapsed.TotalMilliseconds));
                build.Random = Random.state;
                if (build.Root != null) build.Root.SetActive(false);
                DestroyGhosts(build);
                DetachNewObjects(build);
                completedFrame = true;
            } finally {
                try {
                    if (!completedFrame) { try { DestroyGhosts(build); } finally { Discard(build); } }
                } finally {
                    ZNetView.FinishGhostInit();
                    _capture = null;
                    _steer = null;
                    Random.state = random;
                    DungeonGenerator.m_forceSeed = force;
                    DungeonGenerator.m_placedRooms = placed;
                    DungeonGenerator.m_openConnections = open;
                    DungeonGenerator.m_doorConnections = doors;
                    DungeonGenerator.m_availableRooms = available;
                    DungeonGenerator.m_tempRooms = scratch;
                    SnapToGround.m_allSnappers = snappers;
                    SaveFence.Complete(delegate { }, delegate (bool sync) { ZNet.instance?.SaveWorld(sync); });
                }
            }
            build.Frames++;
            build.WorstMs = Math.Max(build.WorstMs, frame.Elapsed.TotalMilliseconds);
            return build.Phase == BuildPhase.Done;
        }

        /// <summary>
        /// Advances the build by exactly one step of its current phase.
        /// </summary>
        private static void BuildOne(ZDO proxy, ZDO old, int seed, Generation build) {
            DungeonGenerator native = build.Native;
            switch (build.Phase) {
                case BuildPhase.Setup:
                    Setup(proxy, old, seed, build);
                    // Seeding comes after Setup, because Setup itself may draw on Random.
                    Random.InitState(seed);
                    build.Phase = BuildPhase.Entrance;
                    break;
                case BuildPhase.Entrance:
                    native.PlaceStartRoom(Ghost);
                    build.Phase = BuildPhase.Rooms;
                    break;
                case BuildPhase.Rooms:
                    long roomStarted = Stopwatch.GetTimestamp();
                    native.PlaceOneRoom(Ghost);
                    build.LongestRoomMs = Math.Max(build.LongestRoomMs, (Stopwatch.GetTimestamp() - roomStarted) * 1000d / Stopwatch.Frequency);
                    // Attempts counts PlaceOneRoom calls. With m_maxRooms 40, rooms stop after the
                    // 40th call, or earlier when steering reports finished or, unsteered, when the
                    // required rooms are present and more than the minimum are placed. A frost
                    // cave lacking its shrines or size skips to Cleanup.
                    if (++build.Attempts < native.m_maxRooms && !(build.Steer != null ? build.Steer.Finished : native.CheckRequiredRooms() && build.Placed.Count > native.m_minRooms)) break;
                    build.Phase = build.StrictFrostCave && !FrostRoomsReady(build) ? BuildPhase.Cleanup : BuildPhase.Caps;
                    break;
                case BuildPhase.Caps:
                    // One open connection is capped per step; Open can change as caps are placed,
                    // so the count is read every step.
                    if (build.Cap < build.Open.Count) {
                        if (build.StrictFrostCave) PlaceFrostCap(build);
                        else PlaceCap(build);
                    }
                    else build.Phase = BuildPhase.Doors;
                    break;
                case BuildPhase.Doors:
                    if (build.Door < build.Doors.Count) {
                        // Handing PlaceDoors a one-element list places a single door per step. The
                        // build's full list is restored even when PlaceDoors throws.
                        DungeonGenerator.m_doorConnections = new List<RoomConnection> { build.Doors[build.Door++] };
                        try { native.PlaceDoors(Ghost); } finally { DungeonGenerator.m_doorConnections = build.Doors; }
                    }
                    else build.Phase = BuildPhase.Finish;
                    break;
                case BuildPhase.Finish:
                    SnapToGround.SnappAll();
                    // Vanilla builds count placed rooms, while replacements count only traversable
                    // ones and record the reason on failure. Replacements with rooms are saved so
                    // their layout can be read back.
                    build.Rooms = build.Vanilla ? DungeonLayout.Placed(build.Placed) : DungeonLayout.Traversable(native, build.Placed, out build.TraversalFault);
                    build.Floors = DungeonLayout.Floors(build.Placed);
                    if (build.StrictFrostCave) FinishFrostCandidate(old, build);
                    else if (!build.Vanilla && build.Rooms != 0) native.Save();
                    build.Root.SetActive(false);
                    build.Phase = BuildPhase.Cleanup;
                    break;
                // Each step destroys the most recently placed room. Once none remain, a discarded
                // build (vanilla, dropped, or a faulted frost cave) removes one staged object per
                // step and finally its root. A kept build retains its root and staged objects.
                case BuildPhase.Cleanup: {
                    bool discard = build.Vanilla || build.Drop || (build.StrictFrostCave && build.TraversalFault != null);
                    if (build.Placed.Count > 0) {
                        UnityEngine.Object.DestroyImmediate(build.Placed[build.Placed.Count - 1].gameObject);
                        build.Placed.RemoveAt(build.Placed.Count - 1);
                    } else if (discard && build.Objects.Count > 0) DiscardLast(build);
                    else { if (discard) DestroyRoot(build); build.Phase = BuildPhase.Done; }
                    break;
                }
            }
        }

        /// <summary>
        /// Refuses to build unless the end-cap patch applied. A fresh generator is instantiated at
        /// the old generator's pose and must use the Dungeon algorithm and own a persistent ZDO.
        /// Placed rooms are later parked under an inactive container with the root's transform. The
        /// zone centre's height is derived from the old position minus the original interior
        /// offset, and the bounds are widened by 0.02. SetupAvailableRooms fills build.Available
        /// through the redirected static list.
        /// </summary>
        private static void Setup(ZDO proxy, ZDO old, int seed, Generation build) {
            if (!_canStepCaps) throw new InvalidOperationException("dungeon cap placement loop is unsupported");
            GameObject prefab = ZNetScene.instance.GetPrefab(old.GetPrefab());
            if (prefab == null) throw new InvalidOperationException("generator prefab missing");
            build.Root = UnityEngine.Object.Instantiate(prefab, old.GetPosition(), old.GetRotation());
            DungeonGenerator native = build.Root.GetComponent<DungeonGenerator>();
            if (native == null || native.m_algorithm != DungeonGenerator.Algorithm.Dungeon) throw new InvalidOperationException("incompatible generator");
            build.Native = native;
            build.ParkedRooms = new GameObject("Dungeon reset rooms");
            build.ParkedRooms.SetActive(false);
            Transform parked = build.ParkedRooms.transform;
            parked.SetPositionAndRotation(build.Root.transform.position, build.Root.transform.rotation);
            parked.localScale = build.Root.transform.localScale;
            build.Generator = native.m_nview.GetZDO();
            if (build.Generator == null || !build.Generator.Persistent) throw new InvalidOperationException("generator lacks a persistent record");
            native.GetSeed();
            if (!build.Vanilla) {
                DungeonResetBuild.Begin(native, seed);
                DungeonRoomTargets targets = DungeonReset.Targets(proxy);
                // Frost caves use a room goal derived from the target minimum and the saved room
                // count.
                if (build.StrictFrostCave) targets = new DungeonRoomTargets(FrostCaveRules.Goal(targets.Minimum, build.SavedFrostRooms), targets.Attempts, true, targets.Levels, false, true, DungeonRenewal.Layout);
                build.Steer = Enlarge(native, targets);
            }
            native.m_originalPosition = OriginalPosition(proxy, native);
            Vector2s zone = ZoneSystem.GetZone(old.GetPosition());
            Vector3 zoneCenter = ZoneSystem.GetZonePos(zone);
            zoneCenter.y = old.GetPosition().y - native.m_originalPosition.y;
            native.m_zoneCenter = zoneCenter;
            build.Bounds = new Bounds(zoneCenter, native.m_zoneSize + Vector3.one * 0.02f);
            native.SetupColliders();
            native.SetupAvailableRooms();
            if (build.Available.Any(delegate(DungeonDB.RoomData room) { return room.m_prefab.Asset == null; })) throw new InvalidOperationException("room prefab missing");
            // Steering is installed right away, since BuildFrame set _steer before Setup created
            // it.
            if (build.StrictFrostCave) SetupShrines(build);
            _steer = build.Steer;
        }

        /// <summary>
        /// Restricts the patched PlaceEndCaps loop to the connection at Cap, then lifts the
        /// restriction even on failure.
        /// </summary>
        private static void PlaceCap(Generation build) {
            _capIndex = build.Cap++;
            try { build.Native.PlaceEndCaps(Ghost); } finally { _capIndex = -1; }
        }

        /// <summary>
        /// Moves each newly placed room under the inactive container, keeping its local transform.
        /// </summary>
        private static void ParkNewRooms(Generation build) {
            while (build.Parked < build.Placed.Count) {
                build.Placed[build.Parked].transform.SetParent(build.ParkedRooms.transform, false);
                build.Parked++;
            }
        }

        /// <summary>
        /// True for anything under the generator root or the parked rooms; such objects are left to
        /// the build's own teardown.
        /// </summary>
        private static bool OwnedGeometry(Generation build, Transform item) {
            return (build.Root != null && item.IsChildOf(build.Root.transform)) || (build.ParkedRooms != null && item.IsChildOf(build.ParkedRooms.transform));
        }

        /// <summary>
        /// Snaps pending snappers that are not part of the build's own geometry. Heightmaps are
        /// generated once, and only when a snapper needs them. Each snapped entry is unlisted and
        /// removed, iterating backwards so removal is safe.
        /// </summary>
        private static void SettleGhosts(Generation build) {
            bool forced = false;
            for (int i = build.Snappers.Count - 1; i >= 0; i--) {
                SnapToGround snapper = build.Snappers[i];
                if (snapper == null || OwnedGeometry(build, snapper.transform)) continue;
                if (!forced) Heightmap.ForceGenerateAll();
                forced = true;
                snapper.Snap();
                snapper.m_inList = false;
                build.Snappers.RemoveAt(i);
            }
            DestroyGhosts(build);
            DetachNewObjects(build);
        }

        /// <summary>
        /// Only ghosts outside the build's geometry are destroyed; the list is emptied either way.
        /// </summary>
        private static void DestroyGhosts(Generation build) {
            for (int i = build.Ghosts.Count - 1; i >= 0; i--) {
                GameObject ghost = build.Ghosts[i];
                if (ghost != null && !OwnedGeometry(build, ghost.transform)) UnityEngine.Object.DestroyImmediate(ghost);
            }
            build.Ghosts.Clear();
        }

        /// <summary>
        /// Each newly captured object must be valid, inside the zones, in a nonzero sector, not a
        /// portal, and indexed exactly once; it is then removed from the indexes and counted as
        /// detached.
        /// </summary>
        private static void DetachNewObjects(Generation build) {
            while (build.Detached < build.Objects.Count) {
                ZDO zdo = build.Objects[build.Detached];
                if (!zdo.IsValid() || zdo.OutsideZones || zdo.GetSectorIndex().Sector == 0U || IsPortal(zdo) || !Indexed(build.Manager, zdo)) throw new InvalidOperationException("invalid staged object " + PrefabName(zdo) + " at " + zdo.GetPosition());
                Hide(build.Manager, zdo);
                build.Detached++;
            }
        }

        /// <summary>
        /// Builds with no rooms stage nothing. Otherwise the additions are captured like rooms, and
        /// their ghosts are destroyed and their objects detached even on failure.
        /// </summary>
        private static void StageAdditions(Generation build) {
            if (build.Rooms == 0) return;
            _capture = build;
            ZNetView.StartGhostInit();
            try { DungeonResetBuild.Stage(build.Native); }
            finally { try { DestroyGhosts(build); DetachNewObjects(build); } finally { ZNetView.FinishGhostInit(); _capture = null; } }
        }

        /// <summary>
        /// The build's snapper list is installed while the root and parked rooms are destroyed, so
        /// any snapper list changes during destruction go to the build's list rather than the live
        /// one.
        /// </summary>
        private static void DestroyRoot(Generation build) {
            List<SnapToGround> current = SnapToGround.m_allSnappers;
            SnapToGround.m_allSnappers = build.Snappers;
            try {
                if (build.Root != null) UnityEngine.Object.DestroyImmediate(build.Root);
                if (build.ParkedRooms != null) UnityEngine.Object.DestroyImmediate(build.ParkedRooms);
            } finally {
                SnapToGround.m_allSnappers = current;
            }
        }

        /// <summary>
        /// An object still indexed is destroyed through the manager. A detached one is only
        /// returned to the pool. Detached is lowered so it never exceeds the remaining count.
        /// </summary>
        private static void DiscardLast(Generation build) {
            int i = build.Objects.Count - 1;
            ZDO zdo = build.Objects[i];
            if (build.Manager.GetZDO(zdo.m_uid) == zdo) DestroyLocal(build.Manager, zdo.m_uid, zdo);
            else if (i < build.Detached) ZDOPool.Release(zdo);
            build.Objects.RemoveAt(i);
            build.Detached = Math.Min(build.Detached, i);
        }

        /// <summary>
        /// Forgets the generator's member list before destroying the staged objects one by one from
        /// the end.
        /// </summary>
        private static void Discard(Generation build) {
            DestroyRoot(build);
            if (build.Objects.Count == 0) return;
            if (build.Generator != null) DungeonContents.ForgetMembers(build.Generator);
            while (build.Objects.Count > 0) DiscardLast(build);
        }

        /// <summary>
        /// Replaces the loop's initial 0: the restricted index, or 0 when unrestricted.
        /// </summary>
        private static int CapStart() { return Math.Max(0, _capIndex); }

        /// <summary>
        /// Replaces the Count read: with _capIndex 3 and 10 connections the limit is 4; with 2
        /// connections it is 2, so the loop runs no iteration.
        /// </summary>
        private static int CapLimit(List<RoomConnection> connections) {
            return _capIndex < 0 ? connections.Count : Math.Min(connections.Count, _capIndex + 1);
        }

        /// <summary>
        /// Sends the new objects to every ready, connected peer that knows the old generator,
        /// covers the zone, or knows a retired object. Each peer's sent-revision table is updated
        /// so normal sync does not resend them. If any send throws, every new object is queued for
        /// destruction on clients before rethrowing.
        /// </summary>
        private static void QueueReplacement(ZDOMan manager, Vector2s zone, ZDOID oldGenerator, List<ZDO> objects, List<ZDO> retired = null) {
            ZDOMan.ZDOPeer[] peers = manager.m_peers.Where(delegate(ZDOMan.ZDOPeer peer) { return peer.m_peer.IsReady() && peer.m_peer.m_rpc.IsConnected() && (peer.m_zdos.ContainsKey(oldGenerator) || CoversZone(peer.m_peer, zone) || (retired != null && retired.Any(delegate(ZDO zdo) { return peer.m_zdos.ContainsKey(zdo.m_uid); }))); }).ToArray();
            if (peers.Length == 0) return;
            List<ZPackage> packets = ReplacementPackets(objects);
            try {
                foreach (ZDOMan.ZDOPeer peer in peers) {
                    if (!peer.m_peer.m_rpc.IsConnected()) continue;
                    foreach (ZPackage package in packets) peer.m_peer.m_rpc.Invoke("ZDOData", package);
                    foreach (ZDO zdo in objects) peer.m_zdos[zdo.m_uid] = new ZDOMan.ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, Time.time);
                    manager.m_zdosSent += objects.Count;
                }
            } catch {
                // A partial send leaves an unrecorded client state. Make retirement authoritative.
                foreach (ZDO zdo in objects) manager.m_destroySendList.Add(zdo.m_uid);
                throw;
            }
        }

        /// <summary>
        /// A cheap square check on the simulation radius comes first; then the peer's own zone,
        /// classic distance, or the zone system's radius test decides.
        /// </summary>
        private static bool CoversZone(ZNetPeer peer, Vector2s zone) {
            Vector2s reference = ZoneSystem.GetZone(peer.GetRefPos());
            SimulationDistance distance = peer.m_simulationDistance;
            int radius = distance.TotalSimulationDistance;
            return Math.Abs(reference.x - zone.x) <= radius && Math.Abs(reference.y - zone.y) <= radius && (reference == zone || distance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(reference, zone, radius, true));
        }

        /// <summary>
        /// Each packet starts with an int 0 and ends with ZDOID.None. A new packet begins once the
        /// current one reaches 10240 bytes, so a packet can exceed that by one entry. A single
        /// object serializing to more than 65536 bytes is rejected.
        /// </summary>
        private static List<ZPackage> ReplacementPackets(List<ZDO> objects) {
            List<ZPackage> packages = new List<ZPackage>();
            ZPackage package = new ZPackage();
            ZPackage data = new ZPackage();
            package.Write(0);
            foreach (ZDO zdo in objects) {
                data.Clear();
                zdo.Serialize(data);
                if (data.Size() > 65536) throw new InvalidOperationException("replacement ZDO exceeds the replication packet limit");
                if (package.Size() >= 10240) {
                    package.Write(ZDOID.None);
                    packages.Add(package);
                    package = new ZPackage();
                    package.Write(0);
                }
                package.Write(zdo.m_uid);
                package.Write(zdo.OwnerRevision);
                package.Write(zdo.DataRevision);
                package.Write(zdo.GetOwner());
                package.Write(zdo.GetPosition());
                package.Write(data);
            }
            package.Write(ZDOID.None);
            packages.Add(package);
            return packages;
        }
    }
}
