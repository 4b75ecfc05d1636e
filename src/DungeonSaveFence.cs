/*
 * Holds saves back while a rebuild runs: Begin marks busy, MaySave swallows requests and notes
 * whether any wanted a synchronous save, and Complete replays a single save afterwards.
 */
using System;

namespace CyriBex.Dungeons
{
    /// <summary>Defers a save requested while busy and replays it once the work is finished.</summary>
    public sealed class DungeonSaveFence
    {
        bool _requested;
        bool _sync;
        public bool Busy { get; private set; }

        public void Begin() { Busy = true; }

        /// <summary>False means: deferred once, and the caller must NOT run the save now.</summary>
        public bool MaySave(bool sync)
        {
            if (!Busy) return true;
            _requested = true;
            // Several deferred requests collapse into one replay, which is synchronous if any of
            // them asked for it.
            _sync |= sync;
            return false;
        }

        /// <summary>Replay the deferred save AFTER this drain reset Busy ("deferred, not dropped").</summary>
        public bool Finish(out bool sync)
        {
            var replay = _requested;
            sync = _sync;
            Busy = _requested = _sync = false;
            return replay;
        }

        public void Complete(Action settle, Action<bool> replaySave)
        {
            // The finally clears Busy and replays even when settle throws, before the exception
            // propagates.
            try { settle(); }
            finally { if (Finish(out var sync)) replaySave(sync); }
        }
    }
}
