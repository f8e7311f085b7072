// Stand-in for the game's networking layer (SNetwork): the lobby, its players and player events.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SNetwork
{
    public static class SNet
    {
        public static SNet_Lobby Lobby { get; set; }
        public static SNet_Player LocalPlayer { get; set; }
    }

    public class SNet_Lobby
    {
        public List<SNet_Player> Players { get; } = new List<SNet_Player>();
    }

    public class SNet_Player
    {
        public bool IsLocal { get; set; }
        public int CharacterIndex { get; set; }
    }

    public enum SNet_PlayerEvent
    {
        InSessionHubSynced
    }

    public enum SNet_PlayerEventReason
    {
        None
    }

    public static class SNet_GlobalManager
    {
        /// <summary>
        /// Raised by the game when a player's session state changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPlayerEvent(SNet_Player player, SNet_PlayerEvent playerEvent, SNet_PlayerEventReason reason)
        {
        }
    }
}
