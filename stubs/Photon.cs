/*
 * Stand-in for the network (Il2CppPhoton.Realtime, Il2CppExitGames.Client.Photon): one room that
 * logs and caches the events raised in it and hands incoming ones to the mods that registered.
 */
using System.Collections.Generic;
using Il2CppExitGames.Client.Photon;
using RumbleModdingAPI.RMAPI.Utilities;

namespace Il2CppPhoton.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }
    public enum EventCaching { DoNotCache, AddToRoomCache }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    public static class Room
    {
        public static bool isHost = true;
        public static readonly List<string> log = new List<string>();
        public static readonly List<List<Il2CppSystem.Object>> cache = new List<List<Il2CppSystem.Object>>();
        static readonly List<RumbleMod> listeners = new List<RumbleMod>();

        internal static void Register(RumbleMod mod)
        {
            if (!listeners.Contains(mod)) listeners.Add(mod);
        }

        internal static void Raise(List<Il2CppSystem.Object> content, RaiseEventOptions options, SendOptions sendOptions)
        {
            log.Add($"raised [{string.Join(", ", content)}] to {options.Receivers}, {options.CachingOption}, reliable {sendOptions.Reliability}");
            // Only stored here; Photon also sends cached events to players who join the room
            // later.
            if (options.CachingOption == EventCaching.AddToRoomCache) cache.Add(content);
        }

        public static void Deliver(List<Il2CppSystem.Object> content)
        {
            foreach (RumbleMod mod in listeners) mod.OnEvent(content);
        }
    }
}

namespace Il2CppExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
