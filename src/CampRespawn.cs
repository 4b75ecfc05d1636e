/*
 * Makes cleared creature spawners spawn again a set number of in-game days after their creature is
 * gone. A Harmony prefix on CreatureSpawner.UpdateSpawner calls Before, which either records the
 * day the creature was found gone, clears that record, or releases the spawner by cutting its
 * Spawned connection. The finalizer calls After, which keeps a new spawn link if the native update
 * made one and otherwise restores the old link. While a release is active, the static _releasing
 * field lets the group-roll prefix spawn that spawner directly. Per-spawner state is a day stamp
 * and an armed flag, both stored on the spawner's ZDO.
 */
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Dungeons;

/// <summary>Lets cleared creature camps and dungeon spawners respawn a configurable number of in-game days after their creature is gone.</summary>

public static class CampRespawn
{
  /// <summary>
  /// Settings stay null until the RespawnConfig callback binds them, and the Ledger callback sets
  /// them back to null, so every reader checks for null first.
  /// </summary>
  static Setting<bool> _camps;
  static Setting<float> _campDays;
  static Setting<bool> _dungeons;
  static Setting<float> _dungeonDays;
  static Setting<float> _guard;

  static Harmony _harmony;

  /// <summary>
  /// Set only between Release and After within a single UpdateSpawner call; GroupRoll reads it to
  /// know which spawner to spawn directly.
  /// </summary>
  static CreatureSpawner _releasing;

  /// <summary>
  /// ZDO key for the day the spawner's creature was found gone; -1 means no stamp.
  /// </summary>
  static readonly int StampKey = "cyribex.dungeons.gone".GetStableHashCode();
  /// <summary>
  /// ZDO flag for the two-step path in Before: first armed, then released on a later update.
  /// </summary>
  static readonly int ArmedKey = "cyribex.dungeons.armed".GetStableHashCode();
  static readonly List<Piece> PieceBuffer = new();

  public static void Init(SettingsPage page, ConfigFile config)
  {
    RespawnConfig.Bind(config, () =>
    {
      _camps = page.Toggle("respawn_camps", "Respawn camps",
          value: true, policy: SettingPolicy.ServerAdmin);
      _campDays = page.Slider("respawn_camp_days", "Camp respawn days",
          value: RefillRules.DefaultDays, min: RefillRules.MinDays, max: RefillRules.MaxDays, step: 1f,
          policy: SettingPolicy.ServerAdmin);
      _dungeons = page.Toggle("respawn_dungeons", "Respawn dungeons",
          value: true, policy: SettingPolicy.ServerAdmin);
      _dungeonDays = page.Slider("respawn_dungeon_days", "Dungeon respawn days",
          value: RefillRules.DefaultDays, min: RefillRules.MinDays, max: RefillRules.MaxDays, step: 1f,
          policy: SettingPolicy.ServerAdmin);
      _guard = page.Slider("respawn_guard", "Keep clear of bases (m)",
          value: 40f, min: RespawnRules.MinGuard, max: RespawnRules.MaxGuard, step: RespawnRules.GuardStep,
          policy: SettingPolicy.ServerAdmin, isClient: true);
    });

    _harmony = new Harmony("miteren.cyribex.dungeons.camprespawn");
    _harmony.PatchAll(typeof(Patches));
    LedgerTrack.Patch(_harmony, "dungeons camp respawn");
    Ledger.Add("dungeons camp respawn state", () => { _camps = null; _campDays = null; _dungeons = null; _dungeonDays = null; _guard = null; _releasing = null; });

  }

  /// <summary>
  /// Null settings read as off, so nothing runs before Init or after the Ledger reset.
  /// </summary>
  public static bool Enabled => _camps?.Value == true || _dungeons?.Value == true;

  /// <summary>
  /// This position test is what separates interior spawners, which use the dungeon settings, from
  /// outdoor spawners, which use the camp settings.
  /// </summary>
  public static bool Interior(CreatureSpawner s) => Character.InInterior(s.transform.position);

  /// <summary>
  /// Also skips spawners where DungeonReset pauses timers, so no stamp is written or released
  /// there.
  /// </summary>
  static bool KindOn(CreatureSpawner s) => _camps != null && _dungeons != null && !DungeonReset.PausesTimers(s.transform.position) && RespawnRules.KindEnabled(Interior(s), _camps.Value, _dungeons.Value);

  /// <summary>
  /// For example, an interior spawner with dungeon days at 10 passes 10 to ClampDays, the same
  /// clamp the chest refill uses.
  /// </summary>
  static int DaysOf(CreatureSpawner s) => RefillRules.ClampDays(RespawnRules.KindDays(Interior(s), _campDays.Value, _dungeonDays.Value));

  public static int Stamp(CreatureSpawner s)
  {
    // -1 both when the spawner has no usable network object and when no stamp was ever written.
    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return -1;

    return s.m_nview.GetZDO().GetInt(StampKey, -1);
  }

  public static void SetStamp(CreatureSpawner s, int day)
  {
    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return;

    ZDO z = s.m_nview.GetZDO();

    // Writes only on a change, so repeated updates on the same day do not write to the ZDO again.
    if (z.GetInt(StampKey, -1) != day) z.Set(StampKey, day);

    // Clearing the stamp also drops the armed flag, so the next cycle starts unarmed.
    if (day == -1 && z.GetBool(ArmedKey, false)) z.Set(ArmedKey, false);

  }

  /// <summary>Creatures this plugin never respawns: one-time prefabs, bosses, boss-event creatures and creatures whose defeat sets a one-time global key.</summary>
  internal static bool ProtectedSpawn(GameObject prefab)
  {
    bool namedOneTime = prefab != null && RespawnRules.IsOneTime(prefab.name);
    Character made = prefab == null ? null : prefab.GetComponent<Character>();

    // A missing prefab also counts as protected, so a spawner without a creature is never
    // released.
    return prefab == null || namedOneTime
        || (made != null && (made.IsBoss() || !string.IsNullOrEmpty(made.m_bossEvent) || RespawnRules.IsOneTimeKey(made.m_defeatSetGlobalKey)));
  }

  public static bool IsCandidate(CreatureSpawner s)
  {
    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return false;

    bool hasCreature = s.m_creaturePrefab != null && s.m_creaturePrefab.GetComponent<Character>() != null;

    // The game's own respawn time of zero or less, a past spawn, a Character prefab and the
    // protected test feed RespawnRules.IsCandidate.
    return RespawnRules.IsCandidate(s.m_respawnTimeMinuts <= 0f, s.HasSpawned(), hasCreature, ProtectedSpawn(s.m_creaturePrefab));
  }

  public static bool CreatureAlive(CreatureSpawner s)
  {
    // Anything unreadable counts as alive, so Before neither stamps nor releases on incomplete
    // data.
    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null || ZDOMan.instance == null) return true;

    var id = s.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);

    // Alive only while the Spawned connection points at a ZDO that ZDOMan still knows.
    return !id.IsNone() && ZDOMan.instance.GetZDO(id) != null;
  }

  /// <summary>Whether a player-built piece or a player base area lies inside the guard radius.</summary>
  public static bool BaseNear(Vector3 p)
  {
    // With the guard unbound this reports a base nearby, which holds the respawn back.
    if (_guard == null) return true;

    float radius = RespawnRules.ClampGuard(_guard.Value);

    // PlayerBase effect areas are checked first; player-built pieces are checked only if none is
    // found.
    if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, radius) != null) return true;

    PieceBuffer.Clear();
    // The shared buffer is cleared before each use; a piece with a nonzero creator counts as
    // player-built.
    Piece.GetAllPiecesInRadius(p, radius, PieceBuffer);

    foreach (Piece piece in PieceBuffer)
      if (piece != null && piece.GetCreator() != 0L) return true;

    return false;
  }

  /// <summary>
  /// Mirrors the native spawn conditions: the day and night flags, then player range, using noise
  /// when a trigger noise is set.
  /// </summary>
  static bool GameWouldSpawn(CreatureSpawner s)
  {
    if (EnvMan.instance == null) return false;
    if (!s.m_spawnAtDay && EnvMan.IsDay()) return false;
    if (!s.m_spawnAtNight && EnvMan.IsNight()) return false;

    Vector3 p = s.transform.position;

    return s.m_triggerNoise <= 0f ? Player.IsPlayerInRange(p, s.m_triggerDistance) : Player.IsPlayerInRange(p, s.m_triggerDistance, s.m_triggerNoise);
  }

  public static float NearestPlayer(Vector3 p)
  {
    // With no players this stays at float.MaxValue, which is passed to PlayerNear as "far away".
    float best = float.MaxValue;

    foreach (Player player in Player.GetAllPlayers())
      if (player != null)
      {
        float d = Vector3.Distance(player.transform.position, p);

        if (d < best) best = d;
      }

    return best;
  }

  /// <summary>Runs before the spawner update: stamps a cleared spawner, and releases a due one for the native spawn when no player and no base is near.</summary>
  public static RespawnState Before(CreatureSpawner s)
  {
    RespawnState state = default;

    // Only the ZDO owner acts, so a single peer makes each stamp or release decision.
    if (!Enabled || _campDays == null || _dungeonDays == null || _guard == null || ZDOMan.instance == null || EnvMan.instance == null || s == null || ZNet.instance == null || s.m_nview == null || !s.m_nview.IsValid() || !s.m_nview.IsOwner()) return state;
    if (!KindOn(s) || !IsCandidate(s)) return state;

    int today = ChestRefill.Today();

    int days = DaysOf(s);

    bool alive = CreatureAlive(s);

    // First pass with every proximity input false; it only asks what the stamp, today and the day
    // count call for.
    RespawnAct step = RespawnRules.Step(enabled: true, isOwner: true, candidate: true, alive, Stamp(s), today, days, playerNear: false, baseNear: false, dungeonOccupied: false);

    if (step == RespawnAct.ClearStamp)
    {
      SetStamp(s, -1);

      return state;
    }

    if (step == RespawnAct.Stamp)
    {
      SetStamp(s, today);

      return state;
    }

    if (step != RespawnAct.Release) return state;

    Vector3 p = s.transform.position;

    // Spawners that ArmsAhead selects go through two steps: they are armed while no player is near
    // and DungeonGuard does not block, then released on a later update once the game would spawn
    // natively.
    if (RespawnRules.ArmsAhead(Character.InInterior(p), s.m_triggerDistance))
    {
      bool armed = s.m_nview.GetZDO().GetBool(ArmedKey, false);
      bool nativeDue = armed && GameWouldSpawn(s);
      // DungeonGuard receives a callback that runs this spawner's update again.
      bool spawnPointOpen = !armed && !RespawnRules.PlayerNear(NearestPlayer(p)) && !DungeonGuard.Blocked(s.m_nview, () => { if (s != null) s.UpdateSpawner(); });

      if (!spawnPointOpen && !nativeDue) return state;

      step = RespawnRules.AheadStep(step, armed, spawnPointOpen, BaseNear(p), nativeDue);

      if (step == RespawnAct.Arm)
      {
        // The armed flag is stored on the ZDO, so it lasts beyond this update.
        s.m_nview.GetZDO().Set(ArmedKey, true);
        MwLog.Debug($"dungeons respawn armed {s.name}");
      }

      if (step != RespawnAct.Release) return state;

      return Release(s);
    }

    // The direct path goes on only when the native spawn conditions hold right now.
    if (!GameWouldSpawn(s)) return state;

    bool playerNear = RespawnRules.PlayerNear(NearestPlayer(p));

    bool baseNear = BaseNear(p);

    bool occupied = !playerNear && !baseNear && DungeonGuard.Blocked(s.m_nview, () => { if (s != null) s.UpdateSpawner(); });

    // Second pass with the real proximity inputs; only a Release result goes on.
    step = RespawnRules.Step(enabled: true, isOwner: true, candidate: true, alive, Stamp(s), today, days, playerNear, baseNear, dungeonOccupied: occupied);

    if (step != RespawnAct.Release) return state;

    return Release(s);
  }

  /// <summary>Unlinks the spawner from its last creature so the native update spawns again; After restores the link when no spawn happened.</summary>
  static RespawnState Release(CreatureSpawner spawner)
  {
    // The old link is saved first, because After needs it to undo the release.
    var zdo = spawner.m_nview.GetZDO();

    var state = new RespawnState { Released = true, Old = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) };

    // With no Spawned connection, the native update treats the spawner as empty and spawns again.
    zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);

    _releasing = spawner;

    return state;
  }

  public static void After(CreatureSpawner s, RespawnState state)
  {
    if (!state.Released) return;

    // Cleared before any early return, so a release never outlasts its update call.
    _releasing = null;

    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return;

    var zdo = s.m_nview.GetZDO();

    // A Spawned connection after the update shows that the native code linked a new creature.
    bool wasSpawned = zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned;
    var end = RespawnRules.End(true, wasSpawned);

    if (end == ReleaseEnd.ClearStamp)
    {
      SetStamp(s, -1);

      MwLog.Debug($"dungeons respawn {s.name}");

      return;
    }

    // No spawn happened, so the previous link is put back and the spawner stays due for a later
    // update.
    zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, state.Old);
  }

  static class Patches
  {
    /// <summary>
    /// The prefix's out state reaches the finalizer through Harmony's __state.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
    [HarmonyPrefix]
    static void Update(CreatureSpawner __instance, out RespawnState __state) => __state = Before(__instance);

    /// <summary>
    /// A finalizer runs even if UpdateSpawner throws, so the link is still restored and _releasing
    /// cleared.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
    [HarmonyFinalizer]
    static void Updated(CreatureSpawner __instance, RespawnState __state) => After(__instance, __state);

    /// <summary>While a spawner is being released, its group's weighted roll is replaced by a direct spawn of that spawner.</summary>
    [HarmonyPatch(typeof(CreatureSpawner.Group), nameof(CreatureSpawner.Group.SpawnWeighted))]
    [HarmonyPrefix]
    static bool GroupRoll(CreatureSpawner.Group __instance, bool __runOriginal = true)
    {
      // Stops the original here as well if an earlier prefix has already skipped it.
      if (!__runOriginal) return false;

      var spawner = _releasing;

      // Takes over only for the group of the spawner being released; any other roll proceeds
      // normally.
      if (!RespawnRules.TakesGroupSpawn(spawner != null, spawner != null && spawner.m_spawnGroup == __instance)) return true;

      spawner.Spawn();

      return false;
    }
  }

  /// <summary>
  /// Carries the release flag and the old Spawned link from Before to After.
  /// </summary>
  public struct RespawnState { public bool Released; public ZDOID Old; }
}
