/*
 * Connects the client to a player, either directly by IP address or through discovery by name, and
 * turns each device state update into S+ callbacks and CRPC properties. ApplyDeviceState reads the
 * update's change flags, handles only the flagged parts, then sends all queued property changes in
 * one StateChanged event. While the player is playing or streaming, a one-second timer advances a
 * local position for S+, capped at the last known track length, and each Position update resets
 * that count. The Direct functions send commands straight to the player API without touching local
 * state, and the list sections raise events for the play queue, presets and browseable services.
 */
using System;
using System.Linq;

using Crestron.SimplSharp;
using Zenvatix.SimplSharp.BluOS;

using Crestron.CRPC.Common;

using solriRo;

namespace Zenvatix.SimplSharp.BluOS
{
    /// <summary>
    /// S+ facing part of the BluOS client: player connection, state updates and direct control functions.
    /// </summary>
    public partial class BluOSClient
    {
        /// <summary>
        /// The zone is kept so the discovery callback, which arrives later, connects with the same
        /// zone.
        /// </summary>
        private ushort _Zone;
        /// <summary>
        /// Latest state from ApplyDeviceState; it is null until the first update, and Shuffle and
        /// Repeat read it.
        /// </summary>
        private BluOsDeviceState _State;
        private CTimer _ElapsedTimer;
        /// <summary>
        /// Position in seconds pushed to S+ by the timer; each Position update sets it from the
        /// player's value.
        /// </summary>
        private ushort _ElapsedTimeMark;
        /// <summary>
        /// Upper bound for the ticking position, none while 0, and for Ffwd. It stays 0 until a
        /// state update with the Length flag arrives.
        /// </summary>
        private ushort _TrackTime;

        #region S+ DLL exposed functions
        /// <summary>
        /// Connect directly when given an IP address, otherwise register for discovery of the named player
        /// </summary>
        /// <param name="nameOrIp"></param>
        /// <param name="zone"></param>
        private void ConnectToPlayer(string nameOrIp, ushort zone)
        {
            _Zone = zone;

            try
            {
                // Parse throws for anything that is not an address literal, and the catch then
                // treats the string as a player name to discover.
                IPAddress address = IPAddress.Parse(nameOrIp);
                _BluOSApi.Connect(this, nameOrIp, address, _Zone);
            }
            catch
            {
                this.LogMessage(LogLevel.Notice, "BluOS Registering for discovery: {0} (Zone {1})", nameOrIp, zone);
                // OnPlayerDiscovered is called later with the found device, and it connects using
                // the stored zone.
                BluOsDiscovery.Subscribe(this, nameOrIp, new ItemCallback(this.OnPlayerDiscovered));
            }
        }

        /// <summary>
        /// Print the discovered players to the console
        /// </summary>
        public void ListDiscoveredDevices()
        {
            BluOsDiscovery.PrintDeviceReport();
        }

        /// <summary>
        /// Connect to a player found by discovery
        /// </summary>
        /// <param name="info"></param>
        private void OnPlayerDiscovered(DeviceInfo info)
        {
            _BluOSApi.Connect(this, info.GetName(), info.GetHostAddress(), _Zone);
        }

        /// <summary>
        /// Apply a device state update
        /// </summary>
        /// <param name="state"></param>
        internal void ApplyDeviceState(BluOsDeviceState state)
        {
            // Stored before any flag is handled, so later Shuffle and Repeat calls use this
            // update.
            _State = state;

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.State) != 0)
            {
                // Only Play and Stream run the timer. Connect is still reported as "playing"
                // below.
                if (state.GetPlayerState() == BluOsDeviceState.PlayerState.Play || state.GetPlayerState() == BluOsDeviceState.PlayerState.Stream)
                {
                    // StartElapsedTimer restarts the one-second period on every State update while
                    // playing or streaming.
                    StartElapsedTimer();
                }
                else
                {
                    StopElapsedTimer();
                }

                if (this.UpdateDeviceState != null)
                {
                    // S+ gets the raw enum number, while the CRPC PlayerState gets the text from
                    // ParsePlayerState.
                    this.UpdateDeviceState((ushort)state.GetPlayerState());
                }
                this.PlayerState = this.ParsePlayerState(state.GetPlayerState());

            }

            // A single Volume flag feeds three callbacks: level, dB level and fixed-volume flag,
            // each sent only if S+ has assigned it.
            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Volume) != 0
                && this.UpdateDeviceVolume != null)
            {
                this.UpdateDeviceVolume(state.GetVolume());
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Volume) != 0
                && this.UpdateDeviceVolumeDb != null)
            {
                this.UpdateDeviceVolumeDb((ushort)state.GetDbLevel());
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Volume) != 0
                && this.UpdateDeviceVolumeFixed != null)
            {
                this.UpdateDeviceVolumeFixed((ushort)(state.IsVolumeFixed() ? 1 : 0));
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Mute) != 0
                && this.UpdateDeviceMute != null)
            {
                this.UpdateDeviceMute((ushort)(state.IsMuted() ? 1 : 0));
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Repeat) != 0)
            {
                if (this.UpdateDeviceRepeat != null)
                {
                    this.UpdateDeviceRepeat((ushort)state.GetRepeatMode());
                }
                this.RepeatState = this.ParseRepeatState(state.GetRepeatMode());
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Shuffle) != 0)
            {
                if (this.UpdateDeviceShuffle != null)
                {
                    this.UpdateDeviceShuffle((ushort)(state.IsShuffled() ? 1 : 0));
                }
                this.ShuffleState = this.ParseShuffleState(state.IsShuffled());
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Position) != 0)
            {
                // The timer base is taken from the player's position, so the local count restarts
                // from the reported value.
                _ElapsedTimeMark = state.GetElapsedSeconds();
                if (this.UpdateDevicePosition != null)
                {
                    this.UpdateDevicePosition(state.GetElapsedSeconds());
                }
                // ElapsedSec also restamps its own wall-clock base for CRPC readers.
                this.ElapsedSec = state.GetElapsedSeconds();
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Length) != 0)
            {
                // _TrackTime becomes the timer's cap, and the TrackSec setter zeroes ElapsedSec if
                // the length changed.
                _TrackTime = state.GetTotalSeconds();
                if (this.UpdateDeviceLength != null)
                {
                    this.UpdateDeviceLength(state.GetTotalSeconds());
                }
                this.TrackSec = state.GetTotalSeconds();
            }

            // Each line goes to S+ only when its own flag is set.
            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Line1) != 0)
            {
                if (this.UpdateDeviceLine1 != null)
                {
                    this.UpdateDeviceLine1(new SimplSharpString(state.GetTitleLine1()));
                }
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Line2) != 0)
            {
                if (this.UpdateDeviceLine2 != null)
                {
                    this.UpdateDeviceLine2(new SimplSharpString(state.GetTitleLine2()));
                }
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Line3) != 0)
            {
                if (this.UpdateDeviceLine3 != null)
                {
                    this.UpdateDeviceLine3(new SimplSharpString(state.GetTitleLine3()));
                }
            }

            // Any of the three line flags rebuilds TextLines from all three current lines; the
            // TextLines setter ignores this while offline.
            if ((state.GetChangeFlags() & (BluOsDeviceState.ChangeFlags.Line1
                                    | BluOsDeviceState.ChangeFlags.Line2
                                    | BluOsDeviceState.ChangeFlags.Line3)) != 0)
            {
                TextLines = new string[3] { state.GetTitleLine1(), state.GetTitleLine2(), state.GetTitleLine3() };
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.ImageUrl) != 0)
            {
                if (this.UpdateDeviceUrl != null)
                {
                    this.UpdateDeviceUrl(new SimplSharpString(state.GetImageUrl()));
                }
                this.AlbumArtUrl = state.GetImageUrl();

            }

            // Each player capability flag maps to one action name, and Play, Pause, GetMenu and
            // LaunchExt are never changed here. Example: an update whose action flags lack CanSeek
            // removes Seek from ActionsAvailable.
            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Actions) != 0)
            {
                this._UpdateActions("Shuffle", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.CanShuffle) != 0);
                this._UpdateActions("Repeat", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.CanRepeat) != 0);
                this._UpdateActions("PreviousTrack", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.BackSong) != 0);
                this._UpdateActions("NextTrack", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.SkipSong) != 0);
                this._UpdateActions("Seek", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.CanSeek) != 0);
                this._UpdateActions("ThumbsUp", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.LoveSong) != 0);
                this._UpdateActions("ThumbsDown", (state.GetActionFlags() & BluOsDeviceState.ActionFlags.BanSong) != 0);
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Rating) != 0)
            {
                this.SetRating(state.GetActionState());
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.PlayQueue) != 0)
            {
                LogMessage(LogLevel.Debug, "DeviceState: PlayQueue has changed");
                this.playQueue.Reload();
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Presets) != 0)
            {
                LogMessage(LogLevel.Debug, "DeviceState: Preset has changed - according to ");
                this.presets.Refresh();
            }

            if ((state.GetChangeFlags() & BluOsDeviceState.ChangeFlags.Services) != 0)
            {
                this.browse.Refresh();
            }


            // One StateChanged event carries every property queued by the blocks above.
            this.FireStateChangedEvent();
        }

        /// <summary>
        /// Apply device information
        /// </summary>
        /// <param name="moduleInfo"></param>
        internal void ApplyDeviceInfo(BluOsDeviceInformation moduleInfo)
        {
            // Name and icon are sent in their own StateChanged event before S+ is signalled.
            this.PlayerName = moduleInfo.Name();
            this.PlayerIconURL = moduleInfo.IconUrl();
            this.FireStateChangedEvent();

            if (UpdateDeviceInfo != null)
            {
                // The argument is always 0; only the call itself tells S+ that new device
                // information arrived.
                UpdateDeviceInfo(0);
            }

            // Register the player and its group members
            PlayerRegistry.UpdatePlayer(this);

            // Group and slave members come from the same device information.
            PlayerRegistry.UpdateGroup(this, moduleInfo.Group(), moduleInfo.Slaves());
        }

        /// <summary>
        /// Start a timer for elapsed time, ticking once a second
        /// </summary>
        private void StartElapsedTimer()
        {
            if (null == _ElapsedTimer)
            {
                // Created on first use with a one-second due time and period.
                _ElapsedTimer = new CTimer(ElapsedTimerCb, null, 1000, 1000);
            }
            // Reset restarts the period, so the next tick comes a full second after this state
            // update.
            _ElapsedTimer.Reset(1000, 1000);
        }

        /// <summary>
        /// Stops the elapsed timer ticking
        /// </summary>
        private void StopElapsedTimer()
        {
            if (null != _ElapsedTimer)
            {
                // Nothing happens if the timer was never created; the timer object is kept for the
                // next start.
                _ElapsedTimer.Stop();
            }
        }

        /// <summary>
        /// Advances the local elapsed time by one second, limited to the track length
        /// </summary>
        /// <param name="o">ignore</param>
        private void ElapsedTimerCb(object o)
        {
            // Capped at the track length. Example: 179 on a 180 s track gives 180, and it then
            // stays at 180. With no length known, as on a stream, it counts on uncapped.
            _ElapsedTimeMark = (ushort)(_TrackTime == 0 ? _ElapsedTimeMark + 1 : Math.Min(_ElapsedTimeMark + 1, _TrackTime));

            // Only S+ receives the ticking position, because ElapsedSec extrapolates on its own
            // from its timestamp. When counting uncapped, the ushort cast turns 65535 + 1 into 0.
            if (this.UpdateDevicePosition != null)
            {
                this.UpdateDevicePosition(_ElapsedTimeMark);
            }
        }
        #endregion

        #region S+ Digital Function Calls
        /// <summary>
        /// 
        /// </summary>
        public void DirectPlay()
        {
            // The Direct functions ignore the player API's result and leave local state to the
            // next device update.
            this._BluOSApi.Play();
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectPause()
        {
            this._BluOSApi.Pause();
        }

        /// <summary>
        /// 
        /// </summary>
        [Obsolete("This leaves the player in a difficult position")]
        public void DirectStop()
        {
            this._BluOSApi.Stop();
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectSkipBack()
        {
            this._BluOSApi.PreviousTrack();
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectSkipFwd()
        {
            this._BluOSApi.NextTrack();
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectRepeat(ushort state)
        {
            // The S+ value is cast to the repeat enum as is, so S+ must send the enum's own
            // numbers, not the 0 to 2 scale ParseRepeatState reports.
            this._BluOSApi.SetRepeat((BluOsDeviceState.RepeatMode)state);
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectShuffle(ushort state)
        {
            // Only 1 turns shuffle on; 0, 2 or any other value turns it off.
            this._BluOSApi.SetShuffle(state == 1);
        }

        /// <summary>
        /// 
        /// </summary>
        public void DirectMute(ushort state)
        {
            // Only 1 mutes; any other value unmutes.
            this._BluOSApi.SetMute(state == 1);
        }

        #region Directly toggle these if the states have not been established yet.


        /// <summary>
        /// Attempts to set the volume using a discrete "level" argument.
        /// </summary>
        /// <param name="level">Level of 0-65535, scaled to 0-100</param>
        public void DirectVolume(ushort level)
        {
            // Integer math truncates: 65535 gives 100, 32767 gives 49 and 655 gives 0. The
            // product, at most 6,553,500, fits in an int.
            this._BluOSApi.SetVolume(level * 100 / 65535);
        }
        #endregion

        /// <summary>
        /// Parse a play state response
        /// </summary>
        private string ParsePlayerState(BluOsDeviceState.PlayerState state)
        {
            // Any state not listed, including unknown values, is reported as stopped.
            switch (state)
            {
                case BluOsDeviceState.PlayerState.Play:
                case BluOsDeviceState.PlayerState.Stream:
                case BluOsDeviceState.PlayerState.Connect:
                    // Connect reports "playing" before the timer runs.
                    return "playing";

                case BluOsDeviceState.PlayerState.Pause:
                    return "paused";

                default:
                    return "stopped";
            }
        }

        /// <summary>
        /// Converts the player's repeat mode into the reported repeat state
        /// </summary>
        /// <param name="repeatState"></param>
        /// <returns></returns>
        private int ParseRepeatState(BluOsDeviceState.RepeatMode repeatState)
        {
            // CRPC numbering is playlist 2, track 1 and off 0, while UpdateDeviceRepeat receives
            // the enum's own numbers instead.
            switch (repeatState)
            {
                case BluOsDeviceState.RepeatMode.RepeatPlayList:
                    return 2;

                case BluOsDeviceState.RepeatMode.RepeatTrack:
                    return 1;

                case BluOsDeviceState.RepeatMode.RepeatOff:
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Converts a boolean shuffle state into a digital shuffle state.
        /// </summary>
        /// <param name="isShuffleState"></param>
        /// <returns></returns>
        private int ParseShuffleState(bool isShuffleState)
        {
            if (!isShuffleState)
            {
                return 0;
            }

            return 1;
        }
        #endregion


        #region New Play Queues
        public event EventHandler<ListUpdateArgs> PlayQueueItemsUpdate;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="startIdx"></param>
        /// <param name="endIdx"></param>
        public void RefreshPlayQueueItems(int startIdx, int endIdx)
        {
            // Raised only when there is a subscriber; the start and end indexes are passed through
            // unchanged.
            if (this.PlayQueueItemsUpdate != null)
            {
                this.PlayQueueItemsUpdate(this, new ListUpdateArgs { StartIndex = startIdx, EndIndex = endIdx });
            }
        }

        public event EventHandler<ListRefreshArgs> PlayQueueUpdate;

        public void RaisePlayQueueUpdate(int count)
        {
            if (this.PlayQueueUpdate != null)
            {
                this.PlayQueueUpdate(this, new ListRefreshArgs { Count = count });
            }
        }
        #endregion

        #region Presets

        public event EventHandler<ListRefreshArgs> PresetsUpdate;
        public void RaisePresetsUpdate(int count)
        {
            if (this.PresetsUpdate != null)
            {
                this.PresetsUpdate(this, new ListRefreshArgs { Count = count });
            }
        }

        public void RecallPreset(ushort presetId)
        {
            // Only IDs present in the preset list are sent to the player, and any other ID is
            // logged as a warning.
            if (this.presets.ContainsPreset(presetId))
            {
                this._BluOSApi.PlayPreset(presetId);
            }
            else
            {
                this.LogMessage(LogLevel.Warning, "Requested non-existant Preset ID '{0}'", presetId);
            }
        }

        #endregion

        #region Lists

        public event EventHandler<ListRefreshArgs> BrowseableServicesUpdate;
        public void RaiseBrowseableServicesUpdate(int count)
        {
            if (this.BrowseableServicesUpdate != null)
            {
                this.BrowseableServicesUpdate(this, new ListRefreshArgs { Count = count });
            }
        }

        /// <summary>
        /// Browse a key on the player, handing the response to the callback
        /// </summary>
        /// <param name="key"></param>
        /// <param name="query"></param>
        /// <param name="callback"></param>
        internal void BrowseKey(string key, string query, ResponseHandler callback)
        {
            // Passed straight to the player API, which hands its response to callback.
            this._BluOSApi.BrowseKey(key, query, callback);
        }

        public void CallUrl(string url)
        {
            // The url string is sent to the player API as it is.
            this._BluOSApi.SendRawCommand(url);
        }

        public void BrowseTo(ushort mode)
        {
        }

        public void BrowsePageSize(ushort size)
        {
        }
        #endregion

        /// <summary>
        /// Log through the player connection
        /// </summary>
        /// <param name="level"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        internal void LogMessage(LogLevel level, string format, params object[] args)
        {
            // Logging goes through the player API object, whose verbose mode Debug switches.
            this._BluOSApi.Log(level, format, args);
        }

        public class ListUpdateArgs : EventArgs
        {
            public int StartIndex;
            public int EndIndex;
        }

        public class ListRefreshArgs : EventArgs
        {
            public int Count;
        }
    }
}
