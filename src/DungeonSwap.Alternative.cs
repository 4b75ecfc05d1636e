/*
 * Rebuilds a dungeon interior in place on the server, one short step per frame. Proxies are queued
 * through Schedule and DrainOne, and each started job holds the room prefabs while they load
 * asynchronously. Each job then builds a vanilla baseline and a replacement generation across
 * frames in ghost mode, pointing the generator's static lists at private lists and hiding every
 * new object from the ZDOMan indexes. Attempt validates the replacement and swaps it for the old
 * objects under the save fence, then notifies peers. The Harmony patches drive Tick from
 * ZNet.Update, collect ghosts, hold back saves and replication while busy, and rewrite
 * PlaceEndCaps to place one cap per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using SoftReferenceableAssets;
using UnityEngine;

namespace CyriBex.Dungeons
{
  internal static class DungeonSwap
  {
    /// <summary>
    /// The generation currently collecting ghost objects and created ZDOs. It is set only inside
    /// BuildFrame and StageCarry and is null otherwise, so RememberCreated and RememberGhost do
    /// nothing outside those windows.
    /// </summary>
    private static Generation _capture;
    /// <summary>
    /// The single active reset job. Begin sets it, and End clears it only when it is still the same
    /// job.
    /// </summary>
    private static ResetJob _job;
    private const ZoneSystem.SpawnMode Ghost = ZoneSystem.SpawnMode.Ghost;
    /// <summary>
    /// Set by the PlaceEndCaps transpiler when the method's IL matched the expected shape. Setup
    /// throws while it is false, so no build runs against an end-cap loop that cannot be stepped.
    /// </summary>
    private static bool _canStepCaps;
    /// <summary>
    /// Stores the first day a deferred reset may run again. RetryPending uses a strict comparison,
    /// so Retry writing today + 1 blocks the proxy for the rest of the current day.
    /// </summary>
    private static readonly int RetryDayKey = "cyribex.dungeons.reset.retry_day".GetStableHashCode();
    /// <summary>
    /// FIFO of proxies waiting to start. Queued mirrors it so that each proxy is queued at most
    /// once.
    /// </summary>
    private static readonly Queue<ZDOID> Due = new();
    private static readonly HashSet<ZDOID> Queued = new();
    private static readonly DungeonSaveFence SaveFence = new();
    /// <summary>
    /// -1 means PlaceEndCaps walks every open connection. A value of 0 or more limits the rewritten
    /// loop to that one index.
    /// </summary>
    private static int _capIndex = -1;

    /// <summary>
    /// True between SaveFence.Begin and its completion. While it is set, the patches block
    /// snapshots and replication, and Schedule ignores requests.
    /// </summary>
    internal static bool Busy => SaveFence.Busy;

    /// <summary>
    /// Patches are applied once here. ClearWorld is registered with Ledger under a name, so queued
    /// and in-flight work can be dropped when the world state is cleared.
    /// </summary>
    internal static void Init()
    {
      var harmony = new Harmony("miteren.cyribex.dungeons.dungeonswap");
      harmony.PatchAll(typeof(Patches));
      LedgerTrack.Patch(harmony, "dungeons layout swap");
      Ledger.Add("dungeons swap state", ClearWorld);
    }

    /// <summary>
    /// Empties the queue, ends any job (discarding both generations and releasing held prefab
    /// references) and finishes the save fence without using its result.
    /// </summary>
    internal static void ClearWorld()
    {
      Due.Clear();
      Queued.Clear();
      if (_job != null) End(_job);
      SaveFence.Finish(out _);
    }

    /// <summary>
    /// Used while a generation captures so it can track every ZDO created during its build. With no
    /// capture active, the ZDO is ignored.
    /// </summary>
    internal static void RememberCreated(ZDO zdo) => _capture?.Objects.Add(zdo);

    /// <summary>
    /// Requests are ignored while a swap is in progress or when the proxy already owns the running
    /// job. Example: Retry on day 10 stores 11, so Schedule on day 10 finds 11 &gt; 10 and skips
    /// the proxy, while on day 11 it queues it.
    /// </summary>
    internal static void Schedule(ZDO proxy, int today)
    {
      if (Busy) return;
      if (_job != null && _job.Proxy == proxy.m_uid) return;
      if (!RetryPending(proxy, today) && Queued.Add(proxy.m_uid)) Due.Enqueue(proxy.m_uid);
    }

    internal static bool RetryPending(ZDO proxy, int today) => proxy.GetInt(RetryDayKey, 0) > today;

    /// <summary>
    /// A job starts only when no fence is held, no job runs and no ZNetView init mode flag is set.
    /// BuildFrame itself turns on ghost init, so this also keeps a start from overlapping a build
    /// frame.
    /// </summary>
    private static bool CanStart =>
      !Busy && _job == null && !ZNetView.m_useInitZDO
      && !ZNetView.m_ghostInit && !ZNetView.m_forceDisableInit;

    /// <summary>
    /// Starts at most one queued proxy per call and waits while a DungeonSweep is active. The id
    /// leaves Queued before TryStart, so a proxy that fails eligibility can be scheduled again
    /// later.
    /// </summary>
    internal static void DrainOne()
    {
      if (!CanStart || DungeonSweep.Active || Due.Count == 0) return;
      var id = Due.Dequeue();
      Queued.Remove(id);
      TryStart(id);
    }

    /// <summary>
    /// Returns true only when Begin actually created a job. Begin returns without one when the
    /// generator's prefab has no DungeonGenerator.
    /// </summary>
    internal static bool TryStart(ZDOID id)
    {
      if (!Eligible(id, out var proxy, out var generator, out _, out var record, out _))
        return false;
      Begin(proxy, generator, record.Layout);
      return _job != null;
    }

    /// <summary>
    /// Runs the checks in order: feature on, proxy exists, targets enabled, record readable and not
    /// paused, due today, no retry pending. Out values set before a failing check are still
    /// returned. When a generator is found, its contents are inspected. A non-None hold is written
    /// to the proxy and makes the result false, which is why Tick also calls this only for that
    /// side effect.
    /// </summary>
    private static bool Eligible(ZDOID id, out ZDO proxy, out ZDO generator,
      out DungeonContents.Plan contents, out DungeonRecord record, out int today)
    {
      generator = null;
      contents = null;
      today = -1;
      proxy = ZDOMan.instance?.GetZDO(id);
      record = default;
      if (!DungeonReset.Enabled || proxy == null || !DungeonReset.Targets(proxy).Enabled
        || !DungeonReset.TryRead(proxy, out record) || record.Hold == DungeonHold.Paused)
        return false;
      today = ChestRefill.Today();
      if (!DungeonResetRules.Due(record, today) || RetryPending(proxy, today)) return false;

      generator = DungeonReset.FindGenerator(proxy.GetPosition());
      contents = generator == null ? null : DungeonContents.Inspect(generator);
      var hold = DungeonReset.EvaluateHold(proxy, contents);
      if (hold == DungeonHold.None) return true;
      DungeonReset.UpdateHold(proxy, record, hold);
      return false;
    }

    /// <summary>
    /// The job is stored before any load is requested. The proxy's position gives the zone, and a
    /// fresh random seed is drawn that both generations later use. Waiting counts the outstanding
    /// loads.
    /// </summary>
    private static void Begin(ZDO proxy, ZDO generator, int layout)
    {
      var prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
      var native = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
      if (native == null) return;
      var job = new ResetJob
      {
        Proxy = proxy.m_uid,
        Old = generator.m_uid,
        Zone = ZoneSystem.GetZone(proxy.GetPosition()),
        Layout = layout,
        Seed = Guid.NewGuid().GetHashCode()
      };
      _job = job;
      // Holds every enabled room whose theme bits overlap the generator's themes, so Setup later
      // finds the assets already loaded.
      foreach (var room in DungeonDB.GetRooms())
        if ((room.m_theme & native.m_themes) != 0 && room.m_enabled)
        {
          job.Held.Add(room.m_prefab);
          job.Waiting++;
        }

      // A custom interior transform needs the location prefab as well, because OriginalPosition
      // reads its generator's local position.
      var location = native.m_useCustomInteriorTransform
        ? ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location)) : null;
      if (location != null)
      {
        job.Held.Add(location.m_prefab);
        job.Waiting++;
      }
      // Each completion callback lowers Waiting, and any non-success result flags LoadFailed. Tick
      // passes both values to DungeonSwapRules.NextStep.
      foreach (var reference in job.Held.ToArray())
        reference.LoadAsync((_, result) =>
        {
          if (result != LoadResult.Succeeded) job.LoadFailed = true;
          job.Waiting--;
        });
    }

    /// <summary>
    /// The nested finally blocks make the replacement discard run even if the baseline discard
    /// throws, and they release every held prefab reference whatever happens.
    /// </summary>
    private static void End(ResetJob job)
    {
      if (ReferenceEquals(_job, job)) _job = null;
      try
      {
        try { Discard(job.Baseline); }
        finally { Discard(job.Replacement); }
      }
      finally
      {
        foreach (var reference in job.Held) reference.Release();
        job.Held.Clear();
      }
    }

    /// <summary>
    /// Advances the current job by at most one step per frame. A true attemptOwnsSave keeps the job
    /// alive for the next frame, and that happens only when a build frame is unfinished or a stage
    /// has just completed. Every other exit, including a finished or failed Attempt, a failed
    /// recheck or an exception, ends the job in the finally block.
    /// </summary>
    private static void Tick()
    {
      var job = _job;
      if (job == null || Busy || ZNetView.m_useInitZDO || ZNetView.m_ghostInit
        || ZNetView.m_forceDisableInit) return;
      job.Frames++;
      // NextStep decides from the stage, the outstanding loads, any load failure and the elapsed
      // time. None means wait this frame, and Abandon means give up on loading.
      var step = DungeonSwapRules.NextStep(job.Stage, job.Waiting,
        job.LoadFailed, job.Clock.Elapsed.TotalSeconds);
      if (step == DungeonResetStep.None) return;
      var frame = Stopwatch.StartNew();
      var attemptOwnsSave = false;
      try
      {
        var proxy = ZDOMan.instance.GetZDO(job.Proxy);
        var old = ZDOMan.instance.GetZDO(job.Old);
        var today = ChestRefill.Today();
        // Conditions can change between frames, so the job is rechecked. It ends if the proxy or
        // old generator vanished, the reset was disabled or paused, the layout moved on since
        // Begin, it is no longer due, or a retry is pending.
        if (proxy == null || old == null
          || !DungeonReset.Targets(proxy).Enabled
          || !DungeonReset.TryRead(proxy, out var record)
          || record.Hold == DungeonHold.Paused || record.Layout != job.Layout
          || !DungeonResetRules.Due(record, today) || RetryPending(proxy, today)) return;
        // A blocked or occupied dungeon ends the job. Eligible is called only so that it records
        // the current hold on the proxy.
        if (DungeonAdmission.Blocks(proxy.m_uid)
          || DungeonGuard.OccupiedForReset(ZoneSystem.GetZone(proxy.GetPosition()))
          || DungeonOccupancy.HasAway(proxy))
        {
          Eligible(job.Proxy, out _, out _, out _, out _, out _);
          return;
        }
        // Abandon defers the reset to the next day. The reason distinguishes a failed load from a
        // timeout.
        if (step == DungeonResetStep.Abandon)
        {
          Retry(proxy, today, job.LoadFailed
            ? "room prefabs failed to load" : "room prefabs did not load in time");
          return;
        }
        // Stage 0 builds the vanilla baseline, stage 1 the replacement, and stage 2 performs the
        // swap.
        if (job.Stage < 2)
        {
          var one = job.Stage == 0 ? job.Baseline : job.Replacement;
          // Before each generation starts, eligibility is checked again, and the generator found
          // at the proxy's position must be the same ZDO instance captured in Begin.
          if (one.Phase == BuildPhase.Setup)
          {
            if (!Eligible(job.Proxy, out _, out var current, out _, out _, out _)
              || !ReferenceEquals(current, old)) return;
            if (job.Stage == 0)
            {
              // Records the loading time and the frames spent waiting. The current frame has
              // already been counted, so one is subtracted.
              job.Timings = " load=" + job.Clock.ElapsedMilliseconds
                + "ms/" + (job.Frames - 1) + "f";
              MwLog.Debug("dungeons reset building at " + job.Zone);
            }
          }
          // False means the generation is not done yet. The job is kept so the next frame
          // continues from the saved phase.
          if (!BuildFrame(proxy, old, job.Seed, one, frame))
          {
            attemptOwnsSave = true;
            return;
          }
          job.Timings += (job.Stage == 0 ? " vanilla" : " replacement")
            + one.Timing();
          job.Stage++;
          attemptOwnsSave = true;
          return;
        }
        // A final eligibility pass supplies fresh contents and a fresh record for Attempt, and
        // again requires the generator to be unchanged.
        if (!Eligible(job.Proxy, out proxy, out var generator, out var contents, out record, out today)
          || !ReferenceEquals(generator, old))
          return;
        Attempt(proxy, old, contents, record, today, job, frame);
      }
      catch (Exception exception)
      {
        // Any exception defers the reset to the next day with the message and the timings
        // collected so far. If the proxy is gone, only a warning is logged.
        var proxy = ZDOMan.instance?.GetZDO(job.Proxy);
        if (proxy != null)
          Retry(proxy, ChestRefill.Today(),
            exception.GetType().Name + ": " + exception.Message + " |" + job.Timings);
        else
          MwLog.Warn("dungeons reset stopped: "
            + exception.GetType().Name + ": " + exception.Message);
      }
      finally
      {
        if (!attemptOwnsSave) End(job);
        // Tracks the slowest Tick across the whole job for the success log.
        job.WorstMs = Math.Max(job.WorstMs, frame.Elapsed.TotalMilliseconds);
      }
    }

    /// <summary>
    /// Retires the old generator together with every object the contents plan marks for retirement,
    /// and moves the packed chest data into the replacement. Early rejections defer the reset to
    /// the next day. Chest packing that fails also sets a Property hold. The swap itself runs under
    /// the save fence, and its outcome is settled in the fence's completion callback.
    /// </summary>
    private static void Attempt(ZDO proxy, ZDO old, DungeonContents.Plan original,
      DungeonRecord record, int today, ResetJob job, Stopwatch frame)
    {
      var manager = ZDOMan.instance;
      var oldLayout = DungeonLayout.Read(old, out var layoutFailure);
      if (oldLayout == null)
      {
        Retry(proxy, today, "invalid old layout: " + layoutFailure);
        return;
      }
      // Retired objects that sit outside zones, or are portals, stop the reset before anything is
      // touched.
      var retired = new List<ZDO>(original.Retire) { old };
      var movedObject = retired.FirstOrDefault(zdo => zdo.OutsideZones);
      var portal = retired.FirstOrDefault(zdo => Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()));
      if (movedObject != null || portal != null)
      {
        var blocker = movedObject ?? portal;
        Retry(proxy, today, (movedObject != null
          ? "retired object outside zones: " : "retired object is a portal: ")
          + PrefabName(blocker) + " at " + blocker.GetPosition());
        return;
      }
      List<byte[]> packed;
      try { packed = DungeonCarry.Pack(original); }
      catch (Exception exception)
      {
        DungeonReset.UpdateHold(proxy, record, DungeonHold.Property);
        Retry(proxy, today, "could not preserve chest contents ("
          + exception.GetType().Name + ")");
        return;
      }

      var time = Stopwatch.StartNew();
      long lap = 0;
      var timings = job.Timings;
      var baseline = job.Baseline;
      var staged = job.Replacement;
      var destroyed = retired.Select(zdo => zdo.m_uid).ToArray();
      // The record written on success, starting the next interval with the layout number increased
      // by one.
      var next = DungeonResetRules.Start(today, DungeonReset.Interval, record.Layout + 1);
      string failure = "generation did not complete";
      var succeeded = false;
      var property = false;
      var indexFailed = false;
      var changedHold = DungeonHold.None;
      // From here until Complete, Busy is true, so world snapshots throw, SendZDOs is skipped and
      // Schedule ignores requests.
      SaveFence.Begin();
      try
      {
        // Run receives, in this order: carry staging, validation, a recheck of the interior, the
        // retired count with per-index hide and restore, a commit, a record rollback, a staged
        // discard, a null slot and a final index verification.
        succeeded = DungeonSwapRules.Run(() =>
        {
          StageCarry(staged, packed);
          timings += " carry=" + Lap(time, ref lap);
          return true;
        }, () =>
        {
          // A start room that cannot hold the carried chests marks the failure as a property
          // problem, so the dungeon gets a Property hold as well as a retry.
          if (!staged.CarryFits)
          {
            property = true;
            failure = "start room cannot fit carry chests: " + staged.CarryMiss;
            return false;
          }
          // The replacement must have more rooms than the vanilla baseline built from the same
          // seed. Traversal faults are included to explain low counts.
          if (!DungeonSwapRules.Larger(staged.Rooms, baseline.Rooms))
          { failure = "replacement room count " + staged.Rooms
              + " did not exceed vanilla " + baseline.Rooms
              + " (vanilla: " + (baseline.TraversalFault ?? "ok")
              + "; replacement: " + (staged.TraversalFault ?? "ok") + ")"; return false; }
          var replacementLayout = DungeonLayout.Read(staged.Generator, out var readFailure);
          if (replacementLayout == null)
          { failure = "replacement layout unreadable: " + readFailure; return false; }
          // Rejects a replacement that reproduces the old layout, so a successful reset always
          // changes the layout.
          if (DungeonLayout.Same(oldLayout, replacementLayout))
          { failure = "replacement layout repeats the old one"; return false; }
          string detail = StagedObjectsFault(staged, old.GetPosition());
          if (detail != null) { failure = "invalid staged object: " + detail; return false; }
          timings += " validate=" + Lap(time, ref lap);
          return true;
        }, () =>
        {
          // The old interior is inspected again without the staged objects and compared with the
          // plan captured before staging. This catches chests opened, objects added or record
          // changes made since Eligible ran.
          var stagedIds = new HashSet<ZDOID>(staged.Objects.Select(zdo => zdo.m_uid));
          var contents = DungeonContents.Inspect(old, stagedIds);
          var hold = DungeonReset.EvaluateHold(proxy, contents);
          if (!DungeonReset.Enabled || hold != DungeonHold.None
            || !DungeonReset.TryRead(proxy, out var currentRecord)
            || currentRecord.DueDay != record.DueDay
            || !DungeonResetRules.Due(currentRecord, ChestRefill.Today())
            || currentRecord.Layout != record.Layout
            || !SameContents(original, contents))
          { failure = "interior or record changed while staging"; changedHold = hold; return false; }
          return true;
        }, retired.Count, index => Hide(manager, retired[index]),
        index => Restore(manager, retired[index]), () =>
        {
          // Commit: each staged object must still be fully absent from the indexes before it is
          // restored into them. The new generator's member list excludes the generator itself, and
          // the proxy gets the next record.
          foreach (var zdo in staged.Objects)
          {
            if (!Excluded(manager, zdo)) throw new InvalidOperationException("staged object already indexed");
            Restore(manager, zdo);
          }
          DungeonContents.WriteMembers(staged.Generator,
            staged.Objects.Where(zdo => !ReferenceEquals(zdo, staged.Generator)).Select(zdo => zdo.m_uid).ToList());
          DungeonReset.Write(proxy, next);
        }, () => DungeonReset.Write(proxy, record), () => Discard(staged),
        null, () =>
        {
          // indexFailed is set to true first, so it stays true if a check throws partway through.
          // The check then requires every retired object to be gone from both indexes and every
          // staged object to be present in both before data goes to peers.
          indexFailed = true;
          indexFailed = !retired.All(zdo => Excluded(manager, zdo))
            || !staged.Objects.All(zdo => Indexed(manager, zdo));
          if (indexFailed) failure = "replacement index verification failed";
          if (indexFailed) return false;
          QueueReplacement(manager, job.Zone, old.m_uid, staged.Objects);
          return true;
        });
        if (succeeded)
        {
          // Clearing staged.Objects hands those now-live objects over to the world, so the cleanup
          // in the finally block cannot destroy them.
          var built = staged.Objects.Count;
          staged.Objects.Clear();
          DungeonContents.ForgetMembers(old);
          NotifyDestroyed(manager, retired);
          // Any retired id still resolving after the destroy notification counts as an index
          // failure, which pauses the dungeon.
          indexFailed = destroyed.Any(id => manager.GetZDO(id) != null);
          if (indexFailed) failure = "destroyed object remained indexed";
          timings += " swap+notify=" + Lap(time, ref lap)
            + " retired=" + retired.Count + " staged=" + built;
          MwLog.Debug("dungeons reset at " + ZoneSystem.GetZone(proxy.GetPosition())
            + " layout " + next.Layout + " rooms " + baseline.Rooms + " -> "
            + staged.Rooms + " carry chests=" + packed.Count + " frames=" + job.Frames
            + " worst reset frame=" + Math.Max(job.WorstMs,
              frame.Elapsed.TotalMilliseconds).ToString("0.0") + "ms swap frame="
            + frame.Elapsed.TotalMilliseconds.ToString("0.0") + "ms" + timings);
        }
      }
      catch (Exception exception)
      {
        failure = exception.GetType().Name + ": " + exception.Message;
        // An exception after the swap succeeded is treated as an index failure, which pauses the
        // dungeon instead of retrying it.
        if (succeeded) indexFailed = true;
      }
      finally
      {
        SaveFence.Complete(() =>
        {
          // After a failure, if any retired object is not fully indexed or either generation still
          // owns objects, the retired objects are restored and both generations discarded. That
          // path also counts as an index failure.
          if (!succeeded && (!retired.All(zdo => Indexed(manager, zdo))
            || baseline.Objects.Count != 0 || staged.Objects.Count != 0))
          {
            indexFailed = true;
            try
            {
              foreach (var zdo in retired) Restore(manager, zdo);
              Discard(baseline);
              Discard(staged);
            }
            catch (Exception exception)
            { failure = exception.GetType().Name + ": " + exception.Message; }
          }
          if (indexFailed)
          {
            // Index failures pause the dungeon, recording the new record if the swap went through
            // and the original one otherwise.
            DungeonReset.UpdateHold(proxy, succeeded ? next : record, DungeonHold.Paused);
            MwLog.Error("dungeons reset paused at " + ZoneSystem.GetZone(proxy.GetPosition())
              + " after index failure: " + failure);
          }
          else if (!succeeded)
          {
            // A change seen while staging records the observed hold instead of scheduling a retry.
            // Other failures retry the next day and may also set a Property hold.
            if (changedHold != DungeonHold.None)
              DungeonReset.UpdateHold(proxy, record, changedHold);
            else
            {
              if (property) DungeonReset.UpdateHold(proxy, record, DungeonHold.Property);
              Retry(proxy, today, failure + " |" + timings);
            }
          }
        }, sync => ZNet.instance?.SaveWorld(sync));
      }
    }

    /// <summary>
    /// Fully indexed means the id map holds this exact instance and the ZDO's sector list contains
    /// it. Excluded is its strict opposite on both maps, so a half-indexed ZDO passes neither test.
    /// </summary>
    private static bool Indexed(ZDOMan manager, ZDO zdo) =>
      manager.GetZDO(zdo.m_uid) == zdo
      && manager.m_objectsBySector[zdo.GetSectorIndex().Sector]?.Contains(zdo) == true;

    private static bool Excluded(ZDOMan manager, ZDO zdo) =>
      manager.GetZDO(zdo.m_uid) == null
      && manager.m_objectsBySector[zdo.GetSectorIndex().Sector]?.Contains(zdo) != true;

    /// <summary>
    /// Counts are compared before the set test so that duplicate entries cannot make different
    /// lists look equal. Each carried chest must match the same ZDO instance with byte-identical
    /// data.
    /// </summary>
    private static bool SameContents(DungeonContents.Plan before, DungeonContents.Plan after)
    {
      if (after == null || before.Retire.Count != after.Retire.Count
        || before.Carry.Count != after.Carry.Count
        || !new HashSet<ZDO>(before.Retire).SetEquals(after.Retire)) return false;
      foreach (var chest in before.Carry)
        if (!after.Carry.Any(other => ReferenceEquals(other.Item1, chest.Item1)
          && other.Item2.SequenceEqual(chest.Item2))) return false;
      return true;
    }

    /// <summary>
    /// Falls back to the numeric prefab hash when the scene or prefab is unavailable.
    /// </summary>
    private static string PrefabName(ZDO zdo)
    {
      var prefab = ZNetScene.instance == null ? null
        : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
      return prefab == null ? zdo.GetPrefab().ToString() : prefab.name;
    }

    private static void Retry(ZDO proxy, int today, string reason)
    {
      proxy.Set(RetryDayKey, today + 1);
      MwLog.Debug("dungeons reset deferred at "
        + ZoneSystem.GetZone(proxy.GetPosition()) + " " + reason);
    }

    /// <summary>
    /// Returns the milliseconds since the previous lap and moves the lap mark forward. Example: 120
    /// ms elapsed with lap at 50 returns 70 and sets lap to 120.
    /// </summary>
    private static long Lap(Stopwatch stats, ref long lap)
    {
      var current = stats.ElapsedMilliseconds;
      var elapsed = current - lap;
      lap = current;
      return elapsed;
    }

    /// <summary>
    /// Returns the first fault found, or null. More than 2048 objects is rejected before any
    /// per-object check. Each object is then tested in order: inside the origin zone, inside the
    /// build bounds, not outside zones, known prefab, not a portal.
    /// </summary>
    private static string StagedObjectsFault(Generation staged, Vector3 origin)
    {
      if (staged.Objects.Count > 2048)
        return staged.Objects.Count + " objects";
      var zone = ZoneSystem.GetZone(origin);
      foreach (var zdo in staged.Objects)
      {
        string fault = !DungeonOccupancy.Inside(zdo.GetPosition(), zone)
          ? "outside zone"
          : !staged.Bounds.Contains(zdo.GetPosition()) ? "outside bounds " + staged.Bounds
          : zdo.OutsideZones ? "outside zones"
          : ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null ? "unknown prefab"
          : Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()) ? "portal" : null;
        if (fault != null)
          return PrefabName(zdo) + " at " + zdo.GetPosition() + " " + fault;
      }
      return null;
    }

    /// <summary>
    /// Takes the ZDO out of its sector list and the id map without destroying it. The object still
    /// exists but cannot be found until Restore runs.
    /// </summary>
    private static void Hide(ZDOMan manager, ZDO old)
    {
      manager.RemoveFromSector(old, old.GetSectorIndex());
      if (!manager.m_objectsByID.Remove(old.m_uid))
        throw new InvalidOperationException("old object vanished");
    }

    /// <summary>
    /// Restoring twice does no harm: the id map entry is overwritten and the sector add is skipped
    /// when present. That lets failure cleanup restore every retired object whatever state it is
    /// in.
    /// </summary>
    private static void Restore(ZDOMan manager, ZDO old)
    {
      manager.m_objectsByID[old.m_uid] = old;
      var index = old.GetSectorIndex();
      if (manager.m_objectsBySector[index.Sector]?.Contains(old) != true)
        manager.AddToSector(old, index);
    }

    /// <summary>
    /// Retired objects are hidden at this point, so each is re-added to the id map before the
    /// manager's destroy handling runs. Dictionary.Add throws if an id is already present. Each id
    /// goes on the send list in a finally block even if its local destroy throws. If sending fails,
    /// all ids are queued again before rethrowing.
    /// </summary>
    private static void NotifyDestroyed(ZDOMan manager, List<ZDO> retired)
    {
      var destroyed = retired.Select(zdo => zdo.m_uid).ToArray();
      foreach (var zdo in retired)
      {
        var id = zdo.m_uid;
        manager.m_objectsByID.Add(id, zdo);
        try { DestroyLocal(manager, id, zdo); }
        finally { manager.m_destroySendList.Add(id); }
      }
      try { manager.SendDestroyed(); }
      catch
      {
        manager.m_destroySendList.AddRange(destroyed);
        throw;
      }
    }

    /// <summary>
    /// Returns zero unless the generator uses a custom interior transform. Otherwise it loads the
    /// location prefab synchronously and reads its generator's local position, releasing the load
    /// in every case.
    /// </summary>
    private static Vector3 OriginalPosition(ZDO proxy, DungeonGenerator generator)
    {
      if (!generator.m_useCustomInteriorTransform) return Vector3.zero;
      var location = ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location));
      if (location == null) throw new InvalidOperationException("location missing");
      location.m_prefab.Load();
      try
      {
        var prefab = location.m_prefab.Asset;
        var native = prefab == null ? null : prefab.GetComponent<Location>();
        if (native == null || native.m_generator == null)
          throw new InvalidOperationException("location generator missing");
        return native.m_generator.transform.localPosition;
      }
      finally { location.m_prefab.Release(); }
    }

    /// <summary>
    /// Runs build phases until the generation is done or the frame budget is spent. The generator's
    /// static lists, the snapper list, the forced seed and the global random state are saved,
    /// pointed at this generation's private copies, and restored in the finally block. This lets
    /// the two generations interleave across frames without disturbing other generator use.
    /// </summary>
    private static bool BuildFrame(ZDO proxy, ZDO old, int seed, Generation build, Stopwatch frame)
    {
      if (build.Phase == BuildPhase.Setup) build.Manager = ZDOMan.instance;
      var state = UnityEngine.Random.state;
      int force = DungeonGenerator.m_forceSeed;
      var placed = DungeonGenerator.m_placedRooms;
      var open = DungeonGenerator.m_openConnections;
      var doors = DungeonGenerator.m_doorConnections;
      var available = DungeonGenerator.m_availableRooms;
      var scratch = DungeonGenerator.m_tempRooms;
      var snappers = SnapToGround.m_allSnappers;
      _capture = build;
      DungeonGenerator.m_placedRooms = build.Placed;
      DungeonGenerator.m_openConnections = build.Open;
      DungeonGenerator.m_doorConnections = build.Doors;
      DungeonGenerator.m_availableRooms = build.Available;
      DungeonGenerator.m_tempRooms = build.Scratch;
      SnapToGround.m_allSnappers = build.Snappers;
      DungeonGenerator.m_forceSeed = int.MinValue;
      // Each frame holds its own fence, so saves and replication wait while objects created in
      // ghost mode have not yet been detached.
      SaveFence.Begin();
      ZNetView.StartGhostInit();
      var completed = false;
      try
      {
        if (build.Phase != BuildPhase.Setup)
        {
          // The root is reactivated between frames, except during cleanup, and the generation's
          // own random sequence continues from where the previous frame stopped.
          if (build.Phase < BuildPhase.Cleanup) build.Root.SetActive(true);
          UnityEngine.Random.state = build.Random;
        }
        do
        {
          BuildOne(proxy, old, seed, build);
          if (build.Phase < BuildPhase.Cleanup)
          {
            // Parking and snapping are kept from consuming generator randomness, so the room
            // sequence depends only on the seed.
            var settling = UnityEngine.Random.state;
            ParkNewRooms(build);
            SettleGhosts(build);
            UnityEngine.Random.state = settling;
          }
          if (build.Phase == BuildPhase.Done) break;
        } while (DungeonSwapRules.WithinBuildBudget(frame.Elapsed.TotalMilliseconds));
        build.Random = UnityEngine.Random.state;
        // Deactivating the root and detaching new objects at the end of each frame keeps the
        // partial dungeon hidden and unindexed between frames.
        if (build.Root != null) build.Root.SetActive(false);
        DestroyGhosts(build);
        DetachNewObjects(build);
        completed = true;
      }
      finally
      {
        try
        {
          // An interrupted frame destroys its ghosts and discards the whole generation.
          if (!completed) { try { DestroyGhosts(build); } finally { Discard(build); } }
        }
        finally
        {
          ZNetView.FinishGhostInit();
          _capture = null;
          UnityEngine.Random.state = state;
          DungeonGenerator.m_forceSeed = force;
          DungeonGenerator.m_placedRooms = placed;
          DungeonGenerator.m_openConnections = open;
          DungeonGenerator.m_doorConnections = doors;
          DungeonGenerator.m_availableRooms = available;
          DungeonGenerator.m_tempRooms = scratch;
          SnapToGround.m_allSnappers = snappers;
          SaveFence.Complete(() => { }, sync => ZNet.instance?.SaveWorld(sync));
        }
      }
      build.Frames++;
      build.WorstMs = Math.Max(build.WorstMs, frame.Elapsed.TotalMilliseconds);
      return build.Phase == BuildPhase.Done;
    }

    /// <summary>
    /// Performs a single unit of work for the current phase and moves to the next phase when that
    /// phase is done. BuildPhase order matters because callers compare with Cleanup.
    /// </summary>
    private static void BuildOne(ZDO proxy, ZDO old, int seed, Generation build)
    {
      var native = build.Native;
      switch (build.Phase)
      {
        case BuildPhase.Setup:
          Setup(proxy, old, build);
          // Both generations reseed from the job's seed right after setup, so the baseline and
          // replacement start from the same random state.
          UnityEngine.Random.InitState(seed);
          build.Phase = BuildPhase.Entrance;
          break;
        case BuildPhase.Entrance:
          native.PlaceStartRoom(ZoneSystem.SpawnMode.Ghost);
          build.Phase = BuildPhase.Rooms;
          break;
        case BuildPhase.Rooms:
          {
            long stopwatch = Stopwatch.GetTimestamp();
            native.PlaceOneRoom(ZoneSystem.SpawnMode.Ghost);
            build.LongestRoomMs = Math.Max(build.LongestRoomMs,
              (Stopwatch.GetTimestamp() - stopwatch)
              * 1000.0 / Stopwatch.Frequency);
            // Stops when attempts reach m_maxRooms, or when the required rooms exist and more than
            // m_minRooms are placed. Example: with m_minRooms 20, the 21st room ends placement
            // once the requirements are met.
            if (++build.Attempts >= native.m_maxRooms
              || native.CheckRequiredRooms() && build.Placed.Count > native.m_minRooms)
              build.Phase = BuildPhase.Caps;
            break;
          }
        case BuildPhase.Caps:
          // Places one end cap per step. _capIndex limits the rewritten PlaceEndCaps loop to index
          // Cap only.
          if (build.Cap < build.Open.Count)
          { _capIndex = build.Cap++; try { native.PlaceEndCaps(ZoneSystem.SpawnMode.Ghost); } finally { _capIndex = -1; } }
          else build.Phase = BuildPhase.Doors;
          break;
        case BuildPhase.Doors:
          if (build.Door < build.Doors.Count)
          {
            // The door list is swapped for a one-element list so that PlaceDoors handles one
            // connection per step, and the real list is restored even if it throws.
            DungeonGenerator.m_doorConnections = new List<RoomConnection> { build.Doors[build.Door++] };
            try { native.PlaceDoors(ZoneSystem.SpawnMode.Ghost); }
            finally { DungeonGenerator.m_doorConnections = build.Doors; }
          }
          else build.Phase = BuildPhase.Finish;
          break;
        case BuildPhase.Finish:
          SnapToGround.SnappAll();
          // The baseline counts every placed room, while the replacement counts only traversable
          // rooms and records why any are not. Only a replacement with rooms saves its generator
          // state.
          build.Rooms = build.Vanilla
            ? DungeonLayout.Placed(build.Placed)
            : DungeonLayout.Traversable(native, build.Placed, out build.TraversalFault);
          if (!build.Vanilla && build.Rooms != 0) native.Save();
          build.Root.SetActive(false);
          build.Phase = BuildPhase.Cleanup;
          break;
        case BuildPhase.Cleanup:
          // The replacement keeps its first placed room, which StageCarry needs for the chests.
          // The baseline discards its objects one per step and then destroys its root.
          int extra = build.Vanilla ? 0 : 1;
          if (build.Placed.Count > extra)
          {
            UnityEngine.Object.DestroyImmediate(build.Placed[build.Placed.Count - 1].gameObject);
            build.Placed.RemoveAt(build.Placed.Count - 1);
          }
          else if (build.Vanilla && build.Objects.Count > 0)
            DiscardLast(build);
          else
          {
            if (build.Vanilla) DestroyRoot(build);
            build.Phase = BuildPhase.Done;
          }
          break;
      }
    }

    /// <summary>
    /// Throws if end caps cannot be stepped, the generator prefab is missing, the algorithm is not
    /// Dungeon or the generator has no persistent ZDO. The generator instance's ZDO becomes the
    /// replacement generator. The rooms container is created inactive with the root's pose and
    /// scale.
    /// </summary>
    private static void Setup(ZDO proxy, ZDO old, Generation build)
    {
      if (!_canStepCaps)
        throw new InvalidOperationException("dungeon cap placement loop is unsupported");
      var prefab = ZNetScene.instance.GetPrefab(old.GetPrefab());
      if (prefab == null) throw new InvalidOperationException("generator prefab missing");
      build.Root = UnityEngine.Object.Instantiate(prefab, old.GetPosition(), old.GetRotation());
      var generator = build.Root.GetComponent<DungeonGenerator>();
      if (generator == null || generator.m_algorithm != DungeonGenerator.Algorithm.Dungeon)
        throw new InvalidOperationException("incompatible generator");
      build.Native = generator;
      build.ParkedRooms = new GameObject("Dungeon reset rooms");
      build.ParkedRooms.SetActive(false);
      var parkedTransform = build.ParkedRooms.transform;
      parkedTransform.SetPositionAndRotation(build.Root.transform.position,
        build.Root.transform.rotation);
      parkedTransform.localScale = build.Root.transform.localScale;
      build.Generator = generator.m_nview.GetZDO();
      if (build.Generator == null || !build.Generator.Persistent)
        throw new InvalidOperationException("generator lacks a persistent record");
      generator.GetSeed();
      // Only the replacement takes its room minimum and attempt limit from the proxy's targets.
      // The baseline keeps the prefab's own values.
      if (!build.Vanilla)
      {
        var targets = DungeonReset.Targets(proxy);
        generator.m_minRooms = targets.Minimum;
        generator.m_maxRooms = targets.Attempts;
      }
      generator.m_originalPosition = OriginalPosition(proxy, generator);
      var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(old.GetPosition()));
      // The centre height subtracts the original interior offset, so a dungeon moved by its
      // location is rebuilt at the same height. Bounds are the zone size plus 0.02 of tolerance.
      center.y = old.GetPosition().y - generator.m_originalPosition.y;
      generator.m_zoneCenter = center;
      build.Bounds = new Bounds(center, generator.m_zoneSize + Vector3.one * .02f);
      generator.SetupColliders();
      generator.SetupAvailableRooms();
      // Room assets should already be loaded by the loads started in Begin, so a null asset aborts
      // the build.
      if (build.Available.Any(room => room.m_prefab.Asset == null))
        throw new InvalidOperationException("room prefab missing");
    }

    /// <summary>
    /// Newly placed rooms move into the inactive container with their local transforms kept. The
    /// container matches the root's pose, and Parked marks how far this has progressed.
    /// </summary>
    private static void ParkNewRooms(Generation build)
    {
      while (build.Parked < build.Placed.Count)
      {
        build.Placed[build.Parked].transform.SetParent(build.ParkedRooms.transform, false);
        build.Parked++;
      }
    }

    private static bool OwnedGeometry(Generation build, Transform item) =>
      (build.Root != null && item.IsChildOf(build.Root.transform))
      || (build.ParkedRooms != null && item.IsChildOf(build.ParkedRooms.transform));

    /// <summary>
    /// Snaps only snappers on spawned objects, skipping room geometry. Heightmaps are generated at
    /// most once per call. Iterating backwards lets each handled snapper be removed in place.
    /// </summary>
    private static void SettleGhosts(Generation build)
    {
      bool generatedHeightmaps = false;
      for (int i = build.Snappers.Count - 1; i >= 0; i--)
      {
        var snapper = build.Snappers[i];
        if (snapper == null || OwnedGeometry(build, snapper.transform)) continue;
        if (!generatedHeightmaps) Heightmap.ForceGenerateAll();
        generatedHeightmaps = true;
        snapper.Snap();
        snapper.m_inList = false;
        build.Snappers.RemoveAt(i);
      }
      DestroyGhosts(build);
      DetachNewObjects(build);
    }

    /// <summary>
    /// Ghosts under the root or the parked rooms are left for DestroyRoot. Every other captured
    /// ghost object is destroyed now.
    /// </summary>
    private static void DestroyGhosts(Generation build)
    {
      for (int i = build.Ghosts.Count - 1; i >= 0; i--)
      {
        var ghost = build.Ghosts[i];
        if (ghost != null && !OwnedGeometry(build, ghost.transform))
          UnityEngine.Object.DestroyImmediate(ghost);
      }
      build.Ghosts.Clear();
    }

    /// <summary>
    /// Validates each newly captured ZDO and hides it from the indexes. Detached marks how far this
    /// has gone, so each ZDO is processed once, and an invalid one aborts the build by throwing.
    /// </summary>
    private static void DetachNewObjects(Generation build)
    {
      while (build.Detached < build.Objects.Count)
      {
        var zdo = build.Objects[build.Detached];
        if (!zdo.IsValid() || zdo.OutsideZones || zdo.GetSectorIndex().Sector == 0
          || Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())
          || !Indexed(build.Manager, zdo))
          throw new InvalidOperationException("invalid staged object "
            + PrefabName(zdo) + " at " + zdo.GetPosition());
        Hide(build.Manager, zdo);
        build.Detached++;
      }
    }

    /// <summary>
    /// Does nothing when the replacement has no rooms or no chests were packed. Otherwise it puts
    /// the start room back under the root so the chests can be placed in a live room, then hides
    /// everything again.
    /// </summary>
    private static void StageCarry(Generation build, IReadOnlyList<byte[]> packed)
    {
      if (build.Rooms == 0 || packed.Count == 0) return;
      _capture = build;
      ZNetView.StartGhostInit();
      try
      {
        build.Placed[0].transform.SetParent(build.Root.transform, false);
        build.Root.SetActive(true);
        build.CarryFits = DungeonCarry.Place(build.Placed[0], packed, build.Objects);
        build.CarryMiss = DungeonCarry.LastMiss;
      }
      finally
      {
        try { build.Root.SetActive(false); DestroyGhosts(build); DetachNewObjects(build); }
        finally { ZNetView.FinishGhostInit(); _capture = null; }
      }
    }

    /// <summary>
    /// Destroyed snappers may unregister themselves, so the build's snapper list is swapped in for
    /// the duration.
    /// </summary>
    private static void DestroyRoot(Generation build)
    {
      var current = SnapToGround.m_allSnappers;
      SnapToGround.m_allSnappers = build.Snappers;
      try
      {
        if (build.Root != null) UnityEngine.Object.DestroyImmediate(build.Root);
        if (build.ParkedRooms != null) UnityEngine.Object.DestroyImmediate(build.ParkedRooms);
      }
      finally { SnapToGround.m_allSnappers = current; }
    }

    /// <summary>
    /// A ZDO still indexed as this instance is destroyed through the manager. One already detached
    /// is returned to the pool. Example: with 5 objects all detached, index 4 is pooled and
    /// Detached drops to 4.
    /// </summary>
    private static void DiscardLast(Generation build)
    {
      int index = build.Objects.Count - 1;
      var zdo = build.Objects[index];
      if (ReferenceEquals(build.Manager.GetZDO(zdo.m_uid), zdo))
        DestroyLocal(build.Manager, zdo.m_uid, zdo);
      else if (index < build.Detached) ZDOPool.Release(zdo);
      build.Objects.RemoveAt(index);
      build.Detached = Math.Min(build.Detached, index);
    }

    /// <summary>
    /// If the manager's handler throws, the ZDO is removed by hand: id map, sector, portal lists,
    /// scene object, peer records and the dead-ZDO record. The fallback is skipped when the id is
    /// already gone.
    /// </summary>
    private static void DestroyLocal(ZDOMan manager, ZDOID id, ZDO zdo)
    {
      try { manager.HandleDestroyedZDO(id); }
      catch (Exception exception)
      {
        MwLog.Warn("dungeons local destroy notification " + exception.GetType().Name);
        if (!manager.m_objectsByID.Remove(id)) return;
        var index = zdo.GetSectorIndex();
        manager.RemoveFromSector(zdo, index);
        if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
        {
          if (manager.m_portalObjects.TryGetValue(index, out var portals)
            && portals.Remove(zdo) && portals.Count == 0)
            manager.m_portalObjects.Remove(index);
          manager.SetDirtyPortals();
        }
        try { ZNetScene.instance.OnZDODestroyed(zdo); }
        catch (Exception removal)
        { MwLog.Warn("dungeons shell removal " + removal.GetType().Name); }
        foreach (var peer in manager.m_peers)
          peer.m_zdos.Remove(id);
        manager.m_deadZDOs[id] = ZNet.instance.GetTime().Ticks;
        ZDOPool.Release(zdo);
      }
    }

    /// <summary>
    /// Destroys the generation's scene objects and then every object it created, last to first.
    /// </summary>
    private static void Discard(Generation build)
    {
      DestroyRoot(build);
      if (build.Objects.Count == 0) return;
      if (build.Generator != null) DungeonContents.ForgetMembers(build.Generator);
      while (build.Objects.Count > 0)
        DiscardLast(build);
    }

    /// <summary>
    /// CapStart is the rewritten loop's first index and CapLimit its exclusive bound. With
    /// _capIndex 3, the loop runs index 3 only; with -1 it runs from 0 to the list count.
    /// </summary>
    private static int CapStart() => Math.Max(0, _capIndex);
    private static int CapLimit(List<RoomConnection> connections) =>
      _capIndex < 0 ? connections.Count : Math.Min(connections.Count, _capIndex + 1);

    /// <summary>
    /// Sends the new objects straight to ready, connected peers that knew the old generator or
    /// whose area covers the zone. Each object's revisions are recorded per peer, so normal
    /// replication does not resend it. Any failure queues destroys for every new object and
    /// rethrows.
    /// </summary>
    private static void QueueReplacement(ZDOMan manager, Vector2s zone,
      ZDOID oldGenerator, List<ZDO> objects)
    {
      var peers = manager.m_peers.Where(peer => peer.m_peer.IsReady()
        && peer.m_peer.m_rpc.IsConnected() && (peer.m_zdos.ContainsKey(oldGenerator)
          || CoversZone(peer.m_peer, zone))).ToArray();
      if (peers.Length == 0) return;
      var packets = ReplacementPackets(objects);
      try
      {
        foreach (var peer in peers)
        {
          if (!peer.m_peer.m_rpc.IsConnected()) continue;
          foreach (var packet in packets) peer.m_peer.m_rpc.Invoke("ZDOData", packet);
          foreach (var zdo in objects)
            peer.m_zdos[zdo.m_uid] = new ZDOMan.ZDOPeer.PeerZDOInfo(zdo.DataRevision,
              zdo.OwnerRevision, Time.time);
          manager.m_zdosSent += objects.Count;
        }
      }
      catch
      {
        foreach (var zdo in objects) manager.m_destroySendList.Add(zdo.m_uid);
        throw;
      }
    }

    /// <summary>
    /// A cheap square test on zone distance comes first. Classic simulation distance accepts the
    /// whole square, while other modes also require ZonesWithinRadius.
    /// </summary>
    private static bool CoversZone(ZNetPeer peer, Vector2s zone)
    {
      var position = ZoneSystem.GetZone(peer.GetRefPos());
      var distance = peer.m_simulationDistance;
      int total = distance.TotalSimulationDistance;
      return Math.Abs(position.x - zone.x) <= total
        && Math.Abs(position.y - zone.y) <= total
        && (position == zone || distance.IsClassic
          || ZoneSystem.instance.ZonesWithinRadius(position, zone, total, true));
    }

    /// <summary>
    /// Each package starts with a 0 int, holds per-ZDO id, revisions, owner, position and
    /// serialized body, and ends with ZDOID.None. A new package starts once one reaches 10240
    /// bytes. A body over 65536 bytes throws.
    /// </summary>
    private static List<ZPackage> ReplacementPackets(List<ZDO> objects)
    {
      var packages = new List<ZPackage>();
      var package = new ZPackage();
      var body = new ZPackage();
      package.Write(0);
      foreach (var zdo in objects)
      {
        body.Clear();
        zdo.Serialize(body);
        if (body.Size() > 65536)
          throw new InvalidOperationException(
            "replacement ZDO exceeds the replication packet limit");
        if (package.Size() >= 10240)
        {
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
        package.Write(body);
      }
      package.Write(ZDOID.None);
      packages.Add(package);
      return packages;
    }

    private enum BuildPhase
    {
      Setup, Entrance, Rooms, Caps, Doors, Finish, Cleanup, Done
    }

    /// <summary>
    /// One build in progress, with its own copies of the generator's static lists so that phase
    /// state survives between frames.
    /// </summary>
    private sealed class Generation
    {
      /// <summary>
      /// True for the baseline, which is measured and then torn down completely.
      /// </summary>
      internal readonly bool Vanilla;
      internal ZDOMan Manager;
      internal ZDO Generator;
      internal GameObject Root, ParkedRooms;
      internal DungeonGenerator Native;
      internal List<Room> Placed = [];
      internal List<RoomConnection> Open = [], Doors = [];
      internal List<DungeonDB.RoomData> Available = [], Scratch = [];
      internal List<SnapToGround> Snappers = [];
      internal readonly List<ZDO> Objects = [];
      internal readonly List<GameObject> Ghosts = [];
      internal UnityEngine.Random.State Random;
      internal BuildPhase Phase;
      internal int Detached, Parked, Attempts, Cap, Door, Rooms, Frames;
      internal double WorstMs, LongestRoomMs;
      internal Bounds Bounds;
      internal bool CarryFits = true;
      internal string CarryMiss, TraversalFault;
      internal Generation(bool vanilla) => Vanilla = vanilla;
      internal string Timing() => "=" + Frames + "f (worst "
        + WorstMs.ToString("0.0") + "ms, longest room "
        + LongestRoomMs.ToString("0.0") + "ms, attempts " + Attempts + ")";
    }

    /// <summary>
    /// Stage counts completed generations from 0 to 2, Waiting counts prefab loads still
    /// outstanding and Timings builds up the text for the success log.
    /// </summary>
    private sealed class ResetJob
    {
      internal ZDOID Proxy, Old;
      internal Vector2s Zone;
      internal int Layout, Seed, Stage, Waiting;
      internal bool LoadFailed;
      internal int Frames;
      internal double WorstMs;
      internal string Timings = "";
      internal readonly Stopwatch Clock = Stopwatch.StartNew();
      internal readonly Generation Baseline = new(true), Replacement = new(false);
      internal readonly List<SoftReference<GameObject>> Held = [];
    }

    private static class Patches
    {
      [HarmonyPostfix, HarmonyPatch(typeof(ZNetView), "Awake")]
      private static void RememberGhost(ZNetView __instance)
      {
        // Collects ghost views created while a generation captures, so they can be destroyed
        // before the frame ends.
        if (_capture != null && __instance.m_ghost)
          _capture.Ghosts.Add(__instance.gameObject);
      }

      [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
      private static void Frame(ZNet __instance)
      {
        // Runs only on the server. Without a job, it advances a sweep when a start would be
        // allowed.
        if (!__instance.IsServer()) return;
        if (_job == null)
        {
          if (CanStart && DungeonSweep.Active) DungeonSweep.Step();
          return;
        }
        // Disabling the feature ends the current job at the next frame.
        if (!DungeonReset.Enabled) { End(_job); return; }
        Tick();
      }

      [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
      private static bool DeferSave(bool sync, bool __runOriginal)
      {
        // Returning false skips the game's save. If the fence allows it, a synchronous save during
        // a job ends that job, dropping its unfinished generations, and the save then goes ahead.
        if (!__runOriginal || !SaveFence.MaySave(sync)) return false;
        if (_job != null)
        {
          var active = _job.Stage == 0 ? _job.Baseline : _job.Replacement;
          MwLog.Debug("dungeons world save during reset at " + _job.Zone
            + " phase=" + active.Phase + " private objects=" + active.Detached
            + " sync=" + sync);
          if (sync) End(_job);
        }
        return true;
      }

      [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
      private static void EndOnStop()
      {
        if (_job != null) End(_job);
      }

      [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
      private static void RequireSettledSave()
      {
        // A snapshot during a swap would capture half-swapped indexes, so it throws instead.
        if (Busy) throw new InvalidOperationException(
          "world snapshot attempted during dungeon swap");
      }

      [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
      private static bool HoldReplication(bool __runOriginal) => __runOriginal && !Busy;

      /// <summary>
      /// Expects the loop in PlaceEndCaps to start with ldc.i4.0, stloc.0 and a br to its
      /// condition. The condition must be the last five instructions: ldloc.0, load of
      /// m_openConnections, its Count getter, blt and ret. If the shape matches, the start constant
      /// becomes CapStart and Count becomes CapLimit, which takes the list left on the stack.
      /// Otherwise the code is returned unchanged and _canStepCaps stays false.
      /// </summary>
      [HarmonyTranspiler, HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceEndCaps))]
      private static IEnumerable<CodeInstruction> StepEndCaps(IEnumerable<CodeInstruction> instructions)
      {
        var code = instructions.ToArray();
        int begin = code.Length - 5;
        _canStepCaps = begin > 3
          && code[0].opcode == OpCodes.Ldc_I4_0 && code[1].opcode == OpCodes.Stloc_0
          && code[2].opcode == OpCodes.Br
          && code[2].operand is Label label && code[begin].labels.Contains(label)
          && code[begin].opcode == OpCodes.Ldloc_0
          && code[begin + 1].LoadsField(AccessTools.Field(typeof(DungeonGenerator), "m_openConnections"))
          && code[begin + 2].Calls(AccessTools.PropertyGetter(typeof(List<RoomConnection>), "Count"))
          && code[begin + 3].opcode == OpCodes.Blt
          && code[begin + 4].opcode == OpCodes.Ret;
        if (_canStepCaps)
        {
          code[0].opcode = OpCodes.Call;
          code[0].operand = AccessTools.Method(typeof(DungeonSwap), nameof(CapStart));
          code[begin + 2].opcode = OpCodes.Call;
          code[begin + 2].operand = AccessTools.Method(typeof(DungeonSwap), nameof(CapLimit));
        }
        return code;
      }
    }
  }
}
