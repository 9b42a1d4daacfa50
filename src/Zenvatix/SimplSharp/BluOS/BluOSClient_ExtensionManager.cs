/*
 * Exposes a network media player to a Crestron control system both as a CRPC object and through S+
 * delegates. Initialise, called from S+, runs InitialiseConnection and then ConnectToPlayer on a
 * worker thread. InitialiseConnection registers this object and a first menu object with the CRPC
 * connection and seeds default properties, and ConnectToPlayer then reaches the player. Most
 * property setters send nothing themselves: they record changed values through ReportState in a
 * shared, lock-guarded dictionary, and FireStateChangedEvent later sends every pending value in
 * one StateChanged event and empties it. CRPC text from S+ enters through CrpcMessageIn and leaves
 * through the CrpcMessageOut delegate, while transport commands go to the player API object built
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

using CrestronConnectionHelper = CRPCConnectionHelper;
using Crestron.CRPC;
using Crestron.CRPC.Common;

using Zenvatix.SimplSharp.BluOS.MediaPlayer;
using solriRo;

namespace Zenvatix.SimplSharp.BluOS
{
    /// <summary>
    /// BluOS media player client exposed over CRPC and to S+
    /// </summary>
    [CrpcObject("1e91f254-b569-45b0-bb06-bbe85dba8ad4")]
    public partial class BluOSClient : IMediaPlayer
    {
        //
        // Custom delegates for S+ functionality

        /// <summary>
        /// Delegate S+ String signal
        /// </summary>
        /// <param name="arg"></param>
        public delegate void SPlusStringDelegate(SimplSharpString arg);

        /// <summary>
        /// Delegate S+ Integer signal
        /// </summary>
        /// <param name="arg"></param>
        public delegate void SPlusIntegerDelegate(ushort arg);

        /// <summary>
        /// Static counter shared by every client in the program; it is read and incremented only
        /// under _InstanceLock, so each client gets a distinct CRPC server name.
        /// </summary>
        private static int _InstanceCount;
        private static readonly CCriticalSection _InstanceLock = new CCriticalSection();

        /// <summary>
        /// Set once in InitialiseConnection; GetMenu registers each later menu as a child of this
        /// name.
        /// </summary>
        private string _CrpcServerName;
        private BluOSMediaPlayerMenu _Menu;
        /// <summary>
        /// Every menu object created for this client: the first is built in InitialiseConnection,
        /// and GetMenu adds one more each time it meets an unknown uuid.
        /// </summary>
        private readonly List<BluOSMediaPlayerMenu> _InstanceList = new List<BluOSMediaPlayerMenu>();
        /// <summary>
        /// Maps a caller's uuid to the menu instance name it was given, so repeated GetMenu calls
        /// with the same uuid return the same name and create nothing.
        /// </summary>
        private readonly Dictionary<string, string> _InstanceNameLookupList = new Dictionary<string, string>();
        /// <summary>
        /// Name of a menu that is already created and registered but not yet handed to any uuid;
        /// GetMenu gives it out and then stages the next one.
        /// </summary>
        private string _NewInstanceName = string.Empty;
        /// <summary>
        /// Pending property changes keyed by CRPC member name, last value wins; ReportState fills
        /// it and FireStateChangedEvent or ClearStateReport empties it, always while holding
        /// _stateChangedLock.
        /// </summary>
        private readonly Dictionary<string, object> _MpStatesReportList = new Dictionary<string, object>();
        private readonly CCriticalSection _stateChangedLock = new CCriticalSection();
        private CrestronConnectionHelper.CRPCConnection _ObjConnection;
        private BluOsPlayer _BluOSApi;

        /// <summary>
        /// Parsed language code; SetLanguage replaces it only when the parse succeeds.
        /// </summary>
        internal TransLanguage translationLanguage = TransLanguage.enGB;
        /// <summary>
        /// The three list objects are built in the constructor around the same player API object.
        /// </summary>
        internal PlayQueueList playQueue;
        internal PresetList presets;
        internal ServiceList browse;

        private bool _OfflineState;
        private int _Version;
        private int _Instance;
        private string _Language;
        private string[] _ActionsSupported;
        private string[] _ActionsAvailableArray;
        /// <summary>
        /// Working list edited by _UpdateActions, while _ActionsAvailableArray holds the snapshot
        /// published through ActionsAvailable. The list is null until InitialiseConnection creates
        /// it, so _UpdateActions and ClearPlayerState depend on that method having run.
        /// </summary>
        private List<string> _ActionsAvailable;
        private string[] _PropertiesSupported;
        private string _ProviderName;
        private string _PlayerName;
        private string _StreamState;
        private string _MediaType;
        private string[] _TextLines;
        private string _PlayerState;
        private string _Title;
        private string _Artist;
        private string _Album;
        private string _Genre;
        private string _Composer;
        private string _AlbumArtUrl;
        private int _ElapsedSec;
        private int _TrackSec;
        private bool _ProgressBar;
        private string _PlayerIconURL;
        /// <summary>
        /// Default launch URI; it is reported only if LaunchUri is later set to a different value.
        /// </summary>
        private string _LaunchUri = "bluesound://";
        private int _ShuffleState;
        private int _RepeatState;
        /// <summary>
        /// Wall-clock time at which _ElapsedSec was last written; the ElapsedSec getter adds the
        /// seconds passed since this stamp.
        /// </summary>
        private DateTime _ElapsedSecStamp;

        public BluOSClient()
        {
            // The player API object is built first because the queue, preset and service lists are
            // each constructed around it; no connection is made until Initialise.
            _BluOSApi = new BluOsPlayer();
            playQueue = new PlayQueueList(_BluOSApi);
            presets = new PresetList(_BluOSApi);
            browse = new ServiceList(_BluOSApi);
        }

        #region Properties
        /// <summary>
        /// Offline state. Going offline shows a status message and clears the player state.
        /// </summary>
        public bool OfflineState
        {
            get { return _OfflineState; }
            set
            {
                // Only a real transition acts, so repeated reports of the same connection state
                // raise no extra status messages and clear nothing.
                if (_OfflineState != value)
                {
                    _OfflineState = value;
                    if (_OfflineState)
                    {
                        // Going offline shows the reconnect notice and resets the visible player
                        // state; the return skips the empty message sent when coming back online.
                        RaiseStatusMsg("Offline. Trying to connect...", 0, "confirmation", "", true, null, true);
                        ClearPlayerState();
                        return;
                    }
                    // Back online: an empty status message with localExit false is raised.
                    RaiseStatusMsg("", 0, "", "", false, null, false);
                }
            }
        }

        /// <summary>
        /// Reset the reported player state to an idle player
        /// </summary>
        private void ClearPlayerState()
        {
            AlbumArtUrl = "";
            TextLines = new string[5] { "", "", "", "", "" };
            PlayerState = "stopped";
            TrackSec = 0;
            ElapsedSec = 0;
            // Launch, menu, play and pause stay available and every track-dependent action is
            // withdrawn; each call rebuilds the published array only when membership actually
            // changes.
            _UpdateActions("LaunchExt", true);
            _UpdateActions("GetMenu", true);
            _UpdateActions("Play", true);
            _UpdateActions("Pause", true);
            _UpdateActions("NextTrack", false);
            _UpdateActions("PreviousTrack", false);
            _UpdateActions("Shuffle", false);
            _UpdateActions("Repeat", false);
            _UpdateActions("Seek", false);
            _UpdateActions("ThumbsUp", false);
            _UpdateActions("ThumbsDown", false);
            // Published once more even if nothing changed, because the ActionsAvailable setter
            // queues every assignment, so the event fired next always carries the action list.
            ActionsAvailable = _ActionsAvailable.ToArray();
            FireStateChangedEvent();
        }

        /// <summary>
        /// Auto-properties like this one have no setter logic, so assigning them queues nothing for
        /// StateChanged.
        /// </summary>
        [CrpcMember("RewindSpeed")]
        public int RewindSpeed { get; set; }

        [CrpcMember("FfwdSpeed")]
        public int FfwdSpeed { get; set; }

        [CrpcMember("StationName")]
        public string StationName { get; set; }

        [CrpcMember("TrackCnt")]
        public int TrackCnt { get; set; }

        [CrpcMember("TrackNum")]
        public int TrackNum { get; set; }

        [CrpcMember("NextTitle")]
        public string NextTitle { get; set; }

        [CrpcMember("StatusMsg")]
        public MediaPlayerStatusMsg StatusMsg { get; set; }

        /// <summary>
        /// Set the rating from the player's action state
        /// </summary>
        /// <param name="state"></param>
        internal void SetRating(BluOsDeviceState.ActionState state)
        {
            // system is fixed at 1 and current takes the numeric value of the player's action
            // state; Rating is an auto-property, so the explicit ReportState call is what queues
            // it for the next event.
            Rating = new MediaPlayerRating { system = 1, current = (int)state };
            ReportState("Rating", Rating);
        }

        [CrpcMember("Rating")]
        public MediaPlayerRating Rating { get; set; }

        [CrpcMember("Band")]
        public string[] Band { get; set; }

        [CrpcMember("PlayerIcon")]
        public int PlayerIcon { get; set; }

        [CrpcMember("LaunchIconURL")]
        public string LaunchIconUrl { get; set; }

        [CrpcMember("Busy")]
        public MediaPlayerBusy Busy { get; set; }

        [CrpcMember("Version")]
        public int Version
        {
            get { return _Version; }
            set
            {
                // Reports only on change; _Version starts at 0, so the Version = 1 in
                // InitialiseConnection is queued once and later equal assignments are not.
                if (_Version != value)
                {
                    _Version = value;
                    ReportState("Version", value);
                }
            }
        }

        [CrpcMember("Instance")]
        public int Instance
        {
            get { return _Instance; }
            set
            {
                if (_Instance != value)
                {
                    _Instance = value;
                    ReportState("Instance", value);
                }
            }
        }

        [CrpcMember("Language")]
        public string Language
        {
            get { return _Language; }
            set
            {
                if (_Language != value)
                {
                    _Language = value;
                    ReportState("Language", value);
                }
            }
        }

        [CrpcMember("ActionsSupported")]
        public string[] ActionsSupported
        {
            get { return _ActionsSupported; }
            set
            {
                // No equality check: every assignment is queued for the next event, even when it
                // is the same array.
                _ActionsSupported = value;
                ReportState("ActionsSupported", value);
            }
        }

        [CrpcMember("ActionsAvailable")]
        public string[] ActionsAvailable
        {
            get { return _ActionsAvailableArray; }
            set
            {
                // No equality check here either; _UpdateActions avoids needless reports by
                // assigning only when the list changed.
                _ActionsAvailableArray = value;
                ReportState("ActionsAvailable", value);
            }
        }

        [CrpcMember("PropertiesSupported")]
        public string[] PropertiesSupported
        {
            get { return _PropertiesSupported; }
            set
            {
                _PropertiesSupported = value;
                ReportState("PropertiesSupported", value);
            }
        }

        [CrpcMember("ProviderName")]
        public string ProviderName
        {
            get { return _ProviderName; }
            set
            {
                if (_ProviderName != value)
                {
                    _ProviderName = value;
                    ReportState("ProviderName", value);
                }
            }
        }

        [CrpcMember("PlayerName")]
        public string PlayerName
        {
            get { return _PlayerName; }
            set
            {
                if (_PlayerName != value)
                {
                    _PlayerName = value;
                    ReportState("PlayerName", value);
                }
            }
        }

        [CrpcMember("StreamState")]
        public string StreamState
        {
            get { return _StreamState; }
            set
            {
                if (_StreamState != value)
                {
                    _StreamState = value;
                    ReportState("StreamState", value);
                }
            }
        }

        [CrpcMember("MediaType")]
        public string MediaType
        {
            get { return _MediaType; }
            set
            {
                if (_MediaType != value)
                {
                    _MediaType = value;
                    ReportState("MediaType", value);
                }
            }
        }

        [CrpcMember("MediaReady")]
        public bool MediaReady { get { return true; } }

        [CrpcMember("TextLines")]
        public string[] TextLines
        {
            get { return _TextLines; }
            set
            {
                // Ignored while offline. The comparison is by array reference, so a newly built
                // array is reported even when its strings match the old ones.
                if (!_OfflineState && _TextLines != value)
                {
                    _TextLines = value;
                    ReportState("TextLines", _TextLines);
                }
            }
        }

        [CrpcMember("PlayerState")]
        public string PlayerState
        {
            get { return _PlayerState; }
            set
            {
                if (_PlayerState != value)
                {
                    _PlayerState = value;
                    ReportState("PlayerState", _PlayerState);
                }
            }
        }

        [CrpcMember("Title")]
        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title != value)
                {
                    _Title = value;
                    ReportState("Title", value);
                }
            }
        }

        [CrpcMember("Artist")]
        public string Artist
        {
            get { return _Artist; }
            set
            {
                if (_Artist != value)
                {
                    _Artist = value;
                    ReportState("Artist", value);
                }
            }
        }

        [CrpcMember("Album")]
        public string Album
        {
            get { return _Album; }
            set
            {
                if (_Album != value)
                {
                    _Album = value;
                    ReportState("Album", value);
                }
            }
        }

        [CrpcMember("Genre")]
        public string Genre
        {
            get { return _Genre; }
            set
            {
                if (_Genre != value)
                {
                    _Genre = value;
                    ReportState("Genre", value);
                }
            }
        }

        [CrpcMember("Composer")]
        public string Composer
        {
            get { return _Composer; }
            set
            {
                if (_Composer != value)
                {
                    _Composer = value;
                    ReportState("Composer", value);
                }
            }
        }

        [CrpcMember("AlbumArtUrl")]
        public string AlbumArtUrl
        {
            get { return _AlbumArtUrl; }
            set
            {
                if (_AlbumArtUrl != value)
                {
                    _AlbumArtUrl = value;
                    ReportState("AlbumArtUrl", value);
                }
            }
        }

        [CrpcMember("ElapsedSec")]
        public int ElapsedSec
        {
            // Extrapolates from the last written value using wall-clock time: written as 30, then
            // read 12.5 s later, it gives (int)42.5 = 42.
            get { return (int)(_ElapsedSec + (DateTime.Now - _ElapsedSecStamp).TotalSeconds); }
            set
            {
                // No equality check, so every assignment restamps the time and is queued, even the
                // same value.
                _ElapsedSecStamp = DateTime.Now;
                _ElapsedSec = value;
                ReportState("ElapsedSec", value);
            }
        }

        [CrpcMember("TrackSec")]
        public int TrackSec
        {
            get { return _TrackSec; }
            set
            {
                // A new length restarts the position: elapsed is zeroed and restamped, and both
                // ElapsedSec 0 and the new TrackSec are queued. Example: going from 180 to 240
                // queues ElapsedSec 0 and TrackSec 240, while setting 180 again does nothing.
                if (_TrackSec != value)
                {
                    _ElapsedSecStamp = DateTime.Now;
                    _ElapsedSec = 0;
                    _TrackSec = value;
                    ReportState("ElapsedSec", 0);
                    ReportState("TrackSec", value);
                }
            }
        }

        [CrpcMember("ProgressBar")]
        public bool ProgressBar
        {
            get { return _ProgressBar; }
            set
            {
                if (_ProgressBar != value)
                {
                    _ProgressBar = value;
                    ReportState("ProgressBar", value);
                }
            }
        }

        [CrpcMember("PlayerIconURL")]
        public string PlayerIconURL
        {
            get { return _PlayerIconURL; }
            set
            {
                if (_PlayerIconURL != value)
                {
                    _PlayerIconURL = value;
                    ReportState("PlayerIconURL", value);
                }
            }
        }

        [CrpcMember("LaunchURI")]
        public string LaunchUri
        {
            get { return _LaunchUri; }
            set
            {
                if (_LaunchUri != value)
                {
                    _LaunchUri = value;
                    ReportState("LaunchURI", value);
                }
            }
        }

        [CrpcMember("ShuffleState")]
        public int ShuffleState
        {
            get { return _ShuffleState; }
            set
            {
                if (_ShuffleState != value)
                {
                    _ShuffleState = value;
                    ReportState("ShuffleState", value);
                }
            }
        }

        [CrpcMember("RepeatState")]
        public int RepeatState
        {
            get { return _RepeatState; }
            set
            {
                if (_RepeatState != value)
                {
                    _RepeatState = value;
                    ReportState("RepeatState", value);
                }
            }
        }
        #endregion

        #region Documented S+ Delegates
        /// <summary>
        /// Delegate for returning received CRPC messages to the S+. The CRPC Library on the S+ side will deal with this.
        /// </summary>
        public SPlusStringDelegate CrpcMessageOut { get; set; }

        /// <summary>
        /// Receive CRPC messages into this extension. This is called from the S+. A corresponding layer in the CRPC Library is used to process the messages
        /// </summary>
        /// <param name="crpcIn">Incoming CRPC message</param>
        public void CrpcMessageIn(SimplSharpString crpcIn)
        {
            // Messages arriving before InitialiseConnection has created the connection are
            // dropped.
            if (null != _ObjConnection)
            {
                _ObjConnection.OnJoinData(crpcIn.ToString());
            }
        }

        /// <summary>
        /// Push a message back to the S+
        /// </summary>
        /// <param name="msg"></param>
        private void SendBackToSPlus(string msg)
        {
            // Local copy, so the delegate cannot become null between the check and the call if S+
            // reassigns it.
            SPlusStringDelegate del = CrpcMessageOut;

            if (null != del)
            {
                del(new SimplSharpString(msg));
            }
        }
        #endregion

        #region S+ functions
        /// <summary>
        /// Set Language. Allow passing a language as a parameter to accomodate user interface
        /// </summary>
        /// <param name="lang">Language</param>
        public void SetLanguage(SimplSharpString lang)
        {
            try
            {
                // Case-insensitive parse. An unknown name throws before the assignment, which
                // leaves translationLanguage unchanged and only logs. A numeric string parses too,
                // and a number that is not a named value falls to the default branch.
                translationLanguage = (TransLanguage)Enum.Parse(typeof(TransLanguage), lang.ToString(), true);

                // translationLanguage keeps the parsed code, while Language, the reported display
                // name, is one of seven names; codes without their own name here, such as cz, da
                // or ko, report English.
                switch (translationLanguage)
                {
                    case TransLanguage.enGB:
                    case TransLanguage.enUS:
                    default:
                        Language = "English";
                        break;
                    case TransLanguage.zh:
                        Language = "Chinese";
                        break;
                    case TransLanguage.cz:
                        Language = "English";
                        break;
                    case TransLanguage.da:
                        Language = "English";
                        break;
                    case TransLanguage.nl:
                        Language = "Dutch";
                        break;
                    case TransLanguage.fi:
                        Language = "English";
                        break;
                    case TransLanguage.frFR:
                    case TransLanguage.frCA:
                        Language = "French";
                        break;
                    case TransLanguage.de:
                        Language = "German";
                        break;
                    case TransLanguage.hu:
                        Language = "English";
                        break;
                    case TransLanguage.it:
                        Language = "English";
                        break;
                    case TransLanguage.ja:
                        Language = "Japanese";
                        break;
                    case TransLanguage.ko:
                        Language = "English";
                        break;
                    case TransLanguage.pl:
                        Language = "English";
                        break;
                    case TransLanguage.pt:
                        Language = "English";
                        break;
                    case TransLanguage.ru:
                        Language = "Russian";
                        break;
                    case TransLanguage.sk:
                        Language = "English";
                        break;
                    case TransLanguage.es:
                        Language = "Spanish";
                        break;
                }
            }
            catch (Exception)
            {
                ErrorLog.Error("{0}: Invalid language selection", "BluOS");
            }
        }

        /// <summary>
        /// Initialise function
        /// </summary>
        /// <param name="port">The desired TCP port for API communication. Typically 11000</param>
        /// <param name="adapter">Ethernet Adpater index</param>
        /// <param name="nameOrIp">Hostname or IP address</param>
        /// <param name="zone">Multiple player mode</param>
        /// <param name="lang">Language</param>
        public void Initialise(ushort port, ushort adapter, SimplSharpString nameOrIp, ushort zone, SimplSharpString lang)
        {
            // Runs on a worker thread so the S+ call returns at once. The order matters:
            // InitialiseConnection creates the CRPC connection and the action list that player
            // state updates rely on, so it must finish before ConnectToPlayer starts.
            CrestronInvoke.BeginInvoke((o) =>
            {
                this.InitialiseConnection(port, adapter, lang);
                this.ConnectToPlayer(nameOrIp.ToString(), zone);
            });
        }

        /// <summary>
        /// Set up the CRPC connection, the menu and the initial player properties
        /// </summary>
        /// <param name="port"></param>
        /// <param name="adapter"></param>
        /// <param name="lang"></param>
        private void InitialiseConnection(ushort port, ushort adapter, SimplSharpString lang)
        {
            try
            {
                _InstanceLock.Enter();
                // The counter is padded to three digits: the first client gets BluOSPlayer-000 and
                // the twelfth BluOSPlayer-011, while numbers past 999 simply grow longer.
                _CrpcServerName = string.Format("BluOSPlayer-{0:000}", _InstanceCount++);
            }
            finally
            {
                _InstanceLock.Leave();
            }

            _ObjConnection = new CrestronConnectionHelper.CRPCConnection();
            // Outgoing CRPC text is handed to SendBackToSPlus, which passes it to the
            // CrpcMessageOut delegate.
            _ObjConnection.Initialize(new simplsharpstringcallback(SendBackToSPlus), port, adapter, false, false);
            this.SetLanguage(lang);
            _Menu = new BluOSMediaPlayerMenu(this);
            // This client is registered under its unique server name and the first menu under its
            // own name, so the menu exists before any GetMenu call hands it out.
            _ObjConnection.AddObject<BluOSClient>(this, _CrpcServerName, true);
            _ObjConnection.AddObject<BluOSMediaPlayerMenu>(_Menu, _Menu.Name, true);

            // The first menu's name is also the first name GetMenu gives to a caller.
            _InstanceList.Add(_Menu);
            _NewInstanceName = _Menu.Name;
            // Discards anything already queued, so the first StateChanged event starts from the
            // defaults assigned below.
            ClearStateReport();

            // The change-checked setters report these because their backing fields start at 0,
            // false or null; PlayerIcon, LaunchIconUrl and Busy are auto-properties and are not
            // queued.
            Version = 1;
            Instance = 1;
            PlayerIcon = 1;
            PlayerName = "BluOS";
            PlayerIconURL = "";
            LaunchIconUrl = "";
            MediaType = "Audio";
            ProgressBar = true;
            TextLines = new string[5] { "", "", "", "", "" };
            // These are the CRPC member names from the attributes, not the C# names; for example
            // LaunchURI appears rather than LaunchUri.
            PropertiesSupported = new string[] { "Version", "Instance", "Language", "ActionsSupported", "ActionsAvailable",
                                                 "ProviderName", "PlayerName", "PlayerIconURL", "MediaType", "MediaReady",
                                                 "TextLines", "Busy", "PlayerState", "AlbumArtUrl", "ProgressBar",
                                                 "ElapsedSec", "Rating", "TrackSec", "RepeatState", "ShuffleState",
                                                 "LaunchURI", "LaunchIconURL" };
            ActionsSupported = new string[] { "Play", "Pause", "NextTrack", "PreviousTrack", "Shuffle",
                                              "Repeat", "Seek", "GetMenu", "LaunchExt",
                                              "ThumbsUp", "ThumbsDown"};
            // Starts with every supported action available; player updates and ClearPlayerState
            // then narrow the list.
            this._ActionsAvailable = new List<string> { "Play", "Pause", "NextTrack", "PreviousTrack", "Shuffle",
                                                        "Repeat", "Seek", "GetMenu", "LaunchExt",
                                                        "ThumbsUp", "ThumbsDown"};
            this.ActionsAvailable = this._ActionsAvailable.ToArray();
            Busy = new MediaPlayerBusy { on = false, timeoutSec = 0 };
            // Sends all the defaults in one StateChanged event; if no handler is attached yet they
            // stay queued for the first later event that has one.
            this.FireStateChangedEvent();
        }

        /// <summary>
        /// Adds or removes one action name and republishes the array only when membership changes,
        /// so repeating the same call queues nothing. Example: removing Seek twice rebuilds the
        /// array once.
        /// </summary>
        private void _UpdateActions(string action, bool supported)
        {
            if (supported)
            {
                if (!this._ActionsAvailable.Contains(action))
                {
                    this._ActionsAvailable.Add(action);
                    this.ActionsAvailable = this._ActionsAvailable.ToArray();
                }
            }
            else
            {
                if (this._ActionsAvailable.Contains(action))
                {
                    this._ActionsAvailable.Remove(action);
                    this.ActionsAvailable = this._ActionsAvailable.ToArray();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("Play")]
        public bool Play()
        {
            // Returns the player API's result directly; local state changes only when the player
            // reports back through ApplyDeviceState.
            return this._BluOSApi.Play();
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("Pause")]
        public bool Pause()
        {
            return this._BluOSApi.Pause();
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("NextTrack")]
        public bool NextTrack()
        {
            // The position is zeroed locally at once, so ElapsedSec reads from 0 before the player
            // reports the new track.
            this.ElapsedSec = 0;
            return this._BluOSApi.NextTrack();
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("PreviousTrack")]
        public bool PreviousTrack()
        {
            this.ElapsedSec = 0;
            return this._BluOSApi.PreviousTrack();
        }

        /// <summary>
        /// Alternates shuffle state on and off. Setting this to ON will cause the items in the now playing queue
        /// to be played in random order
        /// </summary>
        [CrpcMember("Shuffle")]
        public bool Shuffle()
        {
            // Decides from the last state applied by ApplyDeviceState, so at least one device
            // update must have arrived; the request is the opposite of the shuffle flag in that
            // snapshot.
            if (this._State.IsShuffled())
            {
                return this._BluOSApi.SetShuffle(false);
            }

            return this._BluOSApi.SetShuffle(true);
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("Repeat")]
        public bool Repeat()
        {
            // If it's OFF then set it to REPEAT ALL
            if (_State.GetRepeatMode() == BluOsDeviceState.RepeatMode.RepeatOff)
            {
                // The mode is read from the last applied state, like Shuffle, so two calls made
                // before the player reports back send the same request.
                return this._BluOSApi.SetRepeat(BluOsDeviceState.RepeatMode.RepeatPlayList);
            }

            // If it's REPEAT ALL then set it to REPEAT ONE
            if (_State.GetRepeatMode() == BluOsDeviceState.RepeatMode.RepeatPlayList)
            {
                return this._BluOSApi.SetRepeat(BluOsDeviceState.RepeatMode.RepeatTrack);
            }

            // Otherwise it's REPEAT ONE, so set it to OFF
            return this._BluOSApi.SetRepeat(BluOsDeviceState.RepeatMode.RepeatOff);
        }

        /// <summary>
        /// Seek
        /// </summary>
        /// <param name="time"></param>
        [CrpcMember("Seek")]
        public int Seek(int time)
        {
            // The local position is set to the target at once, and the stored value returned is
            // therefore equal to time.
            this._BluOSApi.SeekTo(time);
            this.ElapsedSec = time;
            return this._ElapsedSec;
        }

        [CrpcMember("Rewind")]
        public bool Rewind()
        {
            // Steps 15 seconds back from the last stored position, floored at 0: at 10 s it seeks
            // to 0, and at 100 s to 85. The local position is left for the player's next update.
            this._BluOSApi.SeekTo(Math.Max(0, _ElapsedSec - 15));
            return true;
        }

        [CrpcMember("Ffwd")]
        public bool Ffwd()
        {
            // Steps 15 seconds forward, capped at the length from the last Length update: at 170 s
            // on a 180 s track it seeks to 180.
            this._BluOSApi.SeekTo(Math.Min(_TrackTime, _ElapsedSec + 15));
            return true;
        }

        /// <summary>
        /// Thumbs up
        /// </summary>
        [CrpcMember("ThumbsUp")]
        public bool ThumbsUp()
        {
            // ThumbsUp passes true to SkipTrack and ThumbsDown passes false.
            return this._BluOSApi.SkipTrack(true);
        }

        /// <summary>
        /// Thumbs down
        /// </summary>
        [CrpcMember("ThumbsDown")]
        public bool ThumbsDown()
        {
            return this._BluOSApi.SkipTrack(false);
        }

        /// <summary>
        /// Get Menu
        /// </summary>
        /// <param name="uuid"></param>
        [CrpcMember("GetMenu")]
        public Dictionary<string, string> GetMenu(string uuid)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // A uuid seen before gets the same menu name back, and no new menu is created.
            if (_InstanceNameLookupList.ContainsKey(uuid))
            {
                result.Add("instanceName", _InstanceNameLookupList[uuid]);
            }
            else // generate a new session.
            {
                // Unknown uuid: hand out the staged name, record it for this uuid, then create the
                // next menu, register it as a child of this client's server object and stage its
                // name. Example: the first uuid gets the menu built in InitialiseConnection, and a
                // spare is created for the second uuid.
                BluOSMediaPlayerMenu newPlayerMenu = new BluOSMediaPlayerMenu(this);
                result.Add("instanceName", _NewInstanceName);
                _InstanceNameLookupList.Add(uuid, _NewInstanceName);
                _InstanceList.Add(newPlayerMenu);
                _NewInstanceName = newPlayerMenu.Name;
                _ObjConnection.AddChildObject<BluOSMediaPlayerMenu>(newPlayerMenu, newPlayerMenu.Name, _CrpcServerName, true);
            }
            return result;
        }

        /// <summary>
        ///
        /// </summary>
        [CrpcMember("StateChanged")]
        public event CrpcEventHandler<MediaPlayerStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Record a changed property to be reported with the next state changed event
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        private void ReportState(string name, object value)
        {
            try
            {
                _stateChangedLock.Enter();

                // Later values overwrite earlier ones, so several changes to one property between
                // events send only the latest.
                if (_MpStatesReportList.ContainsKey(name))
                {
                    _MpStatesReportList[name] = value;
                }
                else
                {
                    _MpStatesReportList.Add(name, value);
                }
            }
            finally
            {
                _stateChangedLock.Leave();
            }
        }

        /// <summary>
        /// Discard all pending state changes
        /// </summary>
        private void ClearStateReport()
        {
            try
            {
                _stateChangedLock.Enter();
                _MpStatesReportList.Clear();
            }
            finally
            {
                _stateChangedLock.Leave();
            }
        }

        /// <summary>
        /// Update player state.
        /// Only the properties changed since the last event are sent.
        /// </summary>
        private void FireStateChangedEvent()
        {
            try
            {
                _stateChangedLock.Enter();

                CrpcEventHandler<MediaPlayerStateChangedEventArgs> handler = StateChanged;
                // With no subscriber, or nothing pending, nothing is sent and the queue is kept,
                // because it is cleared only after a handler has run. The lock is held across the
                // handler call, so ReportState calls from other threads wait until it returns.
                if (handler != null && _MpStatesReportList.Count > 0)
                {
                    MediaPlayerStateChangedEventArgs args = new MediaPlayerStateChangedEventArgs(_MpStatesReportList);
                    handler(this, args);
                    _MpStatesReportList.Clear();
                }
            }
            finally
            {
                _stateChangedLock.Leave();
            }
        }

        [CrpcMember("StatusMsgChanged")]
        public event CrpcEventHandler<MediaPlayerStatusMsgEventArgs> StatusMsgChanged;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TextLines"></param>
        /// <param name="id"></param>
        /// <param name="userInput"></param>
        /// <param name="userInputHint"></param>
        /// <param name="localExit"></param>
        /// <param name="userInputSelection"></param>
        /// <param name="isInappropriate"></param>
        internal void RaiseStatusMsg(string TextLines, int id, string userInput, string userInputHint, bool localExit, string[] userInputSelection, bool isInappropriate)
        {
            // Unlike property changes, this is not queued: the event is raised at once. Exceptions
            // thrown by subscribers are logged through the player API and not passed on.
            CrpcEventHandler<MediaPlayerStatusMsgEventArgs> handler = StatusMsgChanged;
            if (handler != null)
            {
                MediaPlayerStatusMsgEventArgs args = new MediaPlayerStatusMsgEventArgs(TextLines,
                                                                                       id,
                                                                                       userInput,
                                                                                       userInputHint,
                                                                                       localExit,
                                                                                       userInputSelection,
                                                                                       isInappropriate);
                try
                {
                    handler(this, args);
                }
                catch (Exception)
                {
                    this._BluOSApi.Log(LogLevel.Error, "Failed BluOS Status Message event");
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("BusyChanged")]
        public event CrpcEventHandler<MediaPlayerBusyEventArgs> BusyChanged;

        /// <summary>
        /// Updates the busy state and raises the BusyChanged event
        /// </summary>
        /// <param name="on"></param>
        /// <param name="timeoutSec"></param>
        private void OnBusyChanged(bool on, int timeoutSec)
        {
            // Update BusyState
            this.Busy = new MediaPlayerBusy { on = on, timeoutSec = timeoutSec };

            // Raise event.
            CrpcEventHandler<MediaPlayerBusyEventArgs> handler = BusyChanged;
            // Busy is an auto-property, so this update is not queued for StateChanged, and
            // subscribers learn of it only through BusyChanged. Unlike RaiseStatusMsg, this does
            // not catch exceptions thrown by a handler.
            if (handler != null)
            {
                MediaPlayerBusyEventArgs args = new MediaPlayerBusyEventArgs(on,
                                                                             timeoutSec);
                handler(this, args);
            }
        }

        /// <summary>
        /// ​Fires when a change that is browse triggered has 
        /// occurred - if a state change is triggered as a 
        /// result of invokeBrowseContext call, that state change
        /// will not cause a MediaPlayerStateChanged event, but 
        /// rather this event
        /// </summary>
        [CrpcMember("StateChangedByBrowseContext")]
        public event CrpcEventHandler<MediaPlayerStateChangedByBrowseContextEventArgs> StateChangedByBrowseContext;

        /// <summary>
        /// 
        /// </summary>
        [CrpcMember("PlayAll")]
        public bool PlayAll() { return false; }

        /// <summary>
        /// Stop
        /// </summary>
        [CrpcMember("Stop")]
        public bool Stop() { return false; }

        /// <summary>
        /// NextPreset
        /// </summary>
        [CrpcMember("NextPreset")]
        public bool NextPreset() { return false; }

        /// <summary>
        /// PreviousPreset
        /// </summary>
        [CrpcMember("PreviousPreset")]
        public bool PreviousPreset() { return false; }

        /// <summary>
        /// ScanUp
        /// </summary>
        [CrpcMember("ScanUp")]
        public bool ScanUp() { return false; }

        /// <summary>
        /// ScanDown
        /// </summary>
        [CrpcMember("ScanDown")]
        public bool ScanDown() { return false; }

        /// <summary>
        /// NextCategory
        /// </summary>
        [CrpcMember("NextCategory")]
        public bool NextCategory() { return false; }

        /// <summary>
        /// PreviousCategory
        /// </summary>
        [CrpcMember("PreviousCategory")]
        public bool PreviousCategory() { return false; }

        /// <summary>
        /// TuneUp
        /// </summary>
        [CrpcMember("TuneUp")]
        public bool TuneUp() { return false; }

        /// <summary>
        /// TuneDown
        /// </summary>
        [CrpcMember("TuneDown")]
        public bool TuneDown() { return false; }

        /// <summary>
        /// DirectTune
        /// </summary>
        [CrpcMember("DirectTune")]
        public bool DirectTune(string band, string frequency) { return false; }

        /// <summary>
        /// Star
        /// </summary>
        [CrpcMember("Star")]
        public bool Star(int id) { return false; }

        /// <summary>
        /// BookmarkArtist
        /// </summary>
        [CrpcMember("BookmarkArtist")]
        public bool BookmarkArtist() { return false; }

        /// <summary>
        /// BookmarkTrack
        /// </summary>
        [CrpcMember("BookmarkTrack")]
        public bool BookmarkTrack() { return false; }

        /// <summary>
        /// BandSelect
        /// </summary>
        [CrpcMember("BandSelect")]
        public bool BandSelect(string band) { return false; }

        /// <summary>
        /// UserInput
        /// </summary>
        [CrpcMember("UserInput")]
        public bool UserInput(string input) { return false; }

        /// <summary>
        /// StatusMsgResponse
        /// </summary>
        [CrpcMember("StatusMsgResponse")]
        public bool StatusMsgResponse(int id, string userInput, int state, bool localExit) { return false; }

        /// <summary>
        /// IsMenuAvailable
        /// </summary>
        [CrpcMember("IsMenuAvailable")]
        public bool IsMenuAvailable { get { return true; } }

        /// <summary>
        /// String representation of maximum preset number
        /// </summary>
        [CrpcMember("MaxPreset")]
        public string[] MaxPresets { get; set; }

        /// <summary>
        /// Preset names
        /// </summary>
        [CrpcMember("PresetNames")]
        public string[] PresetNames { get; set; }
        #endregion

        #region Documented S+ Delegates
        /// <summary>
        /// Optional S+ callbacks. Each one is checked for null before use in ApplyDeviceState,
        /// ApplyDeviceInfo and ReportConnectionState, so S+ may leave any of them unassigned.
        /// </summary>
        public SPlusIntegerDelegate UpdateConnectionState { get; set; }
        public SPlusIntegerDelegate UpdateDeviceInfo { get; set; }

        public SPlusIntegerDelegate UpdateDeviceState { get; set; }
        public SPlusIntegerDelegate UpdateDeviceVolume { get; set; }
        public SPlusIntegerDelegate UpdateDeviceVolumeDb { get; set; }
        public SPlusIntegerDelegate UpdateDeviceVolumeFixed { get; set; }

        public SPlusIntegerDelegate UpdateDeviceMute { get; set; }
        public SPlusIntegerDelegate UpdateDeviceRepeat { get; set; }
        public SPlusIntegerDelegate UpdateDeviceShuffle { get; set; }
        public SPlusIntegerDelegate UpdateDevicePosition { get; set; }
        public SPlusIntegerDelegate UpdateDeviceLength { get; set; }

        /// <summary>
        /// The text callbacks wrap each value in a new SimplSharpString before calling S+.
        /// </summary>
        public SPlusStringDelegate UpdateDeviceLine1 { get; set; }
        public SPlusStringDelegate UpdateDeviceLine2 { get; set; }
        public SPlusStringDelegate UpdateDeviceLine3 { get; set; }
        public SPlusStringDelegate UpdateDeviceUrl { get; set; }

        #endregion

        public void ReportConnectionState(bool connected)
        {
            // OfflineState equals connected only when the state is about to flip, so this logs
            // once per transition; for example, offline true with connected true logs ONLINE.
            if (this.OfflineState == connected)
            {
                this.LogMessage(LogLevel.Notice, "BluOS: Player connection: '{0}'", connected ? "ONLINE" : "OFFLINE");
            }

            if (UpdateConnectionState != null)
            {
                // S+ receives 1 for connected and 0 otherwise on every call, even when nothing
                // changed.
                UpdateConnectionState((ushort)(connected ? 1 : 0));
            }

            // Setting OfflineState raises the status message and, when going offline, clears the
            // player state; an unchanged value does nothing.
            this.OfflineState = !connected;

            // The registry is updated on every report, not only on transitions.
            PlayerRegistry.UpdatePlayer(this);
        }

        #region Debugger

        /// <summary>
        /// 
        /// </summary>
        public bool DebugIsOn { get; set; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dbgOn"></param>
        public void Debug(ushort dbgOn)
        {
            // Any nonzero value turns debug on, and the same flag switches the player API's
            // verbose logging.
            this.DebugIsOn = dbgOn != 0;
            _BluOSApi.SetVerbose(this.DebugIsOn);

            CrestronConsole.PrintLine("'{0}:{1}' BluOS Debug: {2}", _BluOSApi.GetName(), this.HostPort, this.DebugIsOn);
        }
        #endregion

        /// <summary>
        /// The address and port are both read from the player API object on each access.
        /// </summary>
        public IPAddress HostIpAddress { get { return _BluOSApi.GetAddress(); } }

        public ushort HostPort { get { return _BluOSApi.GetPort(); } }

        public SimplSharpString SpPlayerName { get { return new SimplSharpString(PlayerName); } }

        public SimplSharpString SpPlayerIconUrl { get { return new SimplSharpString(this.PlayerIconURL); } }

        public string FormUrl(string url)
        {
            // Builds a full URL from the given url and the player's current host address and port.
            return BluOsPlayer.BuildUrl(HostIpAddress.ToString(), HostPort, url);
        }
    }
}
