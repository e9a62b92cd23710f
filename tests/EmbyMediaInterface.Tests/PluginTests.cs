using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EmbyMediaInterface;
using EmbyServer;
using MediaPlayerInterface;
using MediaPlayerInterface.MediaPlayerInterface;
using MoviePosterCommon;
using Newtonsoft.Json;
using Xunit;

namespace EmbyMediaInterface.Tests
{
    /// <summary>
    /// Each test configures the plugin as a host does, against the stand-in server started on a
    /// free port with data that the test writes.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Durations are in ticks of 100 ns, so 30 × 60 × 10,000,000 = 18,000,000,000, and two
        /// hours is four times that; a session sits halfHour into a twoHours item, which is 25%
        /// progress.
        /// </summary>
        private const long halfHour = 18000000000;
        private const long twoHours = 72000000000;
        /// <summary>
        /// A new GUID per instance keeps tests that run at the same time out of each other's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "emby-tests-" + Guid.NewGuid());
        private readonly string dataFile;
        private readonly int port;
        private readonly StandInServer server;

        public PluginTests()
        {
            Directory.CreateDirectory(folder);
            dataFile = Path.Combine(folder, "data.json");
            // Default data: LIVINGROOM is playing movie m1 unpaused, and m1 has an IMDb id, a logo
            // and one backdrop.
            writeData(new[] { session("dev-livingroom", "LIVINGROOM", "Movie", false) }, new[] { movie("m1", "tt0000101", "2026-11-01", true) });
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped so the
            // server's HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new StandInServer(dataFile, port);
            server.start();
        }

        public void Dispose()
        {
            server.stop();
            // Recursive, so the plugin's config folders under it are deleted too.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A null itemType gives no NowPlayingItem, so nothing is playing; the item is always m1,
        /// under a name that differs from the library's Movie m1.
        /// </summary>
        private static object session(string deviceId, string deviceName, string itemType, bool paused)
        {
            return new
            {
                Id = "s-" + deviceId, UserId = "u1", Client = "Emby Theater", DeviceId = deviceId, DeviceName = deviceName,
                PlayState = new { PositionTicks = halfHour, IsPaused = paused },
                NowPlayingItem = itemType == null ? null : new { Id = "m1", Name = "The Long Voyage", Type = itemType, RunTimeTicks = twoHours }
            };
        }

        private static object movie(string id, string imdb, string created, bool logo)
        {
            return new
            {
                Id = id, Name = "Movie " + id, Type = "Movie", MediaType = "Video", IsFolder = false, DateCreated = created,
                OfficialRating = "PG-13", RunTimeTicks = twoHours,
                ProviderIds = imdb == null ? new Dictionary<string, string>() : new Dictionary<string, string>() { { "Imdb", imdb } },
                MediaStreams = new object[] { new { Type = "Video", Codec = "h264", Height = 1080, AspectRatio = "16:9" }, new { Type = "Audio", Codec = "ac3", Channels = 6 } },
                ImageTags = logo ? new Dictionary<string, string>() { { "Primary", "p" }, { "Logo", "l" } } : new Dictionary<string, string>() { { "Primary", "p" } },
                BackdropImageTags = new[] { "b" }
            };
        }

        /// <summary>
        /// Replaces the data file in one step, so the server never reads it half written.
        /// </summary>
        private void writeData(object[] sessions, object[] items)
        {
            string json = JsonConvert.SerializeObject(new { ApiKey = "key", SystemInfo = new { Version = "4.8.10.0", ServerName = "stand-in" }, Sessions = sessions, Items = items });
            File.WriteAllText(dataFile + ".new", json);
            if (File.Exists(dataFile))
            {
                // File.Replace needs an existing target, so the first write uses File.Move.
                File.Replace(dataFile + ".new", dataFile, null);
            }
            else
            {
                File.Move(dataFile + ".new", dataFile);
            }
        }

        private string configFile(int instance)
        {
            // The plugin's folder is EMBY_ plus the plugin assembly's version, with _1, _2 and so
            // on added for instances above 0.
            return Path.Combine(folder, "EMBY_" + typeof(embyMediaInterface).Assembly.GetName().Version + (instance > 0 ? "_" + instance : ""), "config.xml");
        }

        private void setConfig(Dictionary<string, string> values)
        {
            // Only settings already in the file are changed and a name not present is dropped
            // silently, so the file must have been seeded by setPluginConfigLocation first.
            XDocument config = XDocument.Load(configFile(0));
            foreach (XElement setting in config.Root.Elements("setting").Where(setting => values.ContainsKey((string)setting.Element("settingname"))))
            {
                setting.Element("settingdata").Value = values[(string)setting.Element("settingname")];
            }
            config.Save(configFile(0));
        }

        /// <summary>
        /// A plugin pointed at the stand-in server and watching LIVINGROOM; pairs of setting name and
        /// value change that.
        /// </summary>
        private IMediaPlayerInterface startPlugin(params string[] changes)
        {
            Dictionary<string, string> values = new Dictionary<string, string>() { { "active", "True" }, { "serverport", port.ToString() }, { "apikey", "key" }, { "deviceidtowatch", "LIVINGROOM" }, { "uselibrary", "True" }, { "pollfrequency", "50" } };
            // changes must come in name, value pairs; an odd count throws
            // IndexOutOfRangeException.
            for (int i = 0; i < changes.Length; i += 2)
            {
                values[changes[i]] = changes[i + 1];
            }
            IMediaPlayerInterface plugin = new embyMediaInterface();
            // Order matters: this seeds config.xml, setConfig edits it, loadSettings reads it, and
            // InitInterface runs on the loaded values.
            plugin.setPluginConfigLocation(folder, 0);
            setConfig(values);
            plugin.loadSettings();
            plugin.InitInterface();
            return plugin;
        }

        private static void waitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about 10 s, and returns without failing on timeout,
            // so the asserts that follow report it.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SettingsAreSeededOnceAndApplied()
        {
            IMediaPlayerInterface plugin = new embyMediaInterface();
            plugin.setPluginConfigLocation(folder, 0);
            plugin.loadSettings();
            // Seeded defaults: inactive, priority 4, library off.
            Assert.False(plugin.isActive());
            Assert.Equal(4, plugin.getPriority());
            Assert.False(plugin.getlistfromlibrary());
            Assert.Equal(Path.GetDirectoryName(configFile(0)), plugin.getSettings().fileLocation);

            // TRUE and true both read as on, and a priority of first gives 10; a fresh plugin is
            // made so that the changed file is loaded.
            setConfig(new Dictionary<string, string>() { { "active", "TRUE" }, { "priority", "first" }, { "uselibrary", "true" } });
            plugin = new embyMediaInterface();
            plugin.setPluginConfigLocation(folder, 0);
            plugin.loadSettings();
            Assert.True(plugin.isActive());
            Assert.Equal(10, plugin.getPriority());
            Assert.True(plugin.getlistfromlibrary());

            // A second instance gets its own config file, seeded by this call alone without
            // loadSettings.
            plugin.setPluginConfigLocation(folder, 1);
            Assert.Contains("<settingname>priority</settingname>", File.ReadAllText(configFile(1)));
        }

        [Fact]
        public async Task ConnectedHostPropertiesReportTheServerOrItsAbsence()
        {
            List<connectionStatusEventArgs> events = new List<connectionStatusEventArgs>();
            IMediaPlayerInterface plugin = startPlugin();
            plugin.mediaPlayerConnectionStatusChanged += (sender, e) => events.Add((connectionStatusEventArgs)e);
            // Each call raises exactly one status event, as the count of 3 at the end shows: one
            // connected, one for the wrong key and one after the server stops.
            Assert.Equal("EmbyServer 4.8.10.0 on stand-in", await plugin.getConnectedHostProperties());
            Assert.True(events.Single().isConnected);
            Assert.NotNull(events.Single().icon);
            Assert.EndsWith("/icon_connected.png", events.Single().iconWebPath);

            // This rewrites the shared config file, but plugin has already loaded its settings and
            // keeps the right key, so its later failure comes only from server.stop.
            IMediaPlayerInterface refused = startPlugin("apikey", "wrong");
            refused.mediaPlayerConnectionStatusChanged += (sender, e) => events.Add((connectionStatusEventArgs)e);
            Assert.Equal("", await refused.getConnectedHostProperties());
            server.stop();
            Assert.Equal("", await plugin.getConnectedHostProperties());
            Assert.All(events.Skip(1), e => Assert.False(e.isConnected));
            Assert.All(events.Skip(1), e => Assert.EndsWith("/icon_disconnected.png", e.iconWebPath));
            Assert.Equal(3, events.Count);
        }

        [Fact]
        public async Task TestConnectionUsesTheGivenSettingsOnly()
        {
            // The plugin itself is loaded with a wrong key; the settings object from getSettings
            // is then corrected and passed to testConnection.
            IMediaPlayerInterface plugin = startPlugin("apikey", "wrong");
            List<connectionStatusEventArgs> events = new List<connectionStatusEventArgs>();
            plugin.testMediaPlayerConnectionStatusChanged += (sender, e) => events.Add((connectionStatusEventArgs)e);
            MediaPlayerSettings settings = plugin.getSettings();
            MediaPlayerSetting apiKey = settings.settingsList.Single(setting => setting.settingName == "apikey");
            apiKey.settingData = "key";

            PluginTestResult result = plugin.testConnection(settings);
            Assert.True(result.success);
            Assert.Equal("EmbyServer 4.8.10.0 on stand-in", result.message);
            // testConnection reports on testMediaPlayerConnectionStatusChanged, not on the
            // ordinary status event.
            Assert.True(events.Single().isConnected);
            Assert.Equal("EmbyServer 4.8.10.0 on stand-in", events.Single().connectedHostProperties);
            // Success with corrected settings leaves the plugin's own connection, still on the
            // wrong key, failing.
            Assert.Equal("", await plugin.getConnectedHostProperties());

            apiKey.settingData = "wrong";
            result = plugin.testConnection(settings);
            Assert.False(result.success);
            // The failure message carries the server's 401 status.
            Assert.Contains("401", result.message);
            server.stop();
            apiKey.settingData = "key";
            Assert.False(plugin.testConnection(settings).success);
            Assert.All(events.Skip(1), e => Assert.False(e.isConnected));
            Assert.Equal(3, events.Count);
        }

        /// <summary>
        /// Rows: matched by device name; matched by device id; paused with no item reads as paused;
        /// an Episode reads as stopped; another device's playback reads as stopped.
        /// </summary>
        [Theory]
        [InlineData("LIVINGROOM", "LIVINGROOM", "Movie", false, playbackStatus.playing)]
        [InlineData("dev-livingroom", "LIVINGROOM", "Movie", false, playbackStatus.playing)]
        [InlineData("LIVINGROOM", "LIVINGROOM", null, true, playbackStatus.paused)]
        [InlineData("LIVINGROOM", "LIVINGROOM", "Episode", false, playbackStatus.stopped)]
        [InlineData("LIVINGROOM", "KITCHEN", "Movie", false, playbackStatus.stopped)]
        public void PlaybackStatusFollowsTheWatchedDevice(string deviceToWatch, string playingDevice, string itemType, bool paused, playbackStatus expected)
        {
            // The device id is dev- plus the lower-cased name, so row two's dev-livingroom is the
            // id of the LIVINGROOM session.
            writeData(new[] { session("dev-" + playingDevice.ToLower(), playingDevice, itemType, paused) }, new[] { movie("m1", "tt0000101", "2026-11-01", true) });
            IMediaPlayerInterface plugin = startPlugin("deviceidtowatch", deviceToWatch);
            Assert.Equal(expected, plugin.getPlaybackStatus());
            Assert.Equal(expected == playbackStatus.playing, plugin.isMediaPlaying());
        }

        [Fact]
        public void ListeningRaisesEachPlaybackChangeOnce()
        {
            object[] items = new[] { movie("m1", "tt0000101", "2026-11-01", true) };
            // Starts with nothing playing so that startListening begins from a known state.
            writeData(new[] { session("dev-livingroom", "LIVINGROOM", null, false) }, items);
            IMediaPlayerInterface plugin = startPlugin();
            int started = 0;
            int stopped = 0;
            plugin.PlaybackStarted += (sender, e) => started++;
            plugin.PlaybackStopped += (sender, e) => stopped++;
            plugin.startListening();

            writeData(new[] { session("dev-livingroom", "LIVINGROOM", "Movie", false) }, items);
            waitFor(() => started > 0);
            writeData(new[] { session("dev-livingroom", "LIVINGROOM", null, false) }, items);
            waitFor(() => stopped > 0);
            // Waits six more 50 ms poll periods so any repeated event would be counted before
            // asserting one of each.
            Thread.Sleep(300);
            Assert.Equal(1, started);
            Assert.Equal(1, stopped);

            plugin.stopListening();
            // After stopListening, a new start raises nothing.
            writeData(new[] { session("dev-livingroom", "LIVINGROOM", "Movie", false) }, items);
            Thread.Sleep(300);
            Assert.Equal(1, started);
        }

        [Fact]
        public void NowPlayingDescribesTheItem()
        {
            IMediaPlayerInterface plugin = startPlugin();
            PosterDisplayObject nowPlaying = plugin.getNowPlaying();
            Assert.Equal("tt0000101", nowPlaying.imdbid);
            Assert.Equal("PG-13", nowPlaying.mpaaRating);
            Assert.Equal("h264", nowPlaying.videoCodec);
            Assert.Equal("ac3", nowPlaying.audioCodec);
            Assert.Equal(6, nowPlaying.audioChanels);
            Assert.Equal(PosterDisplayHeader.currentlyPlaying, nowPlaying.header);
            // filename holds the item id, not a file path.
            Assert.Equal("m1", nowPlaying.filename);
            // 16:9 becomes 16 / 9, about 1.777778, compared to six decimals.
            Assert.Equal(16.0 / 9.0, nowPlaying.aspectRatio, 6);
            // Gives Movie m1, the library item's name, not The Long Voyage from the session, so
            // the item is fetched from the server by id.
            Assert.Equal("Movie m1", plugin.getPosterDisplayObjectinfo("m1", "u1"));
        }

        [Fact]
        public async Task ProgressEndsAtTheStartPlusTheRuntime()
        {
            playerProgress progress = await startPlugin().getPlayerProgress();
            // PositionTicks of halfHour over RunTimeTicks of twoHours is 0.25, reported as 25.
            Assert.Equal(25, progress.progress, 6);
            Assert.Equal("02:00:00", progress.duration);
            // startTime is now minus the 30-minute position, and the range allows a minute for the
            // test run.
            Assert.InRange(DateTime.Now - progress.startTime, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(31));
            Assert.Equal(progress.startTime + TimeSpan.FromHours(2), progress.finishTime);
        }

        [Fact]
        public void ArtworkComesAtTheRequestedHeights()
        {
            IMediaPlayerInterface plugin = startPlugin();
            MediaArtwork artwork = plugin.getNowPlayingArtwork();
            Assert.Equal(1920, plugin.getNowPlayingPoster().Height);
            Assert.Equal(1920, artwork.posterImage.Height);
            Assert.Equal(1080, artwork.fanartImage.Height);
            Assert.Equal(300, artwork.logoImage.Height);

            // Same item without a Logo tag: the server answers 404 for the logo, which the plugin
            // turns into null while the other images still load.
            writeData(new[] { session("dev-livingroom", "LIVINGROOM", "Movie", false) }, new[] { movie("m1", "tt0000101", "2026-11-01", false) });
            artwork = plugin.getNowPlayingArtwork();
            Assert.NotNull(artwork.posterImage);
            Assert.NotNull(artwork.fanartImage);
            Assert.Null(artwork.logoImage);
        }

        [Fact]
        public void PosterLibraryListsTheNewestMoviesWithAnImdbId()
        {
            // 32 movies one day apart, so tt1 is the oldest and tt32 the newest.
            List<object> items = Enumerable.Range(1, 32).Select(day => movie("m" + day, "tt" + day, new DateTime(2026, 1, 1).AddDays(day).ToString("s"), true)).ToList();
            items.Add(movie("no-imdb", null, "2025-06-01", true));
            // The folder and the audio item are newer than every movie and carry IMDb ids, yet are
            // left out by the IsNotFolder and MediaTypes filters; the no-imdb movie is left out
            // for lacking an id.
            items.Add(new { Id = "folder", Name = "Box set", Type = "BoxSet", MediaType = "Video", IsFolder = true, DateCreated = "2027-06-01", ProviderIds = new { Imdb = "tt-folder" } });
            items.Add(new { Id = "song", Name = "Theme", Type = "Audio", MediaType = "Audio", IsFolder = false, DateCreated = "2027-06-01", ProviderIds = new { Imdb = "tt-song" } });
            writeData(new object[0], items.ToArray());
            string[] newestFirst = Enumerable.Range(1, 32).Reverse().Select(day => "tt" + day).ToArray();

            Assert.Equal(newestFirst, startPlugin("onlyrecent", "False").getPosterLibrary().Select(poster => poster.imdbid));
            // onlyrecent True keeps only the newest 30.
            Assert.Equal(newestFirst.Take(30), startPlugin("onlyrecent", "True").getPosterLibrary().Select(poster => poster.imdbid));
            // With uselibrary off the list is empty.
            Assert.Empty(startPlugin("uselibrary", "False").getPosterLibrary());
        }
    }
}
