/*
 * Controls one BluOS player over HTTP. Playback, queue, preset and browse commands go through a
 * paced command client that retries failures, volume and mute use a second client, and a
 * background thread long-polls /Status for state changes. Connect must run first, because it
 * builds the clients, timers and events and starts the poll thread. Poll and volume replies are
 * parsed into the shared deviceState and handed to the owning BluOSClient under stateLock, and
 * each good status reply is followed by a /SyncStatus request whose result goes to the owner as
 * device information. The owner is told of connection changes only when the flag actually flips.
 */
namespace solriRo
{
using System;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

using solriRo;
using Zenvatix.SimplSharp.BluOS;


/// <summary>
/// Before Connect the command client is null, so the command methods log a warning and return
/// false.
/// </summary>
internal sealed class BluOsPlayer
{
    
    
    #region Delegates 
    
    /// <summary>
    /// Travels as the user object of DispatchAsyncEx, so OnCommandResponse can log the path and
    /// resend the same path and callback on a retry.
    /// </summary>
    private sealed class RequestState
    {
        
        public string Path;
        
        public ResponseHandler Callback;
    }
    
    /// <summary>
    ///  <para>Described like a void method with no parameters.</para>
    /// </summary>
    public delegate void StateChangedHandler();
    
    #endregion
    
    /// <summary>
    /// Holds IPAddress.None until Connect replaces it with one for the real address and port.
    /// PreviousTrack, NextTrack and SkipTrack read their URLs from it.
    /// </summary>
    private BluOsDeviceState deviceState = new BluOsDeviceState(IPAddress.None, DefaultPort);
    /// <summary>
    /// The volume reply and the status poll come back on two threads; each parses into deviceState and
    /// applies its change flags under this lock, so that neither clears the other's flags.
    /// </summary>
    private readonly CCriticalSection stateLock = new CCriticalSection();
    private IPAddress address;
    private ushort port;
    private BluOSClient client;
    private bool connected = false;
    /// <summary>
    /// Counts retries of the current command. SendCommand zeroes it, each retry adds one, and a
    /// connection change zeroes it again. One counter serves every command.
    /// </summary>
    private int retryCount = 0;
    /// <summary>
    /// Set when a /SyncStatus reply has been applied, and cleared whenever SetConnected(false)
    /// runs.
    /// </summary>
    private bool syncReceived = false;
    private HttpClient commandClient = null;
    /// <summary>
    /// commandTimer and commandEvent pace commands: DispatchCommand takes the signal and restarts
    /// the timer, and only the timer gives the signal back, so dispatches are at least
    /// CommandTimerMs apart.
    /// </summary>
    private CTimer commandTimer = null;
    private CEvent commandEvent = null;
    /// <summary>
    /// The last level sent, -1 when none is known to have gone out, so that any level is sent.
    /// </summary>
    public int VolumeLevel = -1;
    private HttpClient volumeClient = null;
    /// <summary>
    /// Volume pacing works the same way, but a volume reply or a failed volume dispatch also sets
    /// the event, so the next volume request waits for the reply or for VolumeTimerMs, whichever
    /// comes first.
    /// </summary>
    private CTimer volumeTimer = null;
    private CEvent volumeEvent = null;
    /// <summary>
    /// Set before the poll thread is queued, so repeated Connect calls start only one thread. The
    /// thread loops while this stays true.
    /// </summary>
    private bool longPollRunning;
    /// <summary>
    ///  <para>Need it for the ETAG...</para>
    /// </summary>
    private string etag;
    private string name;
    private bool verbose = false;
    private StateChangedHandler stateChangedHandler;
    public static readonly ushort DefaultPort = 11000;
    /// <summary>
    /// HttpClient timeouts are in seconds and the ...Ms values are timer milliseconds. The poll
    /// client waits LongPollTimeout + LongPollTimeoutMargin = 120 s, longer than the 100 s timeout
    /// it asks the player for, so a held request is not cut off on the client side.
    /// </summary>
    private static readonly int LongPollTimeoutMargin = 20;
    private static readonly int CommandTimeout = 5;
    private static readonly int VolumeTimeout = 2;
    private static readonly int VolumeTimerMs = 2500;
    private static readonly int CommandTimerMs = 1000;
    /// <summary>
    /// Up to four resends follow the first attempt, so a single command is tried at most five
    /// times.
    /// </summary>
    private static readonly int MaxRetries = 4;
    private static readonly int LongPollTimeout = 100;
    
    public string GetName()
    {
        return this.name;
    }
    
    public void SetName(string value)
    {
        this.name = value;
    }
    
    public Crestron.SimplSharp.IPAddress GetAddress()
    {
        return this.address;
    }
    
    public bool IsVerbose()
    {
        return this.verbose;
    }
    
    public void SetVerbose(bool value)
    {
        this.verbose = value;
    }
    
    public ushort GetPort()
    {
        return port;
    }
    
    public StateChangedHandler GetStateChangedHandler()
    {
        return stateChangedHandler;
    }
    
    public void SetStateChangedHandler(StateChangedHandler handler)
    {
        stateChangedHandler = handler;
    }
    
    /// <summary>
    /// The port is DefaultPort plus the offset, so an offset of 2 gives port 11002. The long-poll
    /// thread starts last, once the clients, timers, events and deviceState that its first status
    /// uses are in place. Calling Connect again keeps existing clients and timers but replaces
    /// deviceState.
    /// </summary>
    public void Connect(BluOSClient owner, string playerName, IPAddress hostAddress, ushort portOffset)
    {
        SetName(playerName);
        this.address = hostAddress;
        this.port = (ushort)(DefaultPort + portOffset);
        this.client = owner;
        if (commandClient == null)
        {
            // The same method also replaces a client after a failed dispatch or a transport error.
            CreateCommandClient();
        }
        if (commandTimer == null)
        {
            commandTimer = new CTimer(new CTimerCallbackFunction(OnCommandTimer), -1);
        }
        if (commandEvent == null)
        {
            commandEvent = new CEvent(true, true);
        }
        if (volumeClient == null)
        {
            CreateVolumeClient();
        }
        if (volumeTimer == null)
        {
            volumeTimer = new CTimer(new CTimerCallbackFunction(OnVolumeTimer), -1);
        }
        if (volumeEvent == null)
        {
            volumeEvent = new CEvent(true, true);
        }
        // Replaced after the clients exist. The poll thread and the reply handlers read this field
        // on every use, so they move to the new object.
        this.deviceState = new BluOsDeviceState(this.address, port);
        StartLongPoll();
    }
    /// <summary>
    ///  <para>Support methods</para>
    /// </summary>
    private void CreateCommandClient()
    {
        // Commands get the longer CommandTimeout. Each call discards the old client by overwriting
        // the field.
        commandClient = new HttpClient();
        commandClient.TimeoutEnabled = true;
        commandClient.EnableNagle = true;
        commandClient.Timeout = CommandTimeout;
        commandClient.UserAgent = "ZenvatixMSM/1.0";
    }
    /// <summary>
    ///  <para>HttpClient management</para>
    /// </summary>
    private void OnCommandTimer(object userObject)
    {
        // Fires CommandTimerMs after the last dispatch and re-arms commandEvent, letting the next
        // waiting DispatchCommand through.
        commandEvent.Set();
    }
    
    /// <summary>
    /// Starts a fresh command, so retryCount goes back to zero. Retries call DispatchCommand
    /// directly, which keeps the count.
    /// </summary>
    private bool SendCommand(string path, ResponseHandler callback)
    {
        this.retryCount = 0;
        return DispatchCommand(path, callback);
    }
    
    /// <summary>
    /// Blocks the calling thread on commandEvent, for up to CommandTimerMs after the previous
    /// dispatch, then sends asynchronously. True means only that the request was queued; the reply
    /// is handled in OnCommandResponse.
    /// </summary>
    private bool DispatchCommand(string path, ResponseHandler callback)
    {
        if (this.commandClient != null)
        {
            try
            {
                RequestState state = new RequestState();
                state.Path = path;
                state.Callback = callback;
                this.commandEvent.Wait();
                this.commandTimer.Reset(CommandTimerMs);
                HttpClientRequest request = new HttpClientRequest();
                request.RequestType = RequestType.Get;
                request.Url.Parse(BluOsPlayer.BuildUrl(this.address.ToString(), this.port, path));
                if (CrestronEnvironment.OSVersion.Version.Major >= 2)
                {
                    request.Header.AddHeader(new HttpHeader("Connection", "keep-alive"));
                }
                request.Header.AddHeader(new HttpHeader("Accept-Language", GetAcceptLanguage()));
                HttpClient.DISPATCHASYNC_ERROR result = this.commandClient.DispatchAsyncEx(request, this.OnCommandResponse, state);
                if (result == HttpClient.DISPATCHASYNC_ERROR.SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "HTTP API Error - {0} from {1}", ex.Message, path);
            }
            // Reached after an exception or a non-SUCCESS dispatch result: a new client replaces
            // the failed one and the player is marked disconnected, which also tells deviceState
            // to refresh.
            CreateCommandClient();
            SetConnected(false);
        }
        else
        {
            Log(LogLevel.Warning, "BluOS: A command was attempted on an uninitialised client: " + path);
        }
        return false;
    }
    
    /// <summary>
    /// Handles each command reply. Codes 1xx and 2xx mark the player connected and run the
    /// callback. A 404 does the same, so a callback can receive a 404 reply. Codes 400 and 5xx are
    /// resent up to MaxRetries, and any other code is only logged, so the callback never runs.
    /// </summary>
    private void OnCommandResponse(HttpClientResponse response, HTTP_CALLBACK_ERROR error, object userObject)
    {
        RequestState state = userObject as RequestState;
        if (error == HTTP_CALLBACK_ERROR.COMPLETED)
        {
            if (response.Code >= 100 && response.Code <= 299)
            {
                Log(LogLevel.Trace, "'{0}' returned '{1}'", state.Path, BluOsPlayer.ReadContentUtf8(response));
                SetConnected(true);
                if (state.Callback != null)
                {
                    state.Callback(response);
                }
            }
            else
            {
                Log(LogLevel.Information, "Call ({0}) failed with '{1}' and '{2}'.", state.Path, response.Code, (String.IsNullOrEmpty(response.ContentString) ? "<No Content>" : response.ContentString));
                if (response.Code == 400 || (response.Code >= 500 && response.Code <= 599))
                {
                    retryCount++;
                    // Example: the fifth failure makes retryCount 5, which exceeds MaxRetries, so
                    // the command is dropped without changing the connection state.
                    if (retryCount <= MaxRetries)
                    {
                        if (IsVerbose())
                        {
                            Log(LogLevel.Information, "Retrying ({0}/{1})...", retryCount, MaxRetries);
                        }
                        DispatchCommand(state.Path, state.Callback);
                        return;
                    }
                }
                else if (response.Code == 404)
                {
                    Log(LogLevel.Trace, "'{0}' returned NOT FOUND '{1}'", state.Path, BluOsPlayer.ReadContentUtf8(response));
                    SetConnected(true);
                    if (state.Callback != null)
                    {
                        state.Callback(response);
                    }
                }
            }
        }
        else
        {
            // The request never completed, so the client is rebuilt before the resend. Only when
            // the retries run out is the player marked disconnected.
            CreateCommandClient();
            this.retryCount++;
            Log(LogLevel.Trace, "New client... Retries = '{0}'", retryCount);
            if (retryCount <= MaxRetries)
            {
                if (IsVerbose())
                {
                    Log(LogLevel.Information, "Retrying ({0}/{1})...", retryCount, MaxRetries);
                }
                DispatchCommand(state.Path, state.Callback);
                return;
            }
            SetConnected(false);
        }
    }
    /// <summary>
    ///  <para>Helper functions</para>
    /// </summary>
    public bool Play()
    {
        return SendCommand("/Play", null);
    }
    
    public bool Pause()
    {
        return SendCommand("/Pause", null);
    }
    
    public bool Stop()
    {
        return SendCommand("/Stop", null);
    }
    
    public bool PreviousTrack()
    {
        // Uses the back URL the player last reported if there is one, else the fixed /Back path.
        // BuildUrl accepts both full http URLs and bare paths.
        if (string.IsNullOrEmpty(deviceState.GetBackUrl()))
        {
            return SendCommand("/Back", null);
        }
        return SendCommand(deviceState.GetBackUrl(), null);
    }
    
    public bool NextTrack()
    {
        // Same choice as PreviousTrack, using the skip URL or /Skip.
        if (string.IsNullOrEmpty(deviceState.GetSkipUrl()))
        {
            return SendCommand("/Skip", null);
        }
        return SendCommand(deviceState.GetSkipUrl(), null);
    }
    
    public bool SetMute(bool mute)
    {
        // Goes through the volume client rather than the command queue, and leaves VolumeLevel
        // unchanged.
        return SendVolumeCommand(string.Format("/Volume?mute={0}", (mute ? 1 : 0)));
    }
    
    public bool SetVolume(int level)
    {
        // Sends only when the level changes. A send that fails resets VolumeLevel, so the same level
        // can be asked for again. VolumeLevel is public, so code that writes it directly can
        // suppress the next SetVolume with the same value.
        if (VolumeLevel != level)
        {
            VolumeLevel = level;
            return SendVolumeCommand(string.Format("/Volume?level={0}", level));
        }
        return true;
    }
    
    public bool SetRepeat(BluOsDeviceState.RepeatMode mode)
    {
        return SendCommand(string.Format("/Repeat?state={0}", (int)mode), null);
    }
    
    public bool SetShuffle(bool shuffle)
    {
        return SendCommand(string.Format("/Shuffle?state={0}", (shuffle ? 1 : 0)), null);
    }
    
    public void SeekTo(int seconds)
    {
        SendCommand(string.Format("/Play?seek={0}", seconds), null);
    }
    
    public bool SkipTrack(bool love)
    {
        // Love and ban work only through the URLs the player last supplied. With no such URL,
        // nothing is sent and false is returned.
        if (love && !string.IsNullOrEmpty(deviceState.GetLoveUrl()))
        {
            return SendCommand(deviceState.GetLoveUrl(), null);
        }
        else if (!love && !string.IsNullOrEmpty(deviceState.GetBanUrl()))
        {
            return SendCommand(deviceState.GetBanUrl(), null);
        }
        return false;
    }
    
    public bool GetPlaylist(ResponseHandler callback)
    {
        return SendCommand("/Playlist?length=1", callback);
    }
    
    public bool GetPlaylistRange(int start, int count, ResponseHandler callback)
    {
        // The end index is inclusive: start 10 and count 5 ask for items 10 to 14.
        return SendCommand(string.Format("/Playlist?start={0}&end={1}", start, start + count - 1), callback);
    }
    /// <summary>
    ///  <para>Fires off a message to tell the player to update the playQueue</para>
    /// </summary>
    public void RefreshQueueItems(int start, int count)
    {
        // Only forwards to the owning client; no request is sent here. The notify methods below do
        // the same.
        client.RefreshPlayQueueItems(start, count);
    }
    
    public void NotifyQueueUpdated(int length)
    {
        client.RaisePlayQueueUpdate(length);
    }
    
    public void PlayQueueItem(int id)
    {
        SendCommand(string.Format("/Play?id={0}", id), null);
    }
    
    public void DeleteQueueItem(int id)
    {
        SendCommand(string.Format("/Delete?id={0}", id), null);
    }
    
    public void ClearQueue()
    {
        SendCommand("/Clear", null);
    }
    
    public bool GetPresets(ResponseHandler callback)
    {
        return SendCommand("/Presets", callback);
    }
    /// <summary>
    ///  <para>Fires off a message to tell the player to update the presets</para>
    /// </summary>
    public void NotifyPresetsUpdated(int count)
    {
        client.RaisePresetsUpdate(count);
    }
    
    public void PlayPreset(int id)
    {
        SendCommand(string.Format("/Preset?id={0}", id), null);
    }
    
    public bool GetBrowseRoot(ResponseHandler callback)
    {
        return SendCommand("/Browse", callback);
    }
    /// <summary>
    ///  <para>Fires off a message to tell the player to update the browseable services</para>
    /// </summary>
    public void NotifyBrowseableServicesUpdated(int count)
    {
        client.RaiseBrowseableServicesUpdate(count);
    }
    
    public void SendRawCommand(string path)
    {
        SendCommand(path, null);
    }
    
    public void BrowseKey(string key, string query, ResponseHandler callback)
    {
        if (string.IsNullOrEmpty(query))
        {
            // Key and query are URL-encoded, and a null or empty query leaves out the q parameter.
            SendCommand(string.Format("/Browse?key={0}", HttpUtility.UrlEncode(key)), callback);
        }
        else
        {
            SendCommand(string.Format("/Browse?key={0}&q={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(query)), callback);
        }
    }
    
    /// <summary>
    /// Same settings as the command client, but with the shorter VolumeTimeout.
    /// </summary>
    private void CreateVolumeClient()
    {
        volumeClient = new HttpClient();
        volumeClient.TimeoutEnabled = true;
        volumeClient.EnableNagle = true;
        volumeClient.Timeout = VolumeTimeout;
        volumeClient.UserAgent = "ZenvatixMSM/1.0";
    }
    
    /// <summary>
    /// Waits for the previous volume reply or for VolumeTimerMs, then sends. Unlike DispatchCommand
    /// it has no retries and no null check, so Connect must have run before it.
    /// </summary>
    private bool SendVolumeCommand(string path)
    {
        volumeEvent.Wait();
        volumeTimer.Reset(VolumeTimerMs);
        HttpClientRequest request = new HttpClientRequest();
        request.RequestType = RequestType.Get;
        request.Url.Parse(BluOsPlayer.BuildUrl(this.address.ToString(), this.port, path));
        if (CrestronEnvironment.OSVersion.Version.Major >= 2)
        {
            request.Header.AddHeader(new HttpHeader("Connection", "keep-alive"));
        }
        request.Header.AddHeader(new HttpHeader("Accept-Language", GetAcceptLanguage()));
        try
        {
            HttpClient.DISPATCHASYNC_ERROR result = volumeClient.DispatchAsync(request, this.OnVolumeResponse);
            if (result == HttpClient.DISPATCHASYNC_ERROR.SUCCESS)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Volume API Error - {0} from {1}", ex.Message, path);
            SetConnected(false);
        }
        // On failure the client is rebuilt and VolumeLevel is forgotten, so SetVolume will resend.
        // The event is set at once because no reply will arrive to set it. Only an exception, not
        // a failed result code, marks the player disconnected.
        CreateVolumeClient();
        VolumeLevel = -1;
        volumeEvent.Set();
        return false;
    }
    
    /// <summary>
    /// Parses a reply into deviceState and applies its change flags to the owner, both under
    /// stateLock.
    /// </summary>
    private void ApplyReply(Action parse)
    {
        try
        {
            stateLock.Enter();
            parse();
            client.ApplyDeviceState(deviceState);
        }
        finally
        {
            stateLock.Leave();
        }
    }
    
    private void OnVolumeTimer(object userObject)
    {
        volumeEvent.Set();
    }
    
    /// <summary>
    /// A 200 reply carries the volume status, which is parsed under stateLock. A transport error
    /// rebuilds the client and forgets VolumeLevel. A completed non-200 reply changes nothing.
    /// </summary>
    private void OnVolumeResponse(HttpClientResponse response, HTTP_CALLBACK_ERROR error)
    {
        if (error == HTTP_CALLBACK_ERROR.COMPLETED)
        {
            if (response.Code == 200)
            {
                ApplyReply(() => deviceState.ParseVolumeStatus(BluOsPlayer.ReadContentUtf8(response)));
                SetConnected(true);
            }
        }
        else
        {
            CreateVolumeClient();
            VolumeLevel = -1;
        }
        // Stopping the timer and setting the event here lets the next volume request go as soon as
        // this reply is in, instead of after the full VolumeTimerMs.
        volumeTimer.Stop();
        volumeEvent.Set();
    }
    /// <summary>
    ///  <para>URL Helper</para>
    /// </summary>
    public static string ReadContentUtf8(HttpClientResponse response)
    {
        // Decodes exactly ContentLength bytes of the body as UTF-8.
        return Encoding.UTF8.GetString(response.ContentBytes, 0, response.ContentLength);
    }
    
    public static string BuildUrl(string host, int port, string path)
    {
        if (path.StartsWith("http"))
        {
            return path;
        }
        else
        {
            return "http://" + host + ":" + port + path;
        }
    }
    /// <summary>
    ///  <para>Session management</para>
    /// </summary>
    public TransLanguage GetLanguage()
    {
        return client.translationLanguage;
    }
    
    private string GetAcceptLanguage()
    {
        // Four languages map to fixed tags; any other value is sent as its enum name.
        switch (client.translationLanguage)
        {
            case TransLanguage.enGB:
                return "en-GB";
            case TransLanguage.enUS:
                return "en-US";
            case TransLanguage.frFR:
                return "fr-FR";
            case TransLanguage.frCA:
                return "fr-CA";
            default:
                return client.translationLanguage.ToString();
        }
    }
    /// <summary>
    ///  <para>Debugging and call backs</para>
    /// </summary>
    public void Log(LogLevel level, string format, params object[] args)
    {
        // When verbose, every level goes to Logger. Only Information, Warning and Error also reach
        // ErrorLog, so Trace lines appear only in verbose mode.
        string message = String.Format(format, args);
        string line = String.Format("BluOS '{0}': {1}", GetName(), message);
        if (IsVerbose())
        {
            Logger.Write(line);
        }
        switch (level)
        {
            case LogLevel.Information:
                ErrorLog.Notice(line);
                break;
            case LogLevel.Warning:
                ErrorLog.Warn(line);
                break;
            case LogLevel.Error:
                ErrorLog.Error(line);
                break;
        }
    }
    
    private void SetConnected(bool isConnected)
    {
        // The owner hears only real changes, and retryCount is zeroed at that point. An exception
        // from the owner is logged, and the flag has already changed.
        if (isConnected != connected)
        {
            connected = isConnected;
            try
            {
                retryCount = 0;
                client.ReportConnectionState(isConnected);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Problem reporting connection state changed: " + ex.Message);
            }
        }
        // Runs on every disconnected report, even a repeated one: deviceState is told to refresh
        // and syncReceived is cleared.
        if (!isConnected)
        {
            deviceState.ForceRefresh();
            syncReceived = false;
        }
    }
    
    private void StartLongPoll()
    {
        if (!longPollRunning)
        {
            longPollRunning = true;
            CrestronInvoke.BeginInvoke(LongPollThread);
        }
    }
    
    /// <summary>
    /// Sends one blocking /Status request at a time on its own thread. With an etag, the request
    /// names the last state seen. Each 200 reply stores the new etag, marks the player connected,
    /// parses the status under stateLock and then asks for /SyncStatus. A non-200 reply or an
    /// exception starts the next request at once, with no pause.
    /// </summary>
    private void LongPollThread(object userObject)
    {
        Log(LogLevel.Information, "LongPoll: Starting Long Poll thread...");
        while (longPollRunning)
        {
            // A new client each pass, disposed by the using block, so no poll client is kept
            // between requests.
            using (HttpClient pollClient = new HttpClient())
            {
                pollClient.TimeoutEnabled = true;
                pollClient.EnableNagle = true;
                pollClient.Timeout = LongPollTimeout + LongPollTimeoutMargin;
                pollClient.UserAgent = "ZenvatixMSM/1.0";
                HttpClientRequest request = new HttpClientRequest();
                request.RequestType = RequestType.Get;
                if (string.IsNullOrEmpty(this.etag))
                {
                    request.Url.Parse(BluOsPlayer.BuildUrl(this.address.ToString(), this.port, String.Format("{0}?timeout={1}", "/Status", LongPollTimeout)));
                }
                else
                {
                    request.Url.Parse(BluOsPlayer.BuildUrl(this.address.ToString(), this.port, String.Format("{0}?timeout={1}&etag={2}", "/Status", LongPollTimeout, this.etag)));
                }
                if (CrestronEnvironment.OSVersion.Version.Major >= 2)
                {
                    request.Header.AddHeader(new HttpHeader("Connection", "keep-alive"));
                }
                request.Header.AddHeader(new HttpHeader("Accept-Language", GetAcceptLanguage()));
                try
                {
                    HttpClientResponse response = pollClient.Dispatch(request);
                    if (response.Code == 200)
                    {
                        // The etag comes from the status element's etag attribute and is read
                        // before the status is parsed. An empty result means the next request
                        // sends none.
                        this.etag = XmlHelper.ReadStringAttribute(BluOsPlayer.ReadContentUtf8(response), "status", "etag");
                        SetConnected(true);
                        ApplyReply(() => deviceState.ParseStatus(BluOsPlayer.ReadContentUtf8(response)));
                        // RequestSyncStatus goes through the paced command queue, so this thread
                        // can block in DispatchCommand for up to CommandTimerMs before it polls
                        // again.
                        RequestSyncStatus();
                    }
                }
                catch (Exception)
                {
                    SetConnected(false);
                }
            }
        }
        Log(LogLevel.Information, "LongPoll: Terminating Long Poll thread");
    }
    /// <summary>
    ///  <para>Player Sync Status</para>
    /// </summary>
    public bool RequestSyncStatus()
    {
        // OnSyncStatus runs only if OnCommandResponse accepts the reply, which means a 1xx, 2xx or
        // 404 code.
        return SendCommand("/SyncStatus", OnSyncStatus);
    }
    
    private void OnSyncStatus(HttpClientResponse response)
    {
        // Builds the device information from the reply body with this player's address and port,
        // marks sync as received and passes the result to the owner.
        BluOsDeviceInformation state = new BluOsDeviceInformation(this.address, this.port, BluOsPlayer.ReadContentUtf8(response));
        if (state != null)
        {
            syncReceived = true;
            client.ApplyDeviceInfo(state);
        }
    }
}
}
