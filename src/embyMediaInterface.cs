/*
 * Connects a movie-poster display host to a media server through the MediaBrowser ApiClient and
 * watches one client session, picked by matching deviceIDtoWatch against each session's DeviceId
 * or DeviceName. The host must call setPluginConfigLocation first, because it sets
 * ConfigRootLocation and writes a default config.xml. loadSettings then reads that config into the
 * fields, and InitInterface builds mediaPlayerClient from them. After that, startListening runs a
 * poll thread that compares the cached playStatus with getPlaybackStatus and raises
 * PlaybackStarted or PlaybackStopped on a change. The other query methods share mediaPlayerClient
 * and answer the host on demand; some failure paths call InitInterface again to rebuild the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MediaPlayerInterface;
using System.IO;
using System.Net.Sockets;
using System.Net;
using MediaBrowser.ApiInteraction;
using MoviePosterCommon;
using System.Threading.Tasks;

namespace EmbyMediaInterface
{
    public class embyMediaInterface : MediaPlayerInterface.MediaPlayerInterface.IMediaPlayerInterface
    {
        private const string defaultconf = "<?xml version=\"1.0\"?>\r\n<settings>\r\n  <setting>\r\n   <settingorder>0</settingorder>\r\n    <datatype>bool</datatype>\r\n    <settingname>active</settingname>\r\n\t<settingdescription>Indicates whether this plugin should be active</settingdescription>\r\n    <settingdata>False</settingdata>\r\n  </setting>\r\n  <setting>\r\n    <settingorder>1</settingorder>\r\n    <datatype>int</datatype>\r\n    <settingname>priority</settingname>\r\n    <settingdescription>Plugin Priority. A lower Value indicates a higher priority.</settingdescription>\r\n    <settingdata>4</settingdata>\r\n  </setting>\r\n  <setting>\r\n   <settingorder>2</settingorder>\r\n    <datatype>string</datatype>\r\n    <settingname>serveraddress</settingname>\r\n\t<settingdescription>IP address of the EMBY server</settingdescription>\r\n    <settingdata>127.0.0.1</settingdata>\r\n  </setting>\r\n  <setting>\r\n   <settingorder>3</settingorder>\r\n    <datatype>int</datatype>\r\n    <settingname>serverport</settingname>\r\n\t<settingdescription>Newtwork port the EMBY server is running on</settingdescription>\r\n    <settingdata>8096</settingdata>\r\n  </setting>\r\n  <setting>\r\n   <settingorder>4</settingorder>\r\n    <datatype>string</datatype>\r\n    <settingname>deviceidtowatch</settingname>\r\n\t<settingdescription>Device ID or Device Name for the EMBY Client to watch</settingdescription>\r\n    <settingdata></settingdata>\r\n  </setting>\r\n  <setting>\r\n   <settingorder>5</settingorder>\r\n    <datatype>string</datatype>\r\n    <settingname>apikey</settingname>\r\n\t<settingdescription>EMBY Api Key. This can be found or generated on MB server, Advanced, Security.</settingdescription>\r\n    <settingdata></settingdata>\r\n  </setting>\r\n  <setting>\r\n   <settingorder>6</settingorder>\r\n    <datatype>bool</datatype>\r\n    <settingname>uselibrary</settingname>\r\n    <settingdescription>Indicates whether this plugin should be used to populate the poster list from the EMBY movie library.</settingdescription>\r\n    <settingdata>False</settingdata>\r\n  </setting>\r\n<setting>\r\n   <settingorder>7</settingorder>\r\n    <datatype>bool</datatype>\r\n    <settingname>onlyrecent</settingname>\r\n    <settingdescription>Indicates whether only recently added movies should be loaded from the EMBY library.</settingdescription>\r\n    <settingdata>False</settingdata>\r\n  </setting>\r\n<setting>\r\n   <settingorder>8</settingorder>\r\n    <datatype>int</datatype>\r\n    <settingname>pollfrequency</settingname>\r\n    <settingdescription>Polling frequency in milliseconds.</settingdescription>\r\n    <settingdata>1000</settingdata>\r\n  </setting>\r\n</settings>";

        /// <summary>
        /// Starts as a fresh GUID in the constructor. loadSettings replaces it with the name of the
        /// folder holding this assembly, and it is stamped on every connection-status event this
        /// class raises.
        /// </summary>
        string pluginID;

        /// <summary>
        /// Sent as the client name to every ApiClient built here, in both InitInterface and
        /// testConnection.
        /// </summary>
        private static string clientName = "MoviePoster Emby Plugin";
        /// <summary>
        /// Sent as the DeviceId of every ApiClient built here.
        /// </summary>
        private static string clientID = "YOUR_CLIENT_ID";
        private static string deviceName = "MoviePoster";
        /// <summary>
        /// Empty until loadSettings fills it with the calling assembly's version, so a client built
        /// before loadSettings reports an empty application version.
        /// </summary>
        private static string ApplicationVersion = "";
        public event EventHandler<EventArgs> AddToLog;
        /// <summary>
        /// Set to false by the constructor and by InitInterface; this class never assigns it any
        /// other value.
        /// </summary>
        public bool tcpConnected { get; internal set; }
        public class posterEventArgs : EventArgs
        {
        }
        /// <summary>
        /// Carries the new status when the poll loop raises PlaybackStarted or PlaybackStopped.
        /// </summary>
        public class playbackEventArgs : EventArgs
        {
            public playbackStatus status { get; set; }
        }
        /// <summary>
        /// The events raised in this file use MediaPlayerInterface.connectionStatusEventArgs, which
        /// also carries pluginID and icon fields, not this nested class.
        /// </summary>
        public class connectionStatusEventArgs : EventArgs
        {
            public bool isConnected { get; set; }
            public string connectedHostProperties { get; set; }
        }
        /// <summary>
        /// Null until InitInterface succeeds. Every server query goes through it, so a query made
        /// before then throws and lands in that method's catch, if it has one.
        /// </summary>
        private MediaBrowser.ApiInteraction.ApiClient mediaPlayerClient;
        private Thread listenThread;
        /// <summary>
        /// The last status the poll loop acted on. Events fire only when a fresh status differs
        /// from it.
        /// </summary>
        private playbackStatus playStatus;
        /// <summary>
        /// Set true by startListening and false by stopListening.
        /// </summary>
        private bool listenForMediaPlayer;
        /// <summary>
        /// Compared with both DeviceId and DeviceName of every server session, so either one can
        /// name the watched client.
        /// </summary>
        private string deviceIDtoWatch;
        /// <summary>
        /// When true, getPosterLibrary asks for only the 30 most recently created items.
        /// </summary>
        public bool onlygetrecentfromlibrary = true;
        private string ServerAddress;
        private int ServerPort;
        private int priority;
        private string apiKey = "";
        /// <summary>
        /// Milliseconds the poll loop sleeps after each check, including after a check that threw.
        /// </summary>
        private int pollfrequency = 1000;
        /// <summary>
        /// Gates getPosterLibrary: when false, it returns an empty list without contacting the
        /// server.
        /// </summary>
        public bool getposterlistfromlibrary;
        /// <summary>
        /// Filled by loadSettings and returned as the same object by getSettings.
        /// </summary>
        private MediaPlayerSettings pluginSettings = new MediaPlayerSettings();
        private string ServerString;
        private bool active;
        /// <summary>
        /// Sets only defaults: a new pluginID, the watched device, a stopped status and
        /// tcpConnected false. No server client exists until loadSettings and InitInterface have
        /// run.
        /// </summary>
        public embyMediaInterface()
        {
            pluginID = Guid.NewGuid().ToString();

            apiKey = "";
            // Replaced by the deviceidtowatch setting when loadSettings runs.
            deviceIDtoWatch = "THINKPAD";
            MediaBrowser.Model.Session.ClientCapabilities capabilities = new MediaBrowser.Model.Session.ClientCapabilities()
            {
                DeviceProfile = new MediaBrowser.Model.Dlna.DeviceProfile()
                {
                    FriendlyName = "MoviePoster",
                    Id = "MoviePoster",
                    Name = "MoviePoster",
                    UserId = "",
                    Manufacturer = "MoviePoster"
                },
                MessageCallbackUrl = "",
                PlayableMediaTypes = new List<String>()
            };

            MediaBrowser.ApiInteraction.Device device = new MediaBrowser.ApiInteraction.Device();
            device.DeviceName = deviceName;
            device.DeviceId = clientID;
            MediaBrowser.ApiInteraction.Cryptography.CryptographyProvider cryptographyProvider = new MediaBrowser.ApiInteraction.Cryptography.CryptographyProvider();
            playStatus = playbackStatus.stopped;
            try
            {
                MediaBrowser.Model.Logging.ILogger logger = new MediaBrowser.Model.Logging.NullLogger();
            }
            catch
            {
            }
            tcpConnected = false;
        }

        public event EventHandler mediaPlayerCommandRecieved;
        /// <summary>
        /// Each raiser copies the event to a local before the null check, so a handler that
        /// unsubscribes on another thread between the check and the call cannot cause a null
        /// invocation.
        /// </summary>
        protected virtual void OnMediaPlayerCommandRecieved(EventArgs e)
        {
            EventHandler handler = mediaPlayerCommandRecieved;
            if (handler != null)
            {
                handler(this, e);
            }

        }



        public event EventHandler PlaybackStarted;
        /// <summary>
        /// Raised by the poll loop when the watched session moves into playing.
        /// </summary>
        protected virtual void OnPlaybackStarted(EventArgs e)
        {
            EventHandler handler = PlaybackStarted;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        public event EventHandler PlaybackStopped;
        /// <summary>
        /// Raised by the poll loop when the watched session moves into stopped from playing or
        /// paused.
        /// </summary>
        protected virtual void OnPlaybackStopped(EventArgs e)
        {
            EventHandler handler = PlaybackStopped;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler ProgressUpdated;
        protected virtual void OnProgressUpdated(EventArgs e)
        {
            EventHandler handler = ProgressUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }



        public event EventHandler showTheaterInfo;
        protected virtual void OnShowTheaterInfo(EventArgs e)
        {
            EventHandler handler = showTheaterInfo;
            if (handler != null)
            {
                handler(this, e);
            }

        }


        public event EventHandler showPoster;
        protected virtual void OnShowPoster(EventArgs e)
        {
            EventHandler handler = showPoster;
            if (handler != null)
            {
                handler(this, e);
            }

        }
        public event EventHandler showTrailer;
        protected virtual void OnShowTrailer(EventArgs e)
        {
            EventHandler handler = showTrailer;
            if (handler != null)
            {
                handler(this, e);
            }

        }

        public event EventHandler hideTrailer;
        protected virtual void OnHideTrailer(EventArgs e)
        {
            EventHandler handler = hideTrailer;
            if (handler != null)
            {
                handler(this, e);
            }

        }

        /// <summary>
        /// Occurs when [media player connection status changed].
        /// </summary>
        public event EventHandler mediaPlayerConnectionStatusChanged;
        /// <summary>
        /// Raised by getConnectedHostProperties on success and on failure, with the host text,
        /// connection flag and status icon.
        /// </summary>
        protected virtual void OnMediaPlayerConnectionStatusChanged(EventArgs e)
        {
            EventHandler handler = mediaPlayerConnectionStatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler testMediaPlayerConnectionStatusChanged;
        /// <summary>
        /// Raised only by testConnection, which keeps test results apart from the live connection
        /// status.
        /// </summary>
        protected virtual void OnTestMediaPlayerConnectionStatusChanged(EventArgs e)
        {
            EventHandler handler = testMediaPlayerConnectionStatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        /// <summary>
        /// Builds a new ApiClient for the server named by ServerAddress and ServerPort, which
        /// loadSettings must have set first. It applies the API key as authentication and hooks the
        /// remote-logout handler. Errors are only written to the console and it returns true in
        /// every case. If the ApiClient constructor throws, mediaPlayerClient keeps its previous
        /// value, possibly null.
        /// </summary>
        public bool InitInterface()
        {
            try
            {
                string mediaBrowserServer = "http://" + ServerAddress + ":" + ServerPort;

                MediaBrowser.Model.Session.ClientCapabilities capabilities = new MediaBrowser.Model.Session.ClientCapabilities();
                MediaBrowser.ApiInteraction.Device device = new MediaBrowser.ApiInteraction.Device()
                        {
                            DeviceName = deviceName,
                            DeviceId = clientID
                        };
                MediaBrowser.ApiInteraction.Cryptography.CryptographyProvider cryptographyProvider = new MediaBrowser.ApiInteraction.Cryptography.CryptographyProvider();
                playStatus = playbackStatus.stopped;

                MediaBrowser.Model.Logging.ILogger logger = new MediaBrowser.Model.Logging.NullLogger();



                MediaBrowser.ApiInteraction.ServerLocator serverLocator = new MediaBrowser.ApiInteraction.ServerLocator();
                // set up the client object
                try
                {
                    // Each call replaces mediaPlayerClient, so getConnectedHostProperties and
                    // getPlaybackStatus can call this method to recover from a failed query with a
                    // fresh client.
                    mediaPlayerClient = new MediaBrowser.ApiInteraction.ApiClient(logger, mediaBrowserServer, clientName,device, ApplicationVersion,cryptographyProvider);

                    // The API key from settings acts as the access token; an empty key still
                    // builds the client, but the server calls made later may fail.
                    mediaPlayerClient.SetAuthenticationInfo(apiKey);
                    mediaPlayerClient.RemoteLoggedOut += new EventHandler<MediaBrowser.Model.Events.GenericEventArgs<MediaBrowser.Model.ApiClient.RemoteLogoutReason>>(mediaPlayerClient_RemoteLoggedOut);

                }
                catch (ArgumentNullException anx)
                {
                    Console.WriteLine("Something is null: " + anx.Message + " " + anx.Source);
                }

                catch (Exception e2)
                {
                    Console.WriteLine("Something is null: " + e2.Message + " " + e2.Source);
                }
                // Reached even when client creation failed, because the inner catches swallow the
                // error.
                tcpConnected = false;
            }

            catch (Exception ex)
            {
                Console.WriteLine("Error in MediaBrowser3  init: " + ex.Message);
            }
            return true;
        }


        /// <summary>
        /// Only logs the logout; mediaPlayerClient is left as it is.
        /// </summary>
        void mediaPlayerClient_RemoteLoggedOut(object sender, MediaBrowser.Model.Events.GenericEventArgs<MediaBrowser.Model.ApiClient.RemoteLogoutReason> e1)
        {
            Console.WriteLine("Remotely logged out by server.");

        }


        /// <summary>
        /// Accepts no commands: it returns an empty string whatever it is passed.
        /// </summary>
        public string executeCommand(string command, string[] args)
        {

            return "";
        }

        /// <summary>
        /// Has no await, so it runs synchronously and blocks on each server call. On success it
        /// returns "EmbyServer &lt;version&gt; on &lt;server name&gt;" and raises the
        /// connection-status event with the matching icon. On any failure it rebuilds the client,
        /// raises a disconnected event and returns an empty string.
        /// </summary>
        public async Task<string> getConnectedHostProperties()
        {
            string hostVersion = "";

            try
            {
                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                // Both server calls block on .Result; if the server is unreachable, the wrapped
                // exception sends control to the outer catch.
                MediaBrowser.Model.Session.SessionInfoDto[] sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

                MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync().Result;
                
                hostVersion = "EmbyServer " + systemInfo.Version + " on " + systemInfo.ServerName;

                MediaPlayerInterface.connectionStatusEventArgs csE = new MediaPlayerInterface.connectionStatusEventArgs();
                csE.pluginID = pluginID;
                string iconFileName = "";
                csE.connectedHostProperties = hostVersion;
                // The connection counts as up only when the server reported a non-empty version
                // string.
                csE.isConnected = !string.IsNullOrEmpty(systemInfo.Version);
                if (csE.isConnected)
                {
                    iconFileName = "icon_connected.png";
                }
                else
                {
                    iconFileName = "icon_disconnected.png";

                }
                try
                {
                    string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                    UriBuilder uri = new UriBuilder(codeBase);
                    string path = Uri.UnescapeDataString(uri.Path);
                    string location = new FileInfo(path).DirectoryName;
                    string iconLocation = Path.Combine(location, iconFileName);
                    if (File.Exists(iconLocation))
                    {
                        // The icon is loaded only if the file exists beside the assembly;
                        // otherwise csE.icon stays unset, but the web path is still filled in.
                        csE.icon = System.Drawing.Image.FromFile(iconLocation);
                    }
                    csE.iconWebPath = "plugins/" + new DirectoryInfo(location).Name + "/" + iconFileName;

                }
                catch
                {
                }
                // Raised even if the icon block failed, because that block swallows its own
                // errors.
                OnMediaPlayerConnectionStatusChanged(csE);
            }
            catch
            {
                // Rebuilds the client so the next query uses a fresh connection built from the
                // current settings.
                InitInterface();

                MediaPlayerInterface.connectionStatusEventArgs csE = new MediaPlayerInterface.connectionStatusEventArgs();
                csE.pluginID = pluginID;
                string iconFileName = "";
                csE.connectedHostProperties = "";
                csE.isConnected = false;
                iconFileName = "icon_disconnected.png";

                try
                {
                    string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                    UriBuilder uri = new UriBuilder(codeBase);
                    string path = Uri.UnescapeDataString(uri.Path);
                    string location = new FileInfo(path).DirectoryName;
                    string iconLocation = Path.Combine(location, iconFileName);
                    if (File.Exists(iconLocation))
                    {
                        csE.icon = System.Drawing.Image.FromFile(iconLocation);
                    }
                    csE.iconWebPath = "plugins/" + new DirectoryInfo(location).Name + "/" + iconFileName;

                }
                catch
                {
                }
                // Failure always reports disconnected with empty host properties and the
                // disconnected icon.
                OnMediaPlayerConnectionStatusChanged(csE);
            }

            return hostVersion;
        }

        /// <summary>
        /// Every call starts a new thread running the poll loop. listenThread keeps only the newest
        /// one, and that is the thread stopListening aborts.
        /// </summary>
        public void startListening()
        {
            try
            {
                listenForMediaPlayer = true;

                listenThread = new Thread(new ThreadStart(listenForMediaPlayerNotifications));
                listenThread.Name = "Listen Thread";
                listenThread.Start();
            }
            catch
            {
                Console.WriteLine("Failed to Start listening for mb3 Notifications");
            }


        }


        /// <summary>
        /// If startListening never ran, listenThread is null; the resulting exception is caught and
        /// only logged.
        /// </summary>
        public void stopListening()
        {
            try
            {
                listenForMediaPlayer = false;

                listenThread.Abort();
            }
            catch
            {
                Console.WriteLine("Failed to Stop listening for mb3 Notifications");
            }


        }

        /// <summary>
        /// Runs until its thread is aborted, polling every pollfrequency ms; it has no await, so it
        /// executes synchronously on the listen thread. For example, with the cache at playing and
        /// the server reporting paused, the first test is skipped because the cache is already
        /// playing. The second test calls getPlaybackStatus, gets paused and fires nothing, so the
        /// cache stays playing until stopped arrives and PlaybackStopped fires.
        /// </summary>
        private async void listenForMediaPlayerNotifications()
        {
            while (true)
            {
                try
                {
                    // Short-circuiting means getPlaybackStatus is queried only when the cache is
                    // not already playing, and may be queried again in the else branch. Each
                    // iteration therefore makes zero, one or two server round trips.
                    if (playStatus != MediaPlayerInterface.playbackStatus.playing && this.getPlaybackStatus() == MediaPlayerInterface.playbackStatus.playing)
                    {
                        playStatus = MediaPlayerInterface.playbackStatus.playing;
                        embyMediaInterface.playbackEventArgs psea = new embyMediaInterface.playbackEventArgs();
                        psea.status = MediaPlayerInterface.playbackStatus.playing;
                        this.OnPlaybackStarted(psea);
                    }
                    else if (playStatus != MediaPlayerInterface.playbackStatus.stopped && this.getPlaybackStatus() == MediaPlayerInterface.playbackStatus.stopped)
                    {
                        playStatus = MediaPlayerInterface.playbackStatus.stopped;
                        embyMediaInterface.playbackEventArgs psea = new embyMediaInterface.playbackEventArgs();
                        psea.status = MediaPlayerInterface.playbackStatus.stopped;
                        this.OnPlaybackStopped(psea);
                    }


                }
                catch
                { }

                // Sleeping outside the try keeps the poll rate steady even when a check throws.
                System.Threading.Thread.Sleep(pollfrequency);
            }
        }



        /// <summary>
        /// Returns playing as soon as a matching session has a NowPlayingItem of type "Movie". Any
        /// other matching session yields paused or stopped from PlayState.IsPaused, and the last
        /// such match decides. If no session matches, it returns stopped. Any other item type, such
        /// as an episode, therefore never counts as playing.
        /// </summary>
        public MediaPlayerInterface.playbackStatus getPlaybackStatus()
        {
            MediaPlayerInterface.playbackStatus status = MediaPlayerInterface.playbackStatus.stopped;
            try
            {
                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                // If the query below fails, this one-element array keeps its single null entry.
                // The loop then throws on that entry, and the outer catch logs the error, rebuilds
                // the client and returns stopped.
                MediaBrowser.Model.Session.SessionInfoDto[] sessions = new MediaBrowser.Model.Session.SessionInfoDto[1];
                try
                {
                    sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

                }
                catch (System.Exception e1)
                {
                    System.Console.WriteLine("Error getting active sessions: " + e1.Message);
                }
                foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)

                {
                    if (session.DeviceId == deviceIDtoWatch || session.DeviceName == deviceIDtoWatch)
                    {
                        if (session.NowPlayingItem != null && session.NowPlayingItem.Type == "Movie")
                        {
                            status = MediaPlayerInterface.playbackStatus.playing;
                            return status;
                        
                        }
                        if (session.PlayState.IsPaused)
                        {
                            status = MediaPlayerInterface.playbackStatus.paused;
                        }
                        else
                        {
                            status = MediaPlayerInterface.playbackStatus.stopped;
                        }
                    }
                }
            }
            catch
            {
                System.Console.WriteLine("error getting status, reconnecting");
                // Rebuilding here lets the next poll start over with a new client built from the
                // current settings.
                InitInterface();
            }
            return status;
        }


        /// <summary>
        /// Has no catch, so failed server calls and missing stream values reach the caller. A null
        /// Height or Channels makes .Value throw InvalidOperationException. Only the item name is
        /// returned.
        /// </summary>
        public string getPosterDisplayObjectinfo(string ItemId, string UserId)
        {
            MediaBrowser.Model.Dto.BaseItemDto item = mediaPlayerClient.GetItemAsync(ItemId, UserId).Result;
            string resolution = "";
            string aspectRatio = "";
            string audioCodec = "";
            string channels = "";


            string itemname = item.Name;
            foreach (MediaBrowser.Model.Entities.MediaStream a in item.MediaStreams)
            {
                if (a.Type == MediaBrowser.Model.Entities.MediaStreamType.Video)
                {
                    resolution = a.Height.Value.ToString();
                    aspectRatio = item.AspectRatio;
                }
                if (a.Type == MediaBrowser.Model.Entities.MediaStreamType.Audio)
                {
                    audioCodec = a.Codec;
                    channels = a.Channels.Value.ToString();
                }

            }
            return itemname;
        }

        /// <summary>
        /// Has no await and blocks on each server call. The result starts as zero progress with
        /// default times, and the last matching session that has a NowPlayingItem overwrites it.
        /// For example, a position of 36,000,000,000 ticks (1 h) in a runtime of 72,000,000,000
        /// ticks (2 h) gives progress 50, startTime now minus 1 h, finishTime now plus 1 h and
        /// duration "02:00:00".
        /// </summary>
        public async Task<playerProgress> getPlayerProgress()
        {
            playerProgress pg = new playerProgress(0, new DateTime(), new DateTime(), "", "");





            try
            {
                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                MediaBrowser.Model.Session.SessionInfoDto[] sessions =
                    mediaPlayerClient.GetClientSessionsAsync(query).Result;

                MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync().Result;

                foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)
                {
                    System.Console.WriteLine(session.DeviceName);
                    if (session.DeviceId == deviceIDtoWatch || session.DeviceName == deviceIDtoWatch)
                    {
                        if (session.NowPlayingItem != null)
                        {

                            try
                            {

                                MediaBrowser.Model.Dto.BaseItemDto item = mediaPlayerClient.GetItemAsync(session.NowPlayingItem.Id, session.UserId).Result;
                                // A missing position or runtime makes .Value throw before any
                                // field of pg is assigned, and the inner catch leaves that
                                // session's values out.
                                long currentPosition = session.PlayState.PositionTicks.Value;
                                long totalRuntime = session.NowPlayingItem.RunTimeTicks.Value;
                                string totalRuntimeText = new TimeSpan(totalRuntime).ToString("hh\\:mm\\:ss");
                                string currentPositionText = new TimeSpan(currentPosition).ToString("hh\\:mm\\:ss");
                                DateTime scheduledStart = DateTime.Now - new TimeSpan(session.PlayState.PositionTicks.Value);
                                DateTime scheduledFinish = DateTime.Now + new TimeSpan(session.NowPlayingItem.RunTimeTicks.Value);

                                // Double division does not throw: a zero runtime yields Infinity,
                                // or NaN when the position is also zero, instead of an exception.
                                pg.progress = Convert.ToDouble(currentPosition) / Convert.ToDouble(totalRuntime) * 100;
                                // The start is worked back from the current position, so a seek
                                // moves the reported start and finish times.
                                DateTime startTime = DateTime.Now.Subtract(new TimeSpan(session.PlayState.PositionTicks.Value));
                                // The finish time is the start time plus the full runtime.
                                pg.finishTime = startTime.Add(new TimeSpan(session.NowPlayingItem.RunTimeTicks.Value));
                                pg.startTime = startTime;
                                pg.duration = totalRuntimeText;
                                pg.file = session.NowPlayingItem.Id;

                            }
                            catch
                            {
                            }
                        }
                    }
                }

                
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in GetPlayer Progress - " + e.Message);
                // Only progress and the two times are reset here; duration and file keep any value
                // set before the failure.
                pg.progress = 0;
                pg.startTime = new DateTime();
                pg.finishTime = new DateTime();
            }
            return pg;
        }

        public void setPluginConfigLocation(string configRootPath, int instance)
        {
            string instanceString = "";
            if (instance > 0) instanceString = "_" + instance;
            ConfigRootLocation = Path.Combine(configRootPath, "EMBY_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + instanceString);
            if (!Directory.Exists(ConfigRootLocation))
            {
                Directory.CreateDirectory(ConfigRootLocation);
            }
            string configF = Path.Combine(ConfigRootLocation, "config.xml");
            if (!File.Exists(configF))
            {
                File.WriteAllText(configF, defaultconf);
            }
        }
        string ConfigRootLocation;
        /// <summary>
        /// Applies settings in file order, and unknown names are ignored. Bool settings are true
        /// only for "true" in any letter case; any other text means false. A bad priority falls
        /// back to 10. A non-numeric serverport or pollfrequency throws FormatException out of this
        /// method, so any settings after it are not applied. It must run before InitInterface,
        /// which reads the address, port and key.
        /// </summary>
        public void loadSettings()
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            string location = new FileInfo(path).DirectoryName;
            // Replaces the constructor's GUID, so pluginID matches the plugin's folder name used
            // in iconWebPath.
            pluginID = new DirectoryInfo(location).Name;
            List<MediaPlayerSetting> settings = MediaPlayerSettings.getSettingsFromFile(ConfigRootLocation);
            pluginSettings.settingsList = settings;
            pluginSettings.pluginName = "EMBY";


            pluginSettings.fileLocation = ConfigRootLocation;
            pluginSettings.plugin = this;

            foreach (MediaPlayerSetting setting in settings)
            {

                switch (setting.settingName)
                {
                    case "active":
                        this.active = setting.settingData.ToLower() == "true" ? true : false;
                        break;
                    case "priority":
                        try
                        {
                            priority = Convert.ToInt32(setting.settingData);
                        }
                        catch
                        {
                            priority = 10; //rediculous priority
                        }
                        break;
                    case "serveraddress":
                        ServerAddress = setting.settingData;
                        break;
                    case "serverport":
                        ServerPort = Convert.ToInt32(setting.settingData);
                        break;
                    case "pollfrequency":
                        pollfrequency = Convert.ToInt32(setting.settingData);
                        break;
                    case "deviceidtowatch":
                        deviceIDtoWatch = setting.settingData;
                        break;
                    case "apikey":
                        apiKey = setting.settingData;
                        break;
                    case "uselibrary":
                        this.getposterlistfromlibrary = setting.settingData.ToLower() == "true" ? true : false;
                        break;
                    case "onlyrecent":
                        this.onlygetrecentfromlibrary = setting.settingData.ToLower() == "true" ? true : false;
                        break;
                }


            }


            {
                //version
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();


                ServerString = ("http://" + ServerAddress + ":" + ServerPort);
                // GetCallingAssembly returns the assembly of the code that called loadSettings, so
                // this records the caller's version rather than this plugin's.
                ApplicationVersion = assembly.GetName().Version.ToString();
            }
        }
        public bool isActive()
        {

            return this.active;
        }




        /// <summary>
        /// Returns the object loadSettings filled; before that, it is an empty MediaPlayerSettings.
        /// </summary>
        public MediaPlayerInterface.MediaPlayerSettings getSettings()
        {


            return pluginSettings;
        }





        /// <summary>
        /// Builds the display data for the watched session's current item. The session and
        /// system-info calls have no catch, so their failures reach the caller. A failure while
        /// reading the item is swallowed, leaving pdObject with whatever fields were already set.
        /// When several sessions match, later ones overwrite earlier fields.
        /// </summary>
        public MoviePosterCommon.PosterDisplayObject getNowPlaying()
        {
            MoviePosterCommon.PosterDisplayObject pdObject = new MoviePosterCommon.PosterDisplayObject();

            MediaBrowser.ApiInteraction.ServerLocator loc = new MediaBrowser.ApiInteraction.ServerLocator();
            System.Threading.CancellationToken tk = new CancellationToken();

            MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
            {
                ControllableByUserId = ""
            };
            MediaBrowser.Model.Session.SessionInfoDto[] sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

            MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync(tk).Result;

            string cTarget = deviceIDtoWatch;

            foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)
            {
                System.Console.WriteLine(session.DeviceName
                );
                if (session.DeviceId == cTarget || session.DeviceName == cTarget)
                {

                    System.Console.WriteLine(session.DeviceName + " " + session.PlayState.PositionTicks + " " + session.Client + " " + session.DeviceId + " ");
                    if (session.NowPlayingItem != null)
                    {
                        try
                        {

                            MediaBrowser.Model.Dto.BaseItemDto item = mediaPlayerClient.GetItemAsync(session.NowPlayingItem.Id, session.UserId).Result;
                            String itemType = item.Type;
                            String imdbid = "";
                            // TryGetValue writes its out value even when the key is missing, so
                            // imdbid does not keep the empty default in that case.
                            item.ProviderIds.TryGetValue("Imdb", out imdbid);


                            long totalRuntime = session.NowPlayingItem.RunTimeTicks.Value;
                            string totalRuntimeText = new TimeSpan(totalRuntime).ToString("hh\\:mm\\:ss");
                            string currentPositionText = new TimeSpan(session.PlayState.PositionTicks.Value).ToString("hh\\:mm\\:ss");
                            DateTime scheduledStart = DateTime.Now - new TimeSpan(session.PlayState.PositionTicks.Value);
                            DateTime scheduledFinish = DateTime.Now + new TimeSpan(session.NowPlayingItem.RunTimeTicks.Value);

                            pdObject.aspectRatio = 0;
                            pdObject.header = PosterDisplayHeader.currentlyPlaying;
                            pdObject.imdbid = imdbid;
                            pdObject.mpaaRating = item.OfficialRating;
                            pdObject.filename = item.Id;
                            // Each stream is handled in its own try, so one bad stream does not
                            // stop the rest. The last audio and last video streams win.
                            foreach (MediaBrowser.Model.Entities.MediaStream a in item.MediaStreams)
                            {
                                try
                                {
                                    switch (a.Type)
                                    {
                                        case MediaBrowser.Model.Entities.MediaStreamType.Audio:
                                            pdObject.audioChanels = a.Channels.Value;
                                            pdObject.audioCodec = a.Codec;

                                            break;
                                        case MediaBrowser.Model.Entities.MediaStreamType.Video:
                                            {
                                                pdObject.videoCodec = a.Codec;
                                                string arString = a.AspectRatio;
                                                try
                                                {
                                                    // Parses a "W:H" string: for "16:9", pos is 2, width
                                                    // "16" and height "9", giving about 1.778. With no
                                                    // colon, IndexOf returns -1, Substring throws, and
                                                    // aspectRatio stays 0.
                                                    int pos = arString.IndexOf(':');
                                                    string arWidth = arString.Substring(0, pos);
                                                    string arHeight = arString.Substring(pos + 1, arString.Length - (pos + 1));
                                                    pdObject.aspectRatio = Convert.ToDouble(arWidth) / Convert.ToDouble(arHeight);
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            }
                                    }
                                }
                                catch { }

                            }

                        }
                        catch
                        {
                        }
                    }
                }
            }

            return pdObject;
        }



        /// <summary>
        /// Downloads the current item's primary image, requested as a JPEG 1920 pixels high with
        /// whitespace cropped. Returns null when nothing matches or any step fails. When several
        /// sessions match, the last successful download wins.
        /// </summary>
        public System.Drawing.Image getNowPlayingPoster()
        {
            System.Drawing.Image img = null;
            try
            {

                System.Threading.CancellationToken tk = new CancellationToken();

                string cTarget = deviceIDtoWatch;

                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                MediaBrowser.Model.Session.SessionInfoDto[] sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

                MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync(tk).Result;

                foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)
                {
                    System.Console.WriteLine(session.DeviceName
                    );
                    if (session.DeviceId == cTarget || session.DeviceName == cTarget)
                    {

                        System.Console.WriteLine(session.DeviceName + " " + session.PlayState.PositionTicks + " " + session.Client + " " + session.DeviceId + " ");
                        if (session.NowPlayingItem != null)
                        {
                            try
                            {

                                MediaBrowser.Model.Dto.BaseItemDto item = mediaPlayerClient.GetItemAsync(session.NowPlayingItem.Id, session.UserId).Result;
                                MediaBrowser.Model.Dto.ImageOptions imageOpts = new MediaBrowser.Model.Dto.ImageOptions()
                                {
                                    CropWhitespace = true,
                                    Format = MediaBrowser.Model.Drawing.ImageFormat.Jpg,
                                    Height = 1920
                                };
                                string path = mediaPlayerClient.GetImageUrl(item, imageOpts);

                                System.Net.WebRequest request = System.Net.WebRequest.Create(path);
                                // Blocks until the server answers; a network or HTTP error throws
                                // and the inner catch leaves img unchanged.
                                System.Net.WebResponse response = request.GetResponse();
                                using (response)
                                {
                                    img = System.Drawing.Image.FromStream(response.GetResponseStream());
                                }

                            }
                            catch
                            {
                            }
                        }
                    }
                }

            }
            catch
            {

            }
            return img;
        }

        /// <summary>
        /// True when any matching session is playing an item of type "Movie", the same rule
        /// getPlaybackStatus uses for playing. Paused is not reported, and any failure yields
        /// false.
        /// </summary>
        public bool isMediaPlaying()
        {
            bool returnV = false;
            try
            {

                System.Threading.CancellationToken tk = new CancellationToken();

                string cTarget = deviceIDtoWatch;



                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                MediaBrowser.Model.Session.SessionInfoDto[] sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

                MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync(tk).Result;

                foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)
                {
                    System.Console.WriteLine(session.DeviceName
                    );
                    if (session.DeviceId == cTarget || session.DeviceName == cTarget)
                    {

                        System.Console.WriteLine(session.DeviceName + " " + session.PlayState.PositionTicks + " " + session.Client + " " + session.DeviceId + " ");
                        if (session.NowPlayingItem != null && session.NowPlayingItem.Type == "Movie")
                        {
                            returnV = true;
                        }
                    }
                }

            }
            catch
            {
            }
            return returnV;
        }

        /// <summary>
        /// Fills poster, fanart and logo for the watched session's current item, at heights 1920,
        /// 1080 and 300. The poster download shares the outer item try, so if it fails, fanart and
        /// logo are skipped. Fanart and logo each have their own try, so either can fail and stay
        /// null while the others are kept.
        /// </summary>
        public MediaPlayerInterface.MediaArtwork getNowPlayingArtwork()
        {
            MediaPlayerInterface.MediaArtwork mpa = new MediaPlayerInterface.MediaArtwork();
            System.Drawing.Image img = null;
            try
            {

                System.Threading.CancellationToken tk = new CancellationToken();

                string cTarget = deviceIDtoWatch;

                MediaBrowser.Model.Querying.SessionQuery query = new MediaBrowser.Model.Querying.SessionQuery()
                {
                    ControllableByUserId = ""
                };
                MediaBrowser.Model.Session.SessionInfoDto[] sessions = mediaPlayerClient.GetClientSessionsAsync(query).Result;

                MediaBrowser.Model.System.SystemInfo systemInfo = mediaPlayerClient.GetSystemInfoAsync(tk).Result;

                foreach (MediaBrowser.Model.Session.SessionInfoDto session in sessions)
                {
                    System.Console.WriteLine(session.DeviceName
                    );
                    if (session.DeviceId == cTarget || session.DeviceName == cTarget)
                    {

                        System.Console.WriteLine(session.DeviceName + " " + session.PlayState.PositionTicks + " " + session.Client + " " + session.DeviceId + " ");
                        if (session.NowPlayingItem != null)
                        {
                            try
                            {

                                MediaBrowser.Model.Dto.BaseItemDto item = mediaPlayerClient.GetItemAsync(session.NowPlayingItem.Id, session.UserId).Result;
                                MediaBrowser.Model.Dto.ImageOptions imageOpts = new MediaBrowser.Model.Dto.ImageOptions()
                                {
                                    CropWhitespace = true,
                                    Format = MediaBrowser.Model.Drawing.ImageFormat.Jpg,
                                    Height = 1920
                                };


                                MediaBrowser.Model.Querying.ItemQuery iq = new MediaBrowser.Model.Querying.ItemQuery();
                                iq.VideoTypes = null;
                                iq.MediaTypes = null;
                                mediaPlayerClient.GetItemsAsync(iq, tk);

                                string path = mediaPlayerClient.GetImageUrl(item, imageOpts);

                                System.Net.WebRequest request = System.Net.WebRequest.Create(path);
                                System.Net.WebResponse response = request.GetResponse();
                                using (response)
                                {
                                    img = System.Drawing.Image.FromStream(response.GetResponseStream());
                                }
                                mpa.posterImage = img;
                                try
                                {
                                    imageOpts = new MediaBrowser.Model.Dto.ImageOptions()
                                    {
                                        CropWhitespace = true,
                                        Format = MediaBrowser.Model.Drawing.ImageFormat.Jpg,
                                        Height = 1080,


                                    };
                                    string[] backDrops = mediaPlayerClient.GetBackdropImageUrls(item, imageOpts);
                                    // Only the first backdrop URL is fetched, and only when the
                                    // server lists at least one.
                                    if (backDrops.Length > 0)
                                    {
                                        path = backDrops[0];

                                        request = System.Net.WebRequest.Create(path);
                                        response = request.GetResponse();
                                        using (response)
                                        {
                                            img = System.Drawing.Image.FromStream(response.GetResponseStream());
                                        }
                                        mpa.fanartImage = img;
                                    }

                                }
                                catch { }


                                try
                                {
                                    imageOpts = new MediaBrowser.Model.Dto.ImageOptions()
                                    {
                                        CropWhitespace = true,
                                        Format = MediaBrowser.Model.Drawing.ImageFormat.Jpg,
                                        Height = 300

                                    };
                                    path = mediaPlayerClient.GetLogoImageUrl(item, imageOpts);
                                    request = System.Net.WebRequest.Create(path);
                                    response = request.GetResponse();
                                    using (response)
                                    {
                                        img = System.Drawing.Image.FromStream(response.GetResponseStream());
                                    }
                                    mpa.logoImage = img;
                                }
                                catch { }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

            }
            catch
            {

            }
            return mpa;
        }
        /// <summary>
        /// Returns an empty list unless the uselibrary setting is on. Otherwise it runs a recursive
        /// query for non-folder video items, newest first by DateCreated, capped at 30 when
        /// onlyrecent is set and unlimited otherwise. A failure is logged and returns whatever was
        /// collected before it.
        /// </summary>
        public List<posterListObject> getPosterLibrary()
        {
            List<posterListObject> plo = new List<posterListObject>();

            if (this.getposterlistfromlibrary)
            {
                try
                {
                    MediaBrowser.Model.Querying.ItemFilter[] filters = new MediaBrowser.Model.Querying.ItemFilter[1];
                    filters[0] = MediaBrowser.Model.Querying.ItemFilter.IsNotFolder;
                    int? limit = null;
                    if (onlygetrecentfromlibrary) limit = 30;

                    MediaBrowser.Model.Querying.ItemsResult items = mediaPlayerClient.GetItemsAsync(new MediaBrowser.Model.Querying.ItemQuery()
                    {
                        SortBy = new[] { "DateCreated" },
                        SortOrder = MediaBrowser.Model.Entities.SortOrder.Descending,
                        MediaTypes = new[] { MediaBrowser.Model.Entities.MediaType.Video },
                        Filters = filters,
                        Fields = new[] { MediaBrowser.Model.Querying.ItemFields.Overview, MediaBrowser.Model.Querying.ItemFields.ProviderIds },
                        Limit = limit,
                        Recursive = true
                    }).Result;
                    foreach (MediaBrowser.Model.Dto.BaseItemDto bobj in items.Items)
                    {
                        string imdb = "";
                        // An item adds one entry for each provider id whose key is "imdb" in any
                        // letter case. Items with no such id add nothing.
                        foreach (KeyValuePair<string, string> providerId in bobj.ProviderIds)
                        {
                            Console.WriteLine(bobj.Name + " : " + providerId.Key + " = " + providerId.Value);
                            if (providerId.Key.ToLower() == "imdb")
                            {
                                imdb = providerId.Value;
                                posterListObject po = new posterListObject(imdb, bobj.Name, "Plugin_Emby");
                                plo.Add(po);
                            }
                        }
                    }
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Error getting emby library: " + e2.Message);
                }
            }
            return plo;

        }
        public bool getlistfromlibrary()
        {

            return this.getposterlistfromlibrary;
        }

        public int getPriority()
        {

            return priority;
        }

        /// <summary>
        /// Asks the server named by the given, not yet applied, settings for its system info through
        /// a client of its own, and reports the result through testMediaPlayerConnectionStatusChanged.
        /// </summary>
        public MediaPlayerInterface.PluginTestResult testConnection(MediaPlayerInterface.MediaPlayerSettings settings)
        {
            MediaPlayerInterface.connectionStatusEventArgs csE = new MediaPlayerInterface.connectionStatusEventArgs();
            csE.pluginID = pluginID;
            csE.connectedHostProperties = "";
            MediaPlayerInterface.PluginTestResult ptr;
            try
            {
                // Reads the settings passed in, not the loaded ones. Duplicate setting names make
                // ToDictionary throw, and a missing serveraddress, serverport or apikey makes the
                // lookups below throw; both are turned into a failed result by the catch.
                Dictionary<string, string> testSettings = settings.settingsList.ToDictionary(setting => setting.settingName, setting => setting.settingData);
                // Uses a client of its own, so testing never replaces or disturbs
                // mediaPlayerClient.
                MediaBrowser.ApiInteraction.ApiClient testClient = new MediaBrowser.ApiInteraction.ApiClient(new MediaBrowser.Model.Logging.NullLogger(), "http://" + testSettings["serveraddress"] + ":" + testSettings["serverport"], clientName, new MediaBrowser.ApiInteraction.Device() { DeviceName = deviceName, DeviceId = clientID }, ApplicationVersion, new MediaBrowser.ApiInteraction.Cryptography.CryptographyProvider());
                testClient.SetAuthenticationInfo(testSettings["apikey"]);
                MediaBrowser.Model.System.SystemInfo systemInfo = testClient.GetSystemInfoAsync().Result;
                csE.connectedHostProperties = "EmbyServer " + systemInfo.Version + " on " + systemInfo.ServerName;
                csE.isConnected = !string.IsNullOrEmpty(systemInfo.Version);
                ptr = new MediaPlayerInterface.PluginTestResult(csE.isConnected, csE.connectedHostProperties);
            }
            catch (Exception ex)
            {
                csE.isConnected = false;
                // GetBaseException unwraps the AggregateException from .Result, so the message
                // shows the underlying cause, such as a refused connection.
                ptr = new MediaPlayerInterface.PluginTestResult(false, "Could not connect to the EMBY server: " + ex.GetBaseException().Message);
            }
            // Raised on success and on failure, after csE has been fully set.
            OnTestMediaPlayerConnectionStatusChanged(csE);
            return ptr;
        }


        public event EventHandler LibraryUpdated;
        /// <summary>
        /// Raised through the same copy-then-check pattern as the other events.
        /// </summary>
        protected virtual void OnLibraryUpdated(EventArgs e)
        {
            EventHandler handler = LibraryUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

    }
}
