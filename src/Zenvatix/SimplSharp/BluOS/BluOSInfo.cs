/*
 * Exposes the player registry to S+ as a player count, a name and online state per index, and a
 * way to give a slot a target name. Initialise subscribes to registry player changes and then
 * reports the current count once, so the callback should be set before Initialise is called.
 */
using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using solriRo;

namespace Zenvatix.SimplSharp.BluOS
{
    public class BluOSInfo
    {
        /// <summary>
        /// Callback that receives the current player count.
        /// </summary>
        public delegate void SPlusIntegerDelegate(ushort arg);
        SPlusIntegerDelegate updateSystemInformation;

        // Constructor
        public BluOSInfo()
        {
        }

        public SPlusIntegerDelegate UpdateSystemInformation
        {
            get
            {
                return updateSystemInformation;
            }
            set
            {
                updateSystemInformation = value;
            }
        }

        public void Initialise()
        {
            PlayerRegistry.AddPlayersChanged(new EventHandler(OnListUpdated));

            // Called at once so S+ gets the count without waiting for a registry change.
            OnListUpdated(null, EventArgs.Empty);
        }

        public ushort PlayerCount
        {
            get
            {
                return (ushort)PlayerRegistry.CountPlayers();
            }
        }

        public SimplSharpString GetPlayerNameByIndex(ushort idx)
        {
            return new SimplSharpString(PlayerRegistry.GetPlayerName(idx));
        }

        public ushort GetPlayerOnlineStateByIndex(ushort idx)
        {
            // Returned as 1 or 0, since S+ has no boolean type.
            return (ushort)(PlayerRegistry.IsPlayerOnline(idx) ? 1 : 0);
        }

        public void IdentifySlotByName(ushort idx, SimplSharpString playerName)
        {
 	        // The index is widened to int for the registry call.
 	        PlayerRegistry.SetTargetName((int)idx, playerName.ToString());
        }

        void OnListUpdated(object sender, EventArgs e)
        {
            SPlusIntegerDelegate d = UpdateSystemInformation;
            if (d != null)
            {
                d((ushort)PlayerRegistry.CountPlayers());
            }
        }
    }
}
