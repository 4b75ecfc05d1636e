/*
 * Runs a server-side reset of every placed dungeon, with a client dialog for starting, cancelling
 * and watching it. The dialog's Reset sends a ticketed request to the server, or starts directly
 * on a host; the server collects enabled placed locations into one Sweep, and Step then enrolls
 * them in short time-boxed batches and swaps one dungeon at a time, counting those whose layout
 * changed. Progress and the final result travel back as status messages that the client matches by
 * ticket; a negative done value ends the run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;

namespace CyriBex.Dungeons
{
    /// <summary>Resets every placed dungeon in the world on an admin's request, one dungeon at a time.</summary>
    internal static class DungeonSweep
    {
        const string Request = "MW_Dungeons_ResetAll";
        const string Status = "MW_Dungeons_ResetAllStatus";
        /// <summary>
        /// Negative done values in a status mark the end of a run: Finished carries the result
        /// counts, Unavailable means the sweep could not start or no reply came.
        /// </summary>
        const int Finished = -1;
        const int Unavailable = -2;

        sealed class Sweep
        {
            /// <summary>
            /// Null when the host itself requested the sweep; status then goes straight to the
            /// local dialog.
            /// </summary>
            internal ZNetPeer Requester;
            internal int Ticket;
            /// <summary>
            /// Layout of the dungeon being swapped, read before the swap so the next Step can tell
            /// whether it changed.
            /// </summary>
            internal int Layout;
            internal int Done;
            internal int Reset;
            internal bool Cancelled;
            internal double NextStatus;
            internal readonly Queue<Vector2s> Locations = new Queue<Vector2s>();
            internal readonly List<ZDOID> Dungeons = new List<ZDOID>();
            internal ZDOID Current = ZDOID.None;
        }

        static Sweep _sweep;
        static ZRoutedRpc _rpc;
        static KitDialog _dialog;
        static TextMeshProUGUI _line;
        static KitButton _confirm;
        static KitButton _cancel;
        static string _message;
        static int _ticket;
        static bool _running;
        static bool _cancelSent;
        static double _replyDeadline;

        /// <summary>
        /// Step needs this to be true, as it reads the sweep without a null check.
        /// </summary>
        internal static bool Active { get { return _sweep != null; } }

        internal static void Init(SettingsPage page, Setting<bool> enabled)
        {
            var button = page.Button("reset_all", "Reset all dungeons", "Reset all", Open,
                CanRequest);
            page.Depends(button, enabled);
        }

        internal static void SetRouter(ZRoutedRpc rpc) { _rpc = rpc; }

        internal static void RegisterRoutes(DungeonRoutes routes)
        {
            routes.Add(Request, new RoutedMethod<int, bool>(OnRequest));
            routes.Add(Status, new RoutedMethod<int, int, int, int>(OnStatus));
        }

        internal static void ClearWorld()
        {
            _sweep = null;
            _running = _cancelSent = false;
            _replyDeadline = 0d;
            _message = null;
            _dialog?.Close();
            _dialog = null;
        }

        static bool CanRequest()
        {
            return Player.m_localPlayer != null && DungeonReset.Enabled
                && CyriBex.Core.Settings.CanRunAdminAction;
        }

        static void Open()
        {
            if (_dialog != null) return;
            _dialog = Kit.Dialog(Lang.T("dungeons.reset_all.title", "Reset all dungeons"), 460f);
            // While a run is in progress the dialog reopens on the last status line with no Reset
            // button, and Cancel stays disabled once a cancel was sent.
            _line = _dialog.AddText(_running ? _message : Lang.T(
                "dungeons.reset_all.warning",
                "Resets every dungeon in this world now. Each one is loaded and rebuilt in turn, which takes a while and can stutter the game for everyone on the server."));
            _cancel = _dialog.AddButton(Lang.T("dungeons.reset_all.cancel", "Cancel"), Cancel);
            _confirm = _running
                ? null : _dialog.AddButton(Lang.T("dungeons.reset_all.confirm", "Reset"),
                Confirm, true);
            if (_running) _cancel.Interactable = !_cancelSent;
        }

        static void Confirm()
        {
            if (_running || !CanRequest()) return;
            // Wraps from int.MaxValue back to 1 so tickets stay positive, which the server
            // requires.
            _ticket = _ticket == int.MaxValue ? 1 : _ticket + 1;
            _running = true;
            _cancelSent = false;
            _confirm.gameObject.SetActive(false);
            if (ZNet.instance.IsServer())
            {
                Start(null, _ticket);
                return;
            }
            // Eight seconds for the first reply; TickClient reports Unavailable if none arrives.
            _replyDeadline = Time.realtimeSinceStartupAsDouble + 8d;
            SetLine(Progress(0, 0));
            SendRequest(false);
        }

        static void Cancel()
        {
            // Before a run starts, or after it ended, Cancel just closes the dialog.
            if (!_running)
            {
                _dialog.Close();
                _dialog = null;
                return;
            }
            if (_cancelSent) return;
            _cancelSent = true;
            _cancel.Interactable = false;
            if (ZNet.instance.IsServer())
            {
                CancelSweep(null, _ticket);
                return;
            }
            SendRequest(true);
        }

        static void SendRequest(bool cancel)
        {
            var server = _rpc?.GetServerPeerID() ?? 0L;
            if (server != 0L) _rpc.InvokeRoutedRPC(server, Request, _ticket, cancel);
        }

        internal static void TickClient()
        {
            // A timeout goes through ReceiveStatus like a real reply, which clears the deadline
            // and ends the run.
            if (_replyDeadline != 0d && Time.realtimeSinceStartupAsDouble >= _replyDeadline)
                ReceiveStatus(_ticket, Unavailable, 0, 0);
        }

        static void OnRequest(long sender, int ticket, bool cancel)
        {
            var zNet = ZNet.instance;
            if (zNet == null || !zNet.IsServer() || ticket <= 0) return;
            var peer = zNet.GetPeer(sender);
            // Only peers allowed to run admin actions may start or cancel.
            if (peer == null || !Core.Settings.CanRunAdminActionFrom(peer.m_rpc)) return;
            if (cancel)
                CancelSweep(peer, ticket);
            else
                Start(peer, ticket);
        }

        static void Start(ZNetPeer requester, int ticket)
        {
            var instance = ZoneSystem.instance;
            // One sweep at a time; a second request, a disabled feature, no zone system or no
            // current day is answered Unavailable.
            if (Active || !DungeonReset.Enabled || instance == null || ChestRefill.Today() < 0)
            {
                SendStatus(requester, ticket, Unavailable, 0, 0);
                return;
            }
            var sweep = new Sweep { Requester = requester, Ticket = ticket };
            foreach (var pair in instance.m_locationInstances)
            {
                // Only placed locations whose prefab has reset targets enabled are queued.
                if (!pair.Value.m_placed)
                    continue;
                if (DungeonResetRules.Targets(pair.Value.m_location.m_prefabName).Enabled)
                    sweep.Locations.Enqueue(pair.Key);
            }
            _sweep = sweep;
            MwLog.Debug("dungeons sweep started: " + sweep.Locations.Count + " placed locations");
            SendStatus(requester, ticket, 0, sweep.Locations.Count, 0);
        }

        static void CancelSweep(ZNetPeer requester, int ticket)
        {
            // A cancel only matches the same requester and ticket, so one admin's cancel cannot
            // end another's sweep.
            if (_sweep != null && _sweep.Requester == requester && _sweep.Ticket == ticket)
                _sweep.Cancelled = true;
        }

        internal static void Step()
        {
            var sweep = _sweep;
            // A swap was started on the previous Step; it counts as reset only if the record is
            // readable, not manual, not paused and shows a new layout.
            if (!sweep.Current.IsNone())
            {
                if (DungeonReset.TryRead(ZDOMan.instance?.GetZDO(sweep.Current), out DungeonRecord record) && !record.Manual
                    && record.Layout != sweep.Layout && record.Hold != DungeonHold.Paused)
                    sweep.Reset++;
                sweep.Current = ZDOID.None;
                sweep.Done++;
                ReportProgress(sweep);
                return;
            }
            // Checked on every step, so turning the feature off or the requester losing admin
            // rights ends the sweep early.
            if (!DungeonReset.Enabled || (sweep.Requester != null
                && !Core.Settings.CanRunAdminActionFrom(sweep.Requester.m_rpc)))
            {
                Finish(sweep);
                return;
            }
            if (sweep.Locations.Count > 0)
            {
                var clock = Stopwatch.StartNew();
                var today = ChestRefill.Today();
                if (today < 0)
                {
                    Finish(sweep);
                    return;
                }
                // Enrolls queued locations until 5 milliseconds pass; the do-while always handles
                // at least one, so a slow frame still makes progress. Each enrolled dungeon is
                // marked due today.
                do
                {
                    var proxy = DungeonReset.FindProxy(ZoneSystem.GetZonePos(sweep.Locations.Dequeue()));
                    if (DungeonReset.Enroll(proxy) && DungeonReset.TryRead(proxy, out DungeonRecord existing))
                    {
                        DungeonReset.Write(proxy, DungeonResetRules.MarkDue(existing, today, false));
                        sweep.Dungeons.Add(proxy.m_uid);
                    }
                    if (sweep.Locations.Count == 0) break;
                } while (clock.Elapsed.TotalMilliseconds < DungeonSwapRules.BuildMilliseconds);
                // Once enrollment finishes the total is known, so progress is sent at once,
                // bypassing the throttle.
                if (sweep.Locations.Count == 0)
                    ReportProgress(sweep, true);
                return;
            }
            // Cancellation takes effect only here, between dungeons and after enrollment, so a
            // started swap is still counted on the next Step.
            if (sweep.Cancelled || sweep.Done == sweep.Dungeons.Count)
            {
                Finish(sweep);
                return;
            }
            var id = sweep.Dungeons[sweep.Done];
            if (DungeonReset.TryRead(ZDOMan.instance.GetZDO(id), out DungeonRecord nextRecord) && DungeonSwap.TryStart(id))
            {
                sweep.Current = id;
                sweep.Layout = nextRecord.Layout;
            }
            else
            {
                sweep.Done++;
                ReportProgress(sweep);
            }
        }

        static void ReportProgress(Sweep sweep, bool force = false)
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Progress reports are throttled to one per quarter second unless forced.
            if (!force && now < sweep.NextStatus) return;
            sweep.NextStatus = now + 0.25d;
            SendStatus(sweep.Requester, sweep.Ticket, sweep.Done, sweep.Dungeons.Count, sweep.Reset);
        }

        static void Finish(Sweep sweep)
        {
            _sweep = null;
            MwLog.Debug("dungeons sweep finished: reset=" + sweep.Reset + " waiting="
                + (sweep.Dungeons.Count - sweep.Reset) + " processed=" + sweep.Done + " cancelled="
                + sweep.Cancelled);
            SendStatus(sweep.Requester, sweep.Ticket, Finished, sweep.Dungeons.Count, sweep.Reset);
        }

        static void SendStatus(ZNetPeer peer, int ticket, int done, int total, int reset)
        {
            if (peer == null)
            {
                ReceiveStatus(ticket, done, total, reset);
                return;
            }
            // A remote requester that has disconnected or been replaced gets no status.
            if (peer.IsReady() && peer.m_socket?.IsConnected() == true
                && ZNet.instance?.GetPeer(peer.m_uid) == peer)
                _rpc?.InvokeRoutedRPC(peer.m_uid, Status, ticket, done, total, reset);
        }

        static void OnStatus(long sender, int ticket, int done, int total, int reset)
        {
            // Only clients accept status, and only from the server peer.
            if (ZNet.instance == null || ZNet.instance.IsServer() || _rpc == null
                || !RoutedSenderRules.FromServer(sender, _rpc.GetServerPeerID())) return;
            ReceiveStatus(ticket, done, total, reset);
        }

        static void ReceiveStatus(int ticket, int done, int total, int reset)
        {
            if (!_running || ticket != _ticket) return;
            _replyDeadline = 0d;
            // Non-negative done is progress; a negative value ends the run and relabels Cancel to
            // Close.
            if (done >= 0)
            {
                SetLine(Progress(done, total));
                return;
            }
            _running = false;
            // A finished run with total 10 and reset 7 reads Reset 7, waiting 3.
            SetLine(done == Finished
                ? Lang.T("dungeons.reset_all.result", "Reset {0}, waiting {1}", reset, total - reset)
                : Lang.T("dungeons.reset_all.unavailable", "Dungeon reset unavailable"));
            if (_dialog == null) return;
            _cancel.Label = Lang.T("dungeons.reset_all.close", "Close");
            _cancel.Interactable = true;
        }

        static string Progress(int done, int total)
        {
            return Lang.T("dungeons.reset_all.progress", "Resetting dungeons: {0} of {1}", done, total);
        }

        static void SetLine(string text)
        {
            // Stored so a dialog reopened mid-run shows the latest line.
            _message = text;
            if (_line != null) _line.text = text;
        }
    }
}
