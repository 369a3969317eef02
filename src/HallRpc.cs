/*
 * Carries every hall command between players and the server over the game's routed RPCs. Each
 * public request or horn entry point calls the server handler directly when this peer is the
 * server, passing sender 0. Otherwise it sends the request to the server's peer id. Server
 * handlers first check that they are running on the server and, for most commands, that HallKeys
 * lets the sender command the hall. They then either send the reason for a refusal back to that
 * sender or act and broadcast the outcome to everyone with target 0L. Delayed steps such as
 * sinking, settling and bridge measuring run through Scheduler.After.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    // Moving the hall server-side:
    //   client asks -> server refuses if people are aboard; otherwise everyone submerges for a few
    //   seconds, the server relocates the hall and broadcasts one small "surface" RPC ->
    //   each client raises it.
    internal static class HallRpc
    {
        /// <summary>
        /// These strings are the RPC names registered in RegisterPatch. Every peer sends and
        /// registers by the same text, so a peer using a different value for one of them has no
        /// handler for that call.
        /// </summary>
        private const string Relocation = "LH_RelocateHall";
        private const string Arrived = "LH_HallSurfaced";
        private const string Leaving = "LH_HallSubmerging";
        private const string Refused = "LH_HallRefused";
        private const string Horn = "LH_HornEquipped";
        private const string Ask = "LH_AskBring";
        private const string Answer = "LH_Answer";
        private const string Stow = "LH_Stow";
        private const string Claim = "LH_Claim";
        private const string Settle = "LH_Settle";
        private const string Recover = "LH_Recover";
        private const string Report = "LH_Report";
        private const string Reported = "LH_Reported";
        private const string Pinged = "LH_Pinged";
        private const string Said = "LH_Said";
        private const string Span = "LH_Bridge";
        private const string State = "LH_State";
        private const string Stated = "LH_Stated";
        private const string Resync = "LH_Resync";
        private const string Edges = "LH_BridgeEdges";

        /// <summary>
        /// Server handler for Relocation. It checks command rights, then whether the destination is
        /// clear, and only then calls Depart, which checks for people aboard and runs the sink
        /// delay.
        /// </summary>
        static void OnRelocate(long sender, string hallId, Vector3 pos)
        {
            // Every peer registers this handler, so this guard is what makes a client's copy
            // ignore the call.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            if (!HallKeys.MayCommand(hallId, sender))
            {
                // The refusal goes only to the asker. ZRoutedRpc.instance is checked before each
                // send because it can be null while no network session exists.
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, "That leviathan does not answer to you.");
                return;
            }

            // Never build on top of something already built (Hall.DestinationClear).
            if (!Hall.DestinationClear(hallId, pos, out int clashed))
            {
                // clashed is the number of already-built pieces that Hall.DestinationClear found
                // in the way.
                Plugin.Log.LogWarning("Refused to move hall " + hallId + ": " + clashed + " piece(s) already at " + pos + ".");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, "Something is already built there.");
                return;
            }

            // Depart gets the sender, so a refusal, the spoken line and the hall's notice go to the
            // asker.
            Depart(hallId, pos, sender);
        }

        /// <summary>
        /// Maps a hall id to the earliest Time.time at which the server will serve another resync
        /// for that hall.
        /// </summary>
        private static readonly Dictionary<string, float> NextResend = new Dictionary<string, float>();

        /// <summary>
        /// Printed once after the server's report lines in OnReported, then cleared.
        /// </summary>
        internal static string LocalSummary;
        /// <summary>
        /// Client-side throttle shared by all halls, unlike NextResend, which is kept per hall. A
        /// request for hall A at t=10 sets it to 16, so a request for hall B at t=12 is dropped.
        /// </summary>
        static float _nextAsk;

        // A client asks for a resync; limited per Leviathan to once every five seconds.
        static void OnResync(long sender, string hallId, int disagree)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (string.IsNullOrEmpty(hallId)) return;
            float next;
            // A request at t=100 sets the next allowed time to 105. One at t=103 is dropped
            // without a reply. One at exactly t=105 is served, because the comparison is strict.
            if (NextResend.TryGetValue(hallId, out next) && Time.time < next) return;
            NextResend[hallId] = Time.time + 5f;

            int repaired, resent, missing;
            // Hall.Resend does the work for this sender. Its three counts feed only the log lines
            // below.
            Hall.Resend(hallId, sender, out repaired, out resent, out missing);
            // Short id for the logs: the first eight characters, or the whole id if it is shorter.
            string id = hallId.Substring(0, Mathf.Min(8, hallId.Length));
            // The wording depends on missing: any record still in transit to the client means the
            // report says nothing was re-issued.
            string what = missing > 0
                ? "server repaired " + repaired + "; " + missing + " record(s) still on their way to that client, so nothing re-issued"
                : "server repaired " + repaired + ", re-issued " + resent;
            Plugin.Log.LogInfo("Hall " + id + ": a client reported " + disagree + " record(s) out of step; " + what + ".");
            Blackbox.Line("resync " + id + " asked by " + sender + ": client disagreed on " + disagree + "; " + what);
        }

        /// <summary>
        /// Runs on every peer that receives the Arrived broadcast, the server included. It starts
        /// the rise with the flag false, while OnLeaving passes true.
        /// </summary>
        static void OnArrived(long sender, string hallId)
        {
            Surfacing.Begin(hallId, false);
            // Uses the same 90 that OnSettle uses after a sink.
            HallPresence.WatchFor(90f);
            HornPatches.Settled();

            // Fix the blueprint once the rise has finished, rather than the instant the tags move.
            var span = Surfacing.RiseSpan + 0.5f;
            // Waits the rise length plus half a unit before touching the blueprint. The local
            // player is looked up when the timer fires, so a peer without one, such as a dedicated
            // server, skips the rebuild.
            Scheduler.After(span, () =>
            {
                var local = Player.m_localPlayer;
                if (local == null) return;
                // EnsureBuilt runs before Reseat, around the local player's position with a radius
                // of 120.
                Hall.EnsureBuilt(hallId, local.transform.position, 120f);
                Hall.Reseat(hallId);
            });
            // Move broadcasts Arrived twice, so a peer that receives both broadcasts schedules
            // these checks and the ping twice.
            AfterArrival(hallId);
        }

        /// <summary>
        /// Runs on every peer when the server broadcasts Leaving, either from Depart or from
        /// OnStow.
        /// </summary>
        static void OnLeaving(long sender, string hallId)
        {
            Surfacing.Begin(hallId, true);
            HornPatches.Settled();
        }

        // The bookkeeping that follows a move: integrity checks once it has settled, and the map ping.
        static void AfterArrival(string hallId)
        {
            // Two integrity checks, 3 and 12 units after arrival, each scheduled on its own timer.
            Resettle(hallId, 3f);
            Resettle(hallId, 12f);
            PingArrival(hallId);
        }

        /// <summary>
        /// On the server the claim is made directly with owner id 0. A client routes it to the
        /// server, whose OnClaim passes the real sender id.
        /// </summary>
        internal static void RequestClaim(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) { HallKeys.Claim(hallId, 0); return; }
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Claim, hallId);
        }

        /// <summary>
        /// Empty text is ignored rather than spoken.
        /// </summary>
        static void OnSaid(long sender, string text)
        {
            if (!string.IsNullOrEmpty(text)) BindingHorn.Say(text);
        }

        // Hand the hall's pending notice to the player who asked.
        static void PassOn(long sender)
        {
            // The notice is read and cleared before the sender check, so a notice with no one to
            // receive it is dropped rather than left for the next move.
            string text = Hall.Notice;
            Hall.Notice = null;
            if (string.IsNullOrEmpty(text) || sender == 0) return;
            Tell(sender, text);
        }

        // One sentence for one player.
        static void Tell(long who, string text)
        {
            // Sender 0 means the request came from this host itself, so the text is spoken here.
            // Without an RPC instance the text is also spoken locally.
            if (ZRoutedRpc.instance == null || who == 0) { BindingHorn.Say(text); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(who, Said, text);
        }

        // Where a reply goes: sender 0 is this host itself, and target 0 would reach every peer.
        static long Back(long sender) { return sender == 0 ? ZNet.GetUID() : sender; }

        /// <summary>
        /// Client side: speaks the reason, then undoes the local horn change.
        /// </summary>
        static void OnRefused(long sender, string why)
        {
            BindingHorn.Say(why);
            HornPatches.Revert();   // the local piece was already changed to "rises" — back to lying there
        }

        // Players aboard refuse a move.
        static bool SomeoneWouldBeStranded(string hallId, long sender)
        {
            // With no host record the move is not blocked. Only players count here, and the
            // creature count is ignored, unlike in OnStow.
            var host = Hall.FindHostZdo(hallId);
            if (host == null) return false;
            var members = Hall.Members(hallId, host.m_uid);
            int players, creatures;
            Hall.AnyoneAboard(members, host.GetPosition(), out players, out creatures);
            if (players <= 0) return false;
            Plugin.Log.LogInfo("Refused to move hall " + hallId.Substring(0, 8) + ": " + players + " player(s) aboard.");
            // One player gives the singular sentence. Three give "3 people are standing on it…".
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, players == 1
                ? "Someone is standing on it. It will not leave without them."
                : players + " people are standing on it. It will not leave without them.");
            return true;
        }

        // Zero or less sink time means move at once.
        static void Depart(string hallId, Vector3 pos, long sender = 0)
        {
            // This check runs once, when the move is requested, before any broadcast or timer.
            if (SomeoneWouldBeStranded(hallId, sender)) return;   // refuse before anyone sinks

            // The default is 4 when the config entry is missing. With 4, Leaving goes out now and
            // Move runs 4 units later. A value of 0 or below skips the broadcast and the message
            // entirely.
            float sink = Plugin.SinkSeconds != null ? Plugin.SinkSeconds.Value : 4f;
            if (sink <= 0f) { Move(hallId, pos, sender); }
            else
            {
                // Target 0L sends to every peer, so each one starts its own sink animation through
                // OnLeaving.
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Leaving, hallId);
                Tell(sender, "The leviathan slips beneath the waves.");
                Scheduler.After(sink, () => Move(hallId, pos, sender));
            }
        }

        static void Move(string hallId, Vector3 pos, long sender = 0)
        {
            // Arrived is broadcast before Relocate as well as 0.1 after it. If Relocate returns a
            // negative result, the first broadcast has still gone out, but the notice and the
            // repeat broadcast do not.
            Announce(hallId);
            if (Hall.Relocate(hallId, pos) < 0) return;
            PassOn(sender);
            Scheduler.After(0.1f, () => Announce(hallId));   // once more, for a late joiner
        }

        static void Announce(string hallId)
        {
            if (ZRoutedRpc.instance == null) return;
            // The broadcast carries only the id. Each peer finds the hall's new position through
            // its own calls in OnArrived.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Arrived, hallId);
        }

        // The minimap marker, sent to everyone.
        static void PingArrival(string hallId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;   // only the host knows the post-move position
            if (ZRoutedRpc.instance == null) return;
            // The position comes from the host record after the move and travels with the ping, so
            // receivers need no lookup of their own.
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Pinged, hallId, host.GetPosition());
        }

        static void Resettle(string hallId, float delay)
        {
            // The hall id is captured in the closure. The check runs on whichever peer scheduled
            // it.
            Scheduler.After(delay, () => HallIntegrity.CheckNow(hallId));
        }

        /// <summary>
        /// Client side: hallId and sender go unused, and every hall gets the same label.
        /// </summary>
        static void OnPinged(long sender, string hallId, Vector3 pos)
        {
            MapPing.Show(pos, "Leviathan Hall");
        }

        // A horn lifted: raise a stowed hall that lies near, leave a raised one that is near,
        // and otherwise ask the player what to do.
        static void OnHorn(long sender, string hallId, Vector3 playerPos)
        {
            // Server handler for a lifted horn. Besides any refusal, the only possible results are
            // an in-place raise, nothing, or an Ask sent back to the sender.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "That leviathan does not answer to you.");
                return;
            }

            var host = Hall.FindHostZdo(hallId);
            if (host == null) return;

            bool stowed = Hall.IsStowed(host);
            // The default is 60 when the config entry is missing.
            float near = Plugin.NearEnough != null ? Plugin.NearEnough.Value : 60f;
            Vector3 here = host.GetPosition();
            // Height is ignored. With the hall at (100,5,0), the player at (140,30,30) and near
            // set to 60, the flattened distance is sqrt(40²+30²)=50, so the player is within
            // reach.
            here.y = playerPos.y;                                  // measured on the flat
            bool withinReach = Vector3.Distance(here, playerPos) <= near;
            if (stowed && withinReach)
            {
                // The thing lying in front of you: ask nobody, refuse nothing.
                RaiseInPlace(hallId, sender);
            }
            else if (!stowed && withinReach)
            {
                return;   // Leave it as it is
            }
            else
            {
                // The Ask goes only to the sender and carries whether the hall is stowed, so the
                // client can word its choices.
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Ask, hallId, stowed);
            }
        }

        static void OnAsk(long sender, string hallId, bool stowed)
        {
            // Client side: builds the horn dialog. With no local player no dialog is shown.
            var local = Player.m_localPlayer;
            if (local == null) return;
            // The position is captured when the dialog opens, so "Bring it to me" targets where
            // the player stood when asked, not where they are on choosing.
            Vector3 here = local.transform.position;

            // Bringing is always offered. The other choices depend on stowed.
            var options = new List<HornChoice.Option>
            {
                new HornChoice.Option("Bring it to me", () =>
                    Send(Answer, hallId, here, true)),
            };
            // "Where it is" only exists for a thing under the sea: a raised one is simply left where it
            // is. Phrased for that, instead of a noun with no verb.
            if (stowed)
            {
                options.Add(new HornChoice.Option("Raise it where it lies", () =>
                    Send(Answer, hallId, here, false)));
                // Choosing to leave a stowed hall undoes the local horn change, just as a server
                // refusal does.
                options.Add(new HornChoice.Option("Leave it beneath the waves", () => HornPatches.Revert()));
            }
            else
            {
                // For a raised hall, leaving it accepts the horn's current state instead of
                // reverting it.
                options.Add(new HornChoice.Option("Leave it where it is", () => HornPatches.Settled()));
            }

            // The final callback repeats the matching "leave" choice for each case.
            HornChoice.Ask("The horn sounds",
                           stowed ? "The leviathan is beneath the sea." : "The leviathan is far from here.",
                           options,
                           () => { if (stowed) HornPatches.Revert(); else HornPatches.Settled(); });
        }

        static void OnAnswer(long sender, string hallId, Vector3 pos, bool bring)
        {
            // Server handler for the dialog answer. bring=true moves the hall to a spot found near
            // pos, and bring=false raises it where it lies.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "That leviathan does not answer to you.");
                return;
            }
            var host = Hall.FindHostZdo(hallId);
            if (host == null) return;

            if (!bring)
            {
                // "Raise it where it lies" was chosen for a hall that is under the sea. If it is not —
                // it lifted while the dialog was open, or this client was out of date and confirmed a
                // hall already raised — raising it again would restart the rise and count it a second
                // time; leave it as it is.
                if (Hall.IsStowed(host)) RaiseInPlace(hallId, sender);
                return;
            }
            // Stragglers are adopted while the hall is still at its old place, before the gangway
            // is removed or any move starts.
            AdoptStragglers(hallId, host);
            Bridge.Remove(hallId);   // the gangway's distance is measured from where the hall lies — it lies elsewhere now

            // Ocean.TryFindSpot searches near the player's position and facing Vector3.forward.
            // Its reason for failing goes to the sender unchanged.
            if (!Ocean.TryFindSpot(pos, Vector3.forward, hallId, out var target, out string why))
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, why);
                return;
            }
            if (!Hall.DestinationClear(hallId, target, out int clashed))
            {
                Plugin.Log.LogWarning("Refused to move hall " + hallId + ": " + clashed + " piece(s) already there.");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "Something is already built there. The leviathan will not come up through it.");
                return;
            }

            // A stowed hall is already under water, so it surfaces straight at the target with no
            // sink delay, and this path makes no check for players aboard.
            if (Hall.IsStowed(host))
            {
                // Arrived goes out before Hall.Surface, and AfterArrival runs once the notice has
                // been passed to the sender.
                Announce(hallId);
                Hall.Surface(hallId, target);
                PassOn(sender);
                AfterArrival(hallId);
            }
            else Depart(hallId, target, sender);
        }

        // Pull in loaded pieces near the host that were built before they could be adopted.
        static void AdoptStragglers(string hallId, ZDO host)
        {
            // Any exception is logged and swallowed, so a failed adoption never stops the stow or
            // move that follows.
            try
            {
                // Only an anchor within 40 of the host record is used. With none nearby nothing is
                // adopted.
                var anchor = LeviathanAnchor.FindNearest(host.GetPosition(), 40f);
                if (anchor == null) return;
                int n = HallBuild.AdoptLoaded(anchor, false, true);
                if (n > 0) Plugin.Log.LogInfo("Hall " + hallId + ": " + n + " piece(s) joined on the way out — "
                    + "they were built before they could be taken in.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Adopting stragglers for " + hallId + " failed: " + e); }
        }

        // Raise where it lies without moving it.
        static void RaiseInPlace(string hallId, long sender)
        {
            // When no host record is found the clearance check is skipped, and the announce and
            // surface below still run.
            var host = Hall.FindHostZdo(hallId);   // where it lies, which is where the check is made
            if (host != null && !Hall.DestinationClear(hallId, host.GetPosition(), out int clashed))
            {
                Plugin.Log.LogInfo("Refused to raise hall " + hallId + " in place: " + clashed + " piece(s) built within the hall radius.");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "Something is built where it would surface.");
                return;
            }
            Announce(hallId);
            // Unlike OnAnswer, no position is passed here.
            Hall.Surface(hallId, null);
            AfterArrival(hallId);
        }

        // Put a raised hall back under the sea, unless someone is aboard.
        static void OnStow(long sender, string hallId)
        {
            // Server handler for sinking a raised hall. A missing host or a hall that is already
            // stowed ends it quietly.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "That leviathan does not answer to you.");
                return;
            }
            var host = Hall.FindHostZdo(hallId);
            if (host == null || Hall.IsStowed(host)) return;
            AdoptStragglers(hallId, host);
            // The gangway is removed before the aboard check, so a stow refused below still leaves
            // the hall without one.
            Bridge.Remove(hallId);   // the hall is going under — the gangway goes with it

            var members = Hall.Members(hallId, host.m_uid);
            // A missing StowWithLivingAboard entry counts as false, so the refusal applies.
            if (Hall.AnyoneAboard(members, host.GetPosition(), out int players, out int creatures) && (Plugin.StowWithLivingAboard == null || !Plugin.StowWithLivingAboard.Value))
            {
                // Players and tamed creatures aboard refuse it, unless the setting allows it.
                string left = players > 0 && creatures > 0
                    ? players + " of you and " + creatures + " tamed creature(s) are"
                    : players > 0 ? (players == 1 ? "you are" : players + " of you are")
                    : creatures + " tamed creature(s) are";
                Plugin.Log.LogInfo("Refused to stow hall " + hallId.Substring(0, 8) + ": " + players + " player(s), " + creatures + " creature(s) aboard.");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "It will not go under while " + left + " standing on it.");
                return;
            }

            // Every peer starts sinking at once, and the server changes the records later.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Leaving, hallId);

            // The tags come down shortly before the sink time ends.
            float sink = Plugin.SinkSeconds != null ? Plugin.SinkSeconds.Value : 4f;
            // lead is a quarter of the sink time, capped at 1. Sink 4 gives lead 1, so Submerge
            // runs at 3. Sink 2 gives 0.5, so it runs at 1.5. Sink 0 or below runs it at once,
            // because the delay is clamped at 0.
            float lead = Mathf.Min(1.0f, sink * 0.25f);
            Scheduler.After(Mathf.Max(0f, sink - lead), () =>
            {
                Hall.Submerge(hallId);
                // Settle is broadcast only after Submerge has run on the server.
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Settle, hallId);
            });
        }

        // After sinking: keep watch and reseat twice.
        static void OnSettle(long sender, string hallId)
        {
            // Runs on every peer, reseating the hall at 2 and again at 5 after the Settle
            // broadcast.
            HallPresence.WatchFor(90f);
            Scheduler.After(2f, () => Hall.Reseat(hallId));
            Scheduler.After(5f, () => Hall.Reseat(hallId));
        }

        // Server admin only: forget the keys on a hall egg so the next horn use rebinds it.
        static void OnRecover(long sender, string hallId)
        {
            // Release returns how many keys it cleared, and that count is used only in the log.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            if (!HallKeys.IsServerAdmin(sender))
            {
                Plugin.Log.LogWarning("Refused lh_recover for hall " + hallId + " — caller is not a server admin.");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "Only a server admin can do that.");
                return;
            }
            var host = Hall.FindHostZdo(hallId);
            if (host == null) { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "No such leviathan."); return; }
            int cleared = HallKeys.Release(host);
            Plugin.Log.LogInfo("lh_recover: cleared " + cleared + " key(s) from hall " + hallId + ".");
            // A stowed hall is raised at once, and that raise can itself be refused. For a raised
            // hall, the Refused RPC carries the notice, so the client also runs its horn Revert.
            if (Hall.IsStowed(host))
                RaiseInPlace(hallId, sender);
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "Released. Equip a horn on its back to bind it.");
        }

        // Ask the server how a hall looks — its members, their distance from the hall, whether it
        // is stowed — and print it locally.
        static void OnReport(long sender, string hallId)
        {
            // Server side: builds a text report and sends it to the sender as Reported.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var host = Hall.FindHostZdo(hallId);
            if (host == null) { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Reported, "No such hall on the server."); return; }
            Vector3 pos = host.GetPosition();
            var members = Hall.Members(hallId, host.m_uid);
            var sb = new StringBuilder();
            int shown = 0;
            foreach (var m in members)
            {
                // At most 30 members are listed. With 45 members, the 31st pass adds "... and 15
                // more" and stops the loop.
                if (shown++ >= 30) { sb.Append("  ... and " + (members.Count - 30) + " more\n"); break; }
                var p = m.GetPosition();
                string name = "?";
                var zns = ZNetScene.instance;
                // The name stays "?" when there is no scene or the prefab hash is unknown on the
                // server.
                if (zns != null) { var prefab = zns.GetPrefab(m.GetPrefab()); if (prefab != null) name = prefab.name; }
                sb.Append("  " + Vector3.Distance(p, pos).ToString("0.0") + "m  " + name + "  at (" +
                          p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ", " + p.z.ToString("0.0") + ")\n");
            }
            // The summary line always comes last, after any member lines.
            sb.Append("SERVER: hall at (" + pos.x.ToString("0.0") + ", " + pos.y.ToString("0.0") + ", " + pos.z.ToString("0.0") +
                      ") — " + members.Count + " member(s)" + (Hall.IsStowed(host) ? ", stowed." : ", up."));
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Reported, sb.ToString());
        }

        static void OnReported(long sender, string text)
        {
            // Without a console nothing is printed and LocalSummary is kept for a later report.
            if (Console.instance == null || string.IsNullOrEmpty(text)) return;
            // Empty lines, including the one left by the trailing newline, are skipped.
            foreach (var line in text.Split('\n')) if (!string.IsNullOrEmpty(line)) Console.instance.Print(line);
            if (!string.IsNullOrEmpty(LocalSummary))  // the server's view, next to the local one printed before it
            {
                Console.instance.Print(LocalSummary);
                LocalSummary = null;
            }
        }

        // Client side: ask the server to resync a hall whose records disagree here, at most once
        // every six seconds.
        internal static void RequestResync(string hallId, int disagree)
        {
            // The server never asks itself. A client asks at most once per six units for all halls
            // together.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (Time.time < _nextAsk) return;
            _nextAsk = Time.time + 6f;
            Blackbox.Line("asking the server to resync " + hallId.Substring(0, Mathf.Min(8, hallId.Length)) + ": " + disagree + " record(s) disagree here");
            Send(Resync, hallId, disagree);
        }

        internal static void RequestReport(string hallId)
        {
            // On the host the report is built directly with sender 0 instead of being routed.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { OnReport(0L, hallId); return; }
            Send(Report, hallId);
        }

        // Lay a gangway, or take away the one that is there.
        static void OnBridge(long sender, string hallId, Vector3 playerPos)
        {
            // Server handler that toggles the gangway. Replies use Tell rather than Refused, so
            // the client does not revert its horn.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!HallKeys.MayCommand(hallId, sender))
            {
                Tell(sender, "That leviathan does not answer to you.");
                return;
            }
            if (Bridge.Exists(hallId))
            {
                int removed = Bridge.Remove(hallId);
                Tell(sender, removed > 0 ? "The gangway sinks away." : "There was no gangway.");
                return;
            }
            string why;
            // A null reason from Bridge.Raise falls back to a fixed sentence.
            if (!Bridge.Raise(hallId, playerPos, out why)) Tell(sender, why ?? "It cannot reach from here.");
            else Tell(sender, "A gangway reaches to the shore.");
        }

        /// <summary>
        /// Public entry that starts the wait with a count of zero.
        /// </summary>
        internal static void RequestBridge(string hallId, Vector3 playerPos)
        {
            RequestBridge(hallId, playerPos, 0);
        }

        // Waits for the hall to stop moving (up to forty seconds) and a little longer, then
        // measures its edges here and sends them with the request.
        static void RequestBridge(string hallId, Vector3 playerPos, int waited)
        {
            // waited counts one-unit polls while the hall animates, up to 40. After any wait there
            // is one extra pause of 2.5 marked by waited=100, which skips both branches. With a
            // three-unit animation the calls go 0, 1, 2, 3, then 100, and the measurement follows.
            // With no animation the hall is measured at once.
            if (Surfacing.Animating(hallId) && waited < 40)
            {
                // The notice is spoken only on the first poll.
                if (waited == 0) BindingHorn.Say("The gangway will be laid once the hall has settled.");
                Scheduler.After(1f, () => RequestBridge(hallId, playerPos, waited + 1));
                return;
            }
            if (waited > 0 && waited < 100)
            {
                Scheduler.After(2.5f, () => RequestBridge(hallId, playerPos, 100));
                return;
            }

            string edges = null;
            // The edges are measured on this peer from its own view of the hall. If measuring
            // fails, edges stay null and the gangway request still goes out.
            try { edges = Bridge.Measure(hallId); }
            catch (Exception e) { Plugin.Debug("Could not measure the hall's edge: " + e.Message); }
            Blackbox.Line("bridge asked for " + hallId.Substring(0, Mathf.Min(8, hallId.Length)) + "; measured edges: " + (edges ?? "(nothing seen)"));
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The host stores its own measurement and handles the request directly with sender
                // 0.
                if (edges != null) Bridge.Remember(hallId, edges);
                OnBridge(0L, hallId, playerPos);
            }
            else
            {
                // A client sends its edges ahead of the gangway request.
                if (edges != null) Send(Edges, hallId, edges);
                Send(Span, hallId, playerPos);
            }
        }

        static void OnEdges(long sender, string hallId, string edges)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Edges from a sender who may not command the hall are dropped without a reply.
            if (!HallKeys.MayCommand(hallId, sender)) return;
            Bridge.Remember(hallId, edges);
        }

        static void OnState(long sender, string hallId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var host = Hall.FindHostZdo(hallId);
            if (host == null) return;   // FindHostZdo says why
            // The distance stays 9999 when the sender's position is unknown. Otherwise it is
            // measured on the flat between the host and the player.
            float dist = 9999f;
            if (HallKeys.PositionOf(sender, out var senderPos))
            {
                var flat = host.GetPosition() - senderPos; flat.y = 0f;
                dist = flat.magnitude;
            }
            // The reply gives the hall's stowed state, the distance and whether a gangway exists,
            // in the parameter order that OnStated registers.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Stated, hallId, Hall.IsStowed(host), dist, Bridge.Exists(hallId));
        }

        static void OnStated(long sender, string hallId, bool stowed, float dist, bool bridge)
        {
            // Client side: passes the server's answer straight to the horn menu.
            HornMenu.Show(hallId, stowed, dist, bridge);
        }

        // Adopt loaded stragglers of a raised hall before it leaves.
        static void AdoptHere(string hallId)
        {
            try
            {
                // Client side, run before a Bring or Stow request leaves. It acts only when the
                // anchor is loaded here, anchored and not stowed.
                var anchor = BindingHorn.FindLoaded(hallId);
                if (anchor == null || !LeviathanAnchor.IsAnchored(anchor)) return;
                var zAnchor = anchor.m_nview != null ? anchor.m_nview.GetZDO() : null;
                if (zAnchor == null || Hall.IsStowed(zAnchor)) return;
                // The adoption is timed for the blackbox line. HallBuild.Counted is reported next
                // to the number that joined.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int n = HallBuild.AdoptLoaded(anchor, false, true);
                sw.Stop();
                Blackbox.Line("adopt-here " + hallId + ": " + n + " joined of " + HallBuild.Counted + ", took " + sw.ElapsedMilliseconds + "ms");
                if (n > 0) Plugin.Log.LogInfo("Hall " + hallId + ": " + n + " piece(s) joined on the way out.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Adopting stragglers here for " + hallId + " failed: " + e); }
        }

        static void OnClaim(long sender, string hallId)
        {
            // The real sender id is passed, while a host's own claim in RequestClaim uses 0.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HallKeys.Claim(hallId, sender);
        }

        internal static void RequestState(string hallId)
        {
            // The host answers itself with sender 0, and its reply is routed through OnState.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { OnState(0L, hallId); return; }
            Send(State, hallId);
        }

        // Bring THIS Leviathan to the given position.
        internal static void RequestBring(string hallId, Vector3 here)
        {
            // The host goes straight to OnAnswer, which adopts stragglers itself. A client first
            // adopts the pieces it has loaded, then sends the request.
            if (ZNet.instance != null && ZNet.instance.IsServer()) OnAnswer(0L, hallId, here, true);
            else
            {
                AdoptHere(hallId);
                Send(Answer, hallId, here, true);
            }
        }

        // "Raise it where it lies".
        internal static void RequestRaiseThere(string hallId, Vector3 here)
        {
            // Unlike RequestBring, this does no local adoption before sending.
            if (ZNet.instance != null && ZNet.instance.IsServer()) OnAnswer(0L, hallId, here, false);
            else Send(Answer, hallId, here, false);
        }

        static void Send(string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            // Always addressed to the server peer. The params array is handed on as the RPC's
            // arguments, so their order must match the types the handler registers.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), method, args);
        }

        internal static void HornLifted(string hallId, Vector3 playerPos)
        {
            // On the host the horn is handled at once with sender 0.
            if (ZNet.instance != null && ZNet.instance.IsServer()) OnHorn(0L, hallId, playerPos);
            else Send(Horn, hallId, playerPos);
        }

        internal static void RequestRecover(string hallId)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) OnRecover(0L, hallId);
            else Send(Recover, hallId);
        }

        internal static void HornLowered(string hallId)
        {
            // The same split as RequestBring: a client adopts the pieces it has loaded before
            // sending Stow.
            if (ZNet.instance != null && ZNet.instance.IsServer()) OnStow(0L, hallId);
            else
            {
                AdoptHere(hallId);
                Send(Stow, hallId);
            }
        }

        internal static void RequestRelocate(string hallId, Vector3 pos)
        {
            // On the host the clearance check and Depart run here, and a refusal is spoken
            // locally. A client sends Relocation, and OnRelocate on the server runs its own checks.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (!Hall.DestinationClear(hallId, pos, out int clashed))
                {
                    Plugin.Log.LogWarning("Refused to move hall " + hallId + ": " + clashed + " piece(s) already there.");
                    BindingHorn.Say("Something is already built there. The leviathan will not come up through it.");
                    return;
                }
                Depart(hallId, pos);
            }
            else if (ZRoutedRpc.instance == null) BindingHorn.Say("Not connected — the horn makes no sound.");
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Relocation, hallId, pos);
        }

        /// <summary>
        /// Postfix on the ZRoutedRpc(bool) constructor, so every new RPC instance, on server and
        /// client alike, gets all handlers. That is why the server handlers guard on IsServer. Each
        /// Register's type arguments must match the arguments the sender passes, in order.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        internal static class RegisterPatch
        {
            static void Postfix(ZRoutedRpc __instance)
            {
                __instance.Register<string, Vector3>(Relocation, OnRelocate);       // client -> server: "move this hall here"
                __instance.Register<string>(Arrived, OnArrived);                 // server -> all: finish the move client-side
                __instance.Register<string>(Leaving, OnLeaving);                 // server -> all: start sinking
                __instance.Register<string>(Refused, OnRefused);                // server -> client: why it didn't move
                __instance.Register<string, Vector3>(Horn, OnHorn);             // client -> server: horn lifted
                __instance.Register<string, bool>(Ask, OnAsk);                  // server -> client: ask what to do about it
                __instance.Register<string, Vector3, bool>(Answer, OnAnswer);   // client -> server: bring it back / raise it where it lies
                __instance.Register<string>(Stow, OnStow);                      // client -> server: that thing you brought up, put it away again
                __instance.Register<string>(Claim, OnClaim);                    // client -> server: claim this hall
                __instance.Register<string>(Settle, OnSettle);                    // server -> all: reseat after sinking
                __instance.Register<string>(Recover, OnRecover);                    // client -> server: forget the keys on this hall (server admin)
                __instance.Register<string>(Report, OnReport);                     // client -> server: report on a hall
                __instance.Register<string>(Reported, OnReported);                  // server -> client: the report
                __instance.Register<string, Vector3>(Pinged, OnPinged);            // server -> all: mark the hall on the map
                __instance.Register<string>(Said, OnSaid);                              // server -> client: say this near your horn
                __instance.Register<string, Vector3>(Span, OnBridge);                  // client -> server: lay or take away a gangway
                __instance.Register<string>(State, OnState);                            // client -> server: is it up or under?
                __instance.Register<string, bool, float, bool>(Stated, OnStated);       // server -> client: up / under, how far, gangway yes/no
                __instance.Register<string, int>(Resync, OnResync);                     // client -> server: my copy sees records wrong
                __instance.Register<string, string>(Edges, OnEdges);                    // client -> server: the hall's measured edges
                Ledger.Register(__instance);   // the server's book of edits — see Ledger.cs
                Plugin.Log.LogInfo("Registered RPCs " + Relocation + ", " + Arrived + ", " + Leaving + ".");
            }
        }
    }
}
