using System;
using UnityEngine;
using HarmonyLib;

namespace LeviathanHall
{
    /// <summary>
    /// Moving a hall is a server thing: only the server may create ZDOs. The
    /// asking client just sends the point its aim found, and we check it again at
    /// this end rather than trusting the number.
    /// </summary>
    internal static class HallRpc
    {
        /// <summary>
        /// These strings are the wire names of the RPCs. The sender and the registered handler must
        /// use the same string, or the call never arrives.
        /// </summary>
        private const string Relocation = "LH_RelocateHall";
        private const string Arrived = "LH_HallSurfaced";
        private const string Leaving = "LH_HallSubmerging";
        private const string Refused = "LH_HallRefused";
        private const string Horn  = "LH_HornEquipped";
        private const string Ask   = "LH_AskBring";
        private const string Answer = "LH_Answer";
        private const string Stow  = "LH_Stow";
        private const string Claim = "LH_Claim";

        /// <summary>
        /// The patch runs after every ZRoutedRpc constructor, so each new routed-RPC instance gets
        /// these handlers before anything is sent through it.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        internal static class RegisterPatch
        {
            private static void Postfix(ZRoutedRpc __instance)
            {
                // The type arguments must match the arguments the sender passes, in order. For
                // example, Answer is registered as (string, Vector3, bool) and is sent as hallId,
                // here, true/false.
                __instance.Register<string, Vector3>(Relocation, OnRelocate);
                __instance.Register<string>(Arrived, OnArrived);
                __instance.Register<string>(Leaving, OnLeaving);
                __instance.Register<string>(Refused, OnRefused);
                __instance.Register<string, Vector3>(Horn, OnHorn);
                __instance.Register<string>(Ask, OnAsk);
                __instance.Register<string, Vector3, bool>(Answer, OnAnswer);
                __instance.Register<string>(Stow, OnStow);
                __instance.Register<string>(Claim, OnClaim);
                Plugin.Log.LogInfo($"Registered RPCs {Relocation}, {Arrived}, {Leaving}.");
            }
        }

        private static void OnRelocate(long sender, string hallId, Vector3 pos)
        {
            // Clients ignore this call. Only the server checks ownership and moves the hall.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // The horn is yours, not the pad's. Someone else's still works, but
            // it no longer moves your hall, and anyone can claim a hall that has
            // not been claimed yet.
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, "That leviathan does not answer to you.");
                return;
            }

            // The point came from the client, so it is checked again here before anything moves.
            if (!Hall.DestinationClear(hallId, pos, out int blocked))
            {
                Plugin.Log.LogWarning($"Refused to move hall {hallId}: {blocked} piece(s) already at {pos}.");
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused,
                        "Something is already built there. The leviathan will not come up through it.");
                return;
            }

            Depart(hallId, pos, sender);
        }

        private static void OnArrived(long sender, string hallId)
        {
            // Without this check, any peer could make every client start the surfacing effect.
            if (!FromServer(sender)) return;
            Surfacing.Begin(hallId, raising: false);

            // The piece layer is built under the hull once the hull has come up.
            float after = (Plugin.RiseSeconds is { } r ? r.Value : 9f) + 0.5f;
            Scheduler.After(after, () =>
            {
                // The build is centred on this process's own player, so a process without a local
                // player skips it.
                var local = Player.m_localPlayer;
                if (local == null) return;
                Hall.EnsureBuilt(hallId, local.transform.position, 120f);
            });

            AfterArrival(hallId);
        }

        private static void OnLeaving(long sender, string hallId)
        {
            if (!FromServer(sender)) return;
            Surfacing.Begin(hallId, raising: true);
        }

        /// <summary>The server said no, and says why. Reach the player who asked.</summary>
        private static void OnRefused(long sender, string why)
        {
            if (!FromServer(sender)) return;
            BindingHorn.Say(why);
        }

        /// <summary>These calls are only ever sent by the server.</summary>
        private static bool FromServer(long sender)
        {
            // The sender counts as the server only when it is the server's peer id. With no
            // routed-RPC instance, nothing counts as the server.
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        // Where a reply goes: sender 0 is this host itself, and target 0 would reach every peer.
        private static long Back(long sender) => sender == 0 ? ZNet.GetUID() : sender;

        /// <summary>
        /// Do not take the leviathan away from someone who is standing on it.
        /// True means the call was refused and the caller may go no further.
        /// </summary>
        private static bool SomeoneWouldBeStranded(string hallId, long sender)
        {
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return false;
            var members = Hall.Members(hallId, host.m_uid);
            // Only players block a move. Tamed creatures are counted but not used here, unlike in
            // OnStow.
            Hall.AnyoneAboard(members, host.GetPosition(), out int ashore, out int creatures);
            if (ashore <= 0) return false;

            Plugin.Log.LogInfo($"Refused to move hall {hallId.Substring(0, 8)}: {ashore} player(s) aboard.");
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused,
                    ashore == 1
                        ? "Someone is standing on it. It will not leave without them."
                        : $"{ashore} people are standing on it. It will not leave without them.");
            return true;
        }

        /// <summary>Server only. Submerges, then moves, after a deliberate hold.</summary>
        private static void Depart(string hallId, Vector3 pos, long sender = 0)
        {
            // The aboard check runs before the sink starts, so a refused move sends no Leaving
            // broadcast at all.
            if (SomeoneWouldBeStranded(hallId, sender)) return;

            float sinkFor = Plugin.SinkSeconds is { } s ? s.Value : 4f;
            // A zero or negative sink time skips the Leaving broadcast and moves at once.
            if (sinkFor <= 0f)
            {
                Move(hallId, pos);     // no departure effect: nothing is watching it go
            }
            else
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Leaving, hallId);
                // hallId and pos are captured now. The move uses them when the delay ends.
                Scheduler.After(sinkFor, () => Move(hallId, pos));
            }
        }

        /// <summary>
        /// Announces the arrival, moves the hall, and announces it once more a
        /// moment later so that late copies also see it surface.
        /// </summary>
        private static void Move(string hallId, Vector3 pos)
        {
            // The first announcement goes out before Relocate, so clients already present start
            // the rise with the move.
            Announce(hallId);
            // A negative result from Relocate stops here, and the second announcement is never
            // sent.
            if (Hall.Relocate(hallId, pos) < 0) return;
            Scheduler.After(0.1f, () => Announce(hallId));
        }

        /// <summary>Checks the hall twice after it has come up, once early and once late.</summary>
        private static void AfterArrival(string hallId)
        {
            // The two checks run 3 s and 12 s after this call, not one after the other.
            Resettle(hallId, 3f);
            Resettle(hallId, 12f);
        }

        private static void Resettle(string hallId, float delay)
        {
            Scheduler.After(delay, () => HallIntegrity.CheckNow(hallId));
        }

        private static void Announce(string hallId)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Arrived, hallId);
        }

        private static void OnHorn(long sender, string hallId, Vector3 playerPos)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "That leviathan does not answer to you.");
                return;
            }
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return;

            bool stowed = Hall.IsStowed(host);

            var near = Plugin.NearEnough != null ? Plugin.NearEnough.Value : 60f;
            // The y of the hall is set to the player's height, so only horizontal distance counts.
            // With near = 60, a player 50 m across is "at it" at any height.
            var pillarXZ = host.GetPosition(); pillarXZ.y = playerPos.y;
            bool atIt    = Vector3.Distance(pillarXZ, playerPos) <= near;

            // A stowed hall with the player beside it comes up where it lies, with no question
            // asked.
            if (stowed && atIt) { RaiseInPlace(hallId); return; }

            // Leave a live leviathan where you found it.
            if (!stowed && atIt) return;

            // Either way, ask first. A leviathan that comes up at the sound of a
            // horn on the wrong piece of coast is worse than one that stayed down.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Ask, hallId);
        }

        /// <summary>The horn asks before it moves the leviathan.</summary>
        private static void OnAsk(long sender, string hallId)
        {
            if (!FromServer(sender)) return;
            var local = Player.m_localPlayer;
            if (local == null) return;
            // The position is taken when the prompt opens. Both answers send this point, not where
            // the player stands when they choose.
            Vector3 here = local.transform.position;

            BindingHorn.Confirm("Sound the horn?",
                "Yes — bring the leviathan here.\nNo — leave it where it rests.",
                () => Send(Answer, hallId, here, true),
                () => Send(Answer, hallId, here, false));
        }

        private static void OnAnswer(long sender, string hallId, Vector3 pos, bool bring)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Ownership is checked again on the answer, because the answer is a separate call from
            // any peer.
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, "That leviathan does not answer to you.");
                return;
            }

            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return;

            // Not brought: a hall under the water is raised where it lies, and
            // nothing else happens.
            if (!bring)
            {
                // Answering No for a live hall does nothing.
                if (Hall.IsStowed(host)) RaiseInPlace(hallId);
                return;
            }

            // The facing passed here is always world forward, so on a ring the spot nearest +z
            // wins.
            if (!Ocean.TryFindSpot(pos, Vector3.forward, hallId, out Vector3 spot, out string why))
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused, why);
                return;
            }

            // Refuse to surface through somebody's build.
            if (!Hall.DestinationClear(hallId, spot, out int blocked))
            {
                Plugin.Log.LogWarning($"Refused to move hall {hallId}: {blocked} piece(s) already there.");
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Refused,
                        "Something is already built there. The leviathan will not come up through it.");
                return;
            }

            // A stowed hall skips Depart: no Leaving broadcast, no sink delay and no aboard check.
            if (Hall.IsStowed(host))
            {
                // A stowed hall comes up at the new spot directly.
                Announce(hallId);
                Hall.Surface(hallId, spot);
                AfterArrival(hallId);
                return;
            }

            Depart(hallId, spot, sender);
        }

        /// <summary>Server only. Brings a stowed hall up where it lies.</summary>
        private static void RaiseInPlace(string hallId)
        {
            Announce(hallId);
            Hall.Surface(hallId);
            AfterArrival(hallId);
        }

        /// <summary>Dropping the horn lowers it, unless you asked for that off.</summary>
        private static void OnStow(long sender, string hallId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!HallKeys.MayCommand(hallId, sender))
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, "That leviathan does not answer to you.");
                return;
            }

            ZDO host = Hall.FindHostZdo(hallId);
            // An unknown hall, or one already under, returns without any message.
            if (host == null || Hall.IsStowed(host)) return;

            // Refuse rather than take a leviathan down with people on it.
            var members = Hall.Members(hallId, host.m_uid);
            if (Hall.AnyoneAboard(members, host.GetPosition(), out int ashore, out int creatures)
                && !(Plugin.StowWithLivingAboard != null && Plugin.StowWithLivingAboard.Value))
            {
                // Example: 2 players and 1 creature give "2 of you and 1 tamed creature(s) are".
                // One player alone gives "you are".
                string names = ashore > 0 && creatures > 0
                    ? $"{ashore} of you and {creatures} tamed creature(s) are"
                    : ashore > 0 ? (ashore == 1 ? "you are" : $"{ashore} of you are")
                                 : $"{creatures} tamed creature(s) are";

                Plugin.Log.LogInfo($"Refused to stow hall {hallId.Substring(0, 8)}: " +
                                   $"{ashore} player(s), {creatures} creature(s) aboard.");
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(Back(sender), Refused, $"It will not go under while {names} standing on it.");
                return;
            }

            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Leaving, hallId);

            float sinkFor = Plugin.SinkSeconds is { } s ? s.Value : 4f;
            // Submerge runs after the same SinkSeconds delay that the Leaving effect uses on the
            // clients.
            Scheduler.After(sinkFor, () => Hall.Submerge(hallId));
        }

        private static void Send(string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            // args is passed straight on as the params array, so the server receives each element
            // as its own parameter, in order.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), method, args);
        }

        /// <summary>Anyone may pick up a hall nobody has picked up. After that it is yours.</summary>
        private static void OnClaim(long sender, string hallId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HallKeys.Claim(hallId, sender);
        }

        /// <summary>Ask for this hall without using it: the first of two presses, at a bare shaft.</summary>
        internal static void RequestClaim(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // On the server the claim is made as peer 0. That is the same id HornLifted and
                // HornLowered pass when they call the handlers directly.
                HallKeys.Claim(hallId, 0);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Claim, hallId);
        }

        /// <summary>
        /// Apply locally if we are the server, otherwise send it to the server.
        /// </summary>
        internal static void RequestRelocate(string hallId, Vector3 pos)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The host has no round trip, so a refusal goes straight to BindingHorn.Say
                // instead of through Refused.
                if (!Hall.DestinationClear(hallId, pos, out int blocked))
                {
                    Plugin.Log.LogWarning($"Refused to move hall {hallId}: {blocked} piece(s) already there.");
                    BindingHorn.Say("Something is already built there. The leviathan will not come up through it.");
                    return;
                }
                Depart(hallId, pos);
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                // With no routed-RPC instance there is nothing to send to, so the player is told
                // instead.
                BindingHorn.Say("Not connected — the horn makes no sound.");
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Relocation, hallId, pos);
        }

        internal static void HornLifted(string hallId, Vector3 playerPos)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                OnHorn(0, hallId, playerPos);
            else
                Send(Horn, hallId, playerPos);
        }

        // Unequipping is only a request; the server decides whether the hall goes under.
        internal static void HornLowered(string hallId)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                OnStow(0, hallId);
            else
                Send(Stow, hallId);
        }
    }
}
