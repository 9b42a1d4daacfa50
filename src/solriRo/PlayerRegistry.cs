/*
 * Keeps a process-wide table of BluOS players in numbered slots. Each slot is held as three
 * parallel lists (client, cached name, cached online flag) that share one index and one lock, and
 * a fourth list stores a target name for each slot. UpdatePlayer inserts or refreshes a client,
 * SetTargetName pins a name to a slot, and ApplyTargetOrder swaps entries so a player whose name
 * matches a slot's target moves to that slot. A second lock guards a map from each player to the
 * group members it reports; UpdateGroup resolves endpoints to registered clients and raises
 * groupChanged when membership differs. Both events are raised after the relevant lock has been
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Crestron.SimplSharp;
using Zenvatix.SimplSharp.BluOS;
 
namespace solriRo
{
	// Global BluOS Players
    static class PlayerRegistry
    {
        #region Fields

        /// <summary>
        /// Combined handler list, changed only through the synchronized add and remove methods
        /// below and copied to a local once per raise.
        /// </summary>
        static EventHandler playersChanged;
        static EventHandler<GroupChangedArgs> groupChanged;
        static CCriticalSection playersLock = new CCriticalSection();
        /// <summary>
        /// players, playerNames and playerOnline are parallel lists, and every append, pad and swap
        /// touches all three at the same index. A slot can hold null after EnsureSlot pads the
        /// lists.
        /// </summary>
        static List<BluOSClient> players = new List<BluOSClient>();
        static List<string> playerNames = new List<string>();
        static List<bool> playerOnline = new List<bool>();
        /// <summary>
        /// Desired player name per slot, matched without regard to case. Its length can differ from
        /// players; EnsureTargetSlot pads it with empty strings, which never match.
        /// </summary>
        static List<string> targetNames = new List<string>();
        static CCriticalSection groupsLock = new CCriticalSection();
        /// <summary>
        /// Keyed by the reporting player. Each value lists the other members resolved from its
        /// endpoints and does not include the player itself.
        /// </summary>
        static Dictionary<BluOSClient, List<BluOSClient>> groups = new Dictionary<BluOSClient, List<BluOSClient>>(); // Subs
        #endregion

        #region Global Delegates
        #region Players

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent subscribe and
        /// unsubscribe calls cannot lose an update to the delegate field.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddPlayersChanged(EventHandler handler)
        {
            playersChanged += handler;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemovePlayersChanged(EventHandler handler)
        {
            playersChanged -= handler;
        }
        #endregion

        #region Subscribed Lists

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddGroupChanged(EventHandler<GroupChangedArgs> handler)
        {
            groupChanged += handler;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveGroupChanged(EventHandler<GroupChangedArgs> handler)
        {
            groupChanged -= handler;
        }
        #endregion
        #endregion

        #region Global BluOSClient Functions

        /// <summary>
        /// Counts only non-null slots. For slots [A, null, B] it returns 2, although the list
        /// length is 3.
        /// </summary>
        public static int CountPlayers()
        {
            try
            {
                playersLock.Enter();
                int count = 0;
                foreach (BluOSClient player in players)
                {
                    if (player != null)
                        count++;
                }
                return count;
            }
            finally
            {
                playersLock.Leave();
            }
        }

        /// <summary>
        /// Reads the client's current name rather than the cached playerNames entry, and returns
        /// empty for an index past the end or for an empty slot.
        /// </summary>
        public static string GetPlayerName(int index)
        {
            try
            {
                playersLock.Enter();
                if (index < players.Count)
                {
                    if (players[index] != null)
                        return players[index].PlayerName;
                    else
                        return string.Empty;
                }
                return string.Empty;
            }
            finally
            {
                playersLock.Leave();
            }
        }

        /// <summary>
        /// Also reads the client directly. An empty slot or an index past the end reports offline.
        /// </summary>
        public static bool IsPlayerOnline(int index)
        {
            try
            {
                playersLock.Enter();
                if (index < players.Count)
                {
                    if (players[index] != null)
                        return !players[index].OfflineState;
                    else
                        return false;
                }
                return false;
            }
            finally
            {
                playersLock.Leave();
            }
        }

        /// <summary>
        /// Example: slots [A, B], SetTargetName(0, "b") swaps the entries to [B, A]. Slot 0 now
        /// holds a different client than before, so players-changed fires. Naming the player
        /// already in the slot changes nothing and raises nothing.
        /// </summary>
        public static void SetTargetName(int index, string name)
        {
            BluOSClient previous = GetPlayer(index);
            try
            {
                playersLock.Enter();
                EnsureTargetSlot(index);
                targetNames[index] = name;
                ApplyTargetOrder(index);
            }
            finally
            {
                playersLock.Leave();
            }
            // A swap changes what the slots hold, so it is raised like any other change.
            if (GetPlayer(index) != previous)
                RaisePlayersChanged();
        }
        /// <summary>
        /// If targetNames has 1 entry and index is 3, three empty strings are appended so that
        /// index 3 exists.
        /// </summary>
        private static void EnsureTargetSlot(int index)
        {
            while (targetNames.Count <= index)
            {
                targetNames.Add(string.Empty);
            }
        }
        /// <summary>
        /// Moves the player named by this slot's target into the slot and sends the current
        /// occupant to the player's old slot, swapping all three lists together. For slots [A, B,
        /// C] with target "c" at slot 0, the result is [C, B, A]. Nothing happens when the target
        /// is empty, names no registered player, or names the player already in the slot.
        /// </summary>
        private static void ApplyTargetOrder(int index)
        {
            EnsureSlot(index);

            int other = IndexOfPlayerNamed(targetNames[index]);
            if (other >= 0 && other != index)
            {
                BluOSClient player = players[index];
                players[index] = players[other];
                players[other] = player;

                string name = playerNames[index];
                playerNames[index] = playerNames[other];
                playerNames[other] = name;

                bool online = playerOnline[index];
                playerOnline[index] = playerOnline[other];
                playerOnline[other] = online;
            }
        }
        /// <summary>
        /// The slot whose target is this name, ignoring case as IndexOfPlayerNamed does; -1 for none.
        /// </summary>
        private static int IndexOfTargetNamed(string name)
        {
            // The empty-name guard keeps a blank name from matching the empty strings that
            // EnsureTargetSlot uses as padding.
            return string.IsNullOrEmpty(name) ? -1 : targetNames.FindIndex(delegate(string target) { return target != null && target.ToLower() == name.ToLower(); });
        }
        /// <summary>
        /// Pads the target list and the three parallel lists to cover index, so the swap in
        /// ApplyTargetOrder can index both slots.
        /// </summary>
        private static void EnsureSlot(int index)
        {
            try
            {
                playersLock.Enter();
                EnsureTargetSlot(index);

                while (players.Count <= index)
                {
                    players.Add(null);
                    playerNames.Add(string.Empty);
                    playerOnline.Add(false);
                }
            }
            finally
            {
                playersLock.Leave();
            }
        }

        /// <summary>
        /// Refreshes a known client or registers a new one, reorders slots by target name, and
        /// raises players-changed only when something was actually updated.
        /// </summary>
        public static void UpdatePlayer(BluOSClient player)
        {
            bool changed = false;
            try
            {
                playersLock.Enter();
                int index = players.IndexOf(player);
                if (index >= 0)
                {
                    // playerOnline stores the negation of OfflineState, so equality here means the
                    // online state has flipped. For example, a stored true with OfflineState now
                    // true counts as a change.
                    if (player.PlayerName != playerNames[index] || player.OfflineState == playerOnline[index])
                    {

                        playerNames[index] = player.PlayerName;
                        playerOnline[index] = !player.OfflineState;
                        ApplyTargetOrder(index);

                        changed = true;
                    }
                }
                else
                {
                    int slot;
                    // Finds the first empty slot. Slot equals players.Count when every slot is
                    // filled, and in that case the new player is appended instead.
                    for (slot = 0; slot < players.Count && players[slot] != null; slot++) { }
                    if (slot == players.Count)
                    {
                        players.Add(player);
                        playerNames.Add(player.PlayerName);
                        playerOnline.Add(!player.OfflineState);
                    }
                    else
                    {
                        players[slot] = player;
                        playerNames[slot] = player.PlayerName;
                        playerOnline[slot] = !player.OfflineState;
                    }
                    // Lets the slot's own target pull its named player in, which can move the new
                    // player straight back out of this slot.
                    ApplyTargetOrder(slot);

                    changed = true;
                }
                // A new or renamed player named as another slot's target moves there.
                int target = changed ? IndexOfTargetNamed(player.PlayerName) : -1;
                // target stays -1 when nothing changed, so a refresh with the same name and online
                // state never reorders the slots.
                if (target >= 0)
                    ApplyTargetOrder(target);
            }
            finally
            {
                playersLock.Leave();
            }
            // Raised after the lock is released, so handlers do not run while the player table is
            // locked.
            if (changed)
                RaisePlayersChanged();
        }

        private static void RaisePlayersChanged()
        {
            // Copying to a local means the null check and the call use the same delegate, even if
            // a handler is removed between the two.
            EventHandler handler = playersChanged;
            if (handler != null)
                handler.Invoke(null, EventArgs.Empty);
        }

        // Returns a list of BluOSClients from a list of player endpoints
        private static List<BluOSClient> ClientsFromEndpoints(List<PlayerEndpoint> endpoints)
        {
            // Each endpoint maps to the first registered client whose address string and port both
            // match. Endpoints with no match are skipped, so the result can be shorter than the
            // input.
            List<BluOSClient> result = new List<BluOSClient>();
            try
            {
                playersLock.Enter();
                foreach (PlayerEndpoint endpoint in endpoints)
                {
                    foreach (BluOSClient client in players)
                    {
                        if (client != null && client.HostIpAddress.ToString() == endpoint.Address() && client.HostPort == endpoint.Port())
                        {
                            result.Add(client);
                            break;
                        }
                    }
                }
            }
            finally
            {
                playersLock.Leave();
            }
            return result;
        }

        // Returns a list of Index from a list of BluOSClients
        private static List<int> IndexesOfClients(List<BluOSClient> clients)
        {
            // A client that is no longer registered yields -1 at its position, so the result
            // always keeps the same order and length as the input.
            List<int> result = new List<int>();
            try
            {
                playersLock.Enter();
                foreach (BluOSClient client in clients)
                {
                    result.Add(players.IndexOf(client));
                }
            }
            finally
            {
                playersLock.Leave();
            }
            return result;
        }

        // Returns a BluOSClient based on IP/Name and port
        public static BluOSClient FindPlayer(bool byAddress, string value, ushort port)
        {
            // Port must match in both modes. The address comparison uses the IP's string form, and
            // the name comparison is exact and case-sensitive, unlike IndexOfPlayerNamed. The
            // first match wins, and null means no match.
            try
            {
                playersLock.Enter();
                int index;
                for (index = 0; index < players.Count; index++)
                {
                    if (players[index] != null && players[index].HostPort == port)
                    {
                        if ((byAddress ? players[index].HostIpAddress.ToString() == value : players[index].PlayerName == value))
                        {
                            return players[index];
                        }
                    }
                }
            }
            finally
            {
                playersLock.Leave();
            }
            return null;
        }

        // Gets a BluOSClient by index from the player list
        public static BluOSClient GetPlayer(int index)
        {
            // Returns null both for an index past the end and for an empty slot.
            try
            {
                playersLock.Enter();
                if (index < players.Count)
                    return players[index];
            }
            finally
            {
                playersLock.Leave();
            }
            return null;
        }

        // Gets a player index by the player name
        public static int IndexOfPlayerNamed(string name)
        {
            // Case-insensitive, and returns the first matching slot. An empty name or no match
            // gives -1.
            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    playersLock.Enter();
                    BluOSClient match = players.FirstOrDefault(delegate(BluOSClient o) { return o != null && o.PlayerName != null && o.PlayerName.ToLower() == name.ToLower(); });
                    if (match != null)
                        return players.IndexOf(match);
                }
                finally
                {
                    playersLock.Leave();
                }
            }
            return -1;
        }
        #endregion

        #region Global Subscription Functions
        // Called from player object and update the global subscription list
        public static void UpdateGroup(BluOSClient player, string name, List<PlayerEndpoint> endpoints)
        {
            // members and indexes stay null on the removal path, and handlers receive them that
            // way.
            List<BluOSClient> members = null;
            bool changed = false;
            List<int> indexes = null;
            // An empty endpoint list means the player no longer leads a group. The event fires
            // only if the player had a stored entry.
            if (endpoints == null || endpoints.Count == 0)
            {
                try
                {
                    groupsLock.Enter();
                    if (groups.ContainsKey(player))
                    {
                        groups.Remove(player);
                        changed = true;
                    }
                }
                finally
                {
                    groupsLock.Leave();
                }
            }
            else
            {
                members = ClientsFromEndpoints(endpoints);
                // The player is appended after its members, so for members in slots 2 and 3 and
                // the player in slot 0, indexes becomes [2, 3, 0].
                List<BluOSClient> all = new List<BluOSClient>(members);
                    all.Add(player);
                indexes = IndexesOfClients(all);

                try
                {
                    groupsLock.Enter();
                    if (!groups.ContainsKey(player))
                    {
                        groups.Add(player, members);
                        changed = true;
                    }
                    else
                    {
                        List<BluOSClient> previous = groups[player];
                        // A change means either a different count or a previous member that is now
                        // missing. The same set in a different order counts as unchanged, and the
                        // stored order is kept.
                        if (previous.Count != members.Count)
                        {
                            groups[player] = members;
                            changed = true;
                        }
                        else
                        {
                            foreach (BluOSClient member in previous)
                            {
                                if (!members.Contains(member))
                                {
                                    groups[player] = members;
                                    changed = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    groupsLock.Leave();
                }
            }
            if (changed)
            {
                // Raised after groupsLock is released, with the reporting player passed as the
                // sender.
                EventHandler<GroupChangedArgs> handler = groupChanged;
                if (handler != null)
                {
                    GroupChangedArgs args = new GroupChangedArgs();
                    args.SetGroupName(name);
                    args.SetMembers(members);
                    args.SetMemberIndexes(indexes);
                    handler(player, args);
                }
            }
        }

        /// <summary>
        /// Carries the group name, the resolved members (not including the sender) and their slot
        /// indexes followed by the sender's own slot index. Members and indexes are null when a
        /// group is removed.
        /// </summary>
        public sealed class GroupChangedArgs : EventArgs
        {
            string groupName;
            List<BluOSClient> members;
            List<int> memberIndexes;
            public GroupChangedArgs()
            {
            }

            // Name
            public string GetGroupName() { return groupName; }
            public void SetGroupName(string name) { groupName = name; }

            // Players
            public List<BluOSClient> GetMembers() { return members; }
            public void SetMembers(List<BluOSClient> players) { members = players; }

            // Indexes
            public List<int> GetMemberIndexes() { return memberIndexes; }
            public void SetMemberIndexes(List<int> indexes) { memberIndexes = indexes; }
        }
        #endregion

    }
}
