// A short example of the poster-display host program's part, which can't be had here: it loads the
// plugin from its assembly, uses it only through IMediaPlayerInterface and prints what each call gives.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using MediaPlayerInterface;
using MediaPlayerInterface.MediaPlayerInterface;
using MoviePosterCommon;

namespace PluginHost
{
    /// <summary>
    /// Held in a static field because showNowPlaying and the event handlers below use the same
    /// plugin instance that Main creates.
    /// </summary>
    public static class Program
    {
        private static IMediaPlayerInterface plugin;

        /// <summary>
        /// PluginHost.exe (path of the plugin assembly) (config folder)
        /// </summary>
        public static void Main(string[] args)
        {
            // Takes the first type in the assembly that implements the interface; if none does,
            // First throws InvalidOperationException, and a missing argument throws
            // IndexOutOfRangeException.
            Type pluginType = Assembly.LoadFrom(args[0]).GetTypes().First(type => typeof(IMediaPlayerInterface).IsAssignableFrom(type));
            plugin = (IMediaPlayerInterface)Activator.CreateInstance(pluginType);
            // Must come before loadSettings: it seeds the config folder and config.xml that
            // loadSettings then reads, and instance 0 is the unnumbered folder.
            plugin.setPluginConfigLocation(args[1], 0);
            plugin.loadSettings();
            // A freshly seeded config has active False, so a first run ends here.
            if (!plugin.isActive())
            {
                Console.WriteLine("The plugin is not active: set active to True in " + Path.Combine(plugin.getSettings().fileLocation, "config.xml"));
                return;
            }
            Console.WriteLine("Priority " + plugin.getPriority() + ", poster list from the library: " + plugin.getlistfromlibrary());
            // Handlers are attached before the calls below, so the status event that
            // getConnectedHostProperties raises is printed by this handler.
            plugin.mediaPlayerConnectionStatusChanged += (sender, e) =>
            {
                connectionStatusEventArgs status = (connectionStatusEventArgs)e;
                Console.WriteLine("Connection status: connected " + status.isConnected + ", " + status.connectedHostProperties + ", icon " + status.iconWebPath + " " + describe(status.icon));
            };
            plugin.PlaybackStarted += (sender, e) =>
            {
                // The playback event args are read through dynamic, so the status member is
                // resolved at run time.
                Console.WriteLine("PlaybackStarted: " + ((dynamic)e).status);
                showNowPlaying();
            };
            plugin.PlaybackStopped += (sender, e) => Console.WriteLine("PlaybackStopped: " + ((dynamic)e).status);
            plugin.InitInterface();
            // Result blocks until the plugin has asked the server; when the server can't be
            // reached or refuses the key, the text is empty.
            Console.WriteLine("Connected host: " + plugin.getConnectedHostProperties().Result);
            // Checks with the settings passed in and leaves the plugin's own connection as it was.
            PluginTestResult test = plugin.testConnection(plugin.getSettings());
            Console.WriteLine("Test connection: " + test.success + ", " + test.message);
            // Empty when uselibrary is off.
            foreach (posterListObject poster in plugin.getPosterLibrary())
            {
                Console.WriteLine("Poster library: " + poster.imdbid + " " + poster.title + " (" + poster.source + ")");
            }
            // Shown once before listening so playback already under way is reported; after this,
            // PlaybackStarted prints it again on each start.
            showNowPlaying();
            plugin.startListening();
            Console.WriteLine("Listening for playback; press Enter to stop.");
            Console.ReadLine();
            // After this no further playback events are raised.
            plugin.stopListening();
        }

        private static void showNowPlaying()
        {
            playbackStatus status = plugin.getPlaybackStatus();
            Console.WriteLine("Playback status: " + status);
            // Paused and stopped both end here; the details below are only asked for while
            // playing.
            if (status != playbackStatus.playing)
            {
                return;
            }
            PosterDisplayObject nowPlaying = plugin.getNowPlaying();
            // filename carries the item id and an empty user id is passed; an aspect ratio of 16:9
            // prints as 1.78.
            Console.WriteLine("Now playing: " + plugin.getPosterDisplayObjectinfo(nowPlaying.filename, "") + ", " + nowPlaying.imdbid + ", rated " + nowPlaying.mpaaRating + ", video " + nowPlaying.videoCodec + " at " + nowPlaying.aspectRatio.ToString("0.00") + ":1, audio " + nowPlaying.audioCodec + " " + nowPlaying.audioChanels + " channels");
            playerProgress progress = plugin.getPlayerProgress().Result;
            // For example, 30 minutes into a two-hour item prints 25.0% of 02:00:00.
            Console.WriteLine("Progress: " + progress.progress.ToString("0.0") + "% of " + progress.duration + ", started " + progress.startTime.ToShortTimeString() + ", ends " + progress.finishTime.ToShortTimeString());
            MediaArtwork artwork = plugin.getNowPlayingArtwork();
            // Any image the item lacks is null and prints as (none).
            Console.WriteLine("Poster " + describe(plugin.getNowPlayingPoster()) + "; artwork poster " + describe(artwork.posterImage) + ", backdrop " + describe(artwork.fanartImage) + ", logo " + describe(artwork.logoImage));
        }

        private static string describe(Image image)
        {
            return image == null ? "(none)" : image.Width + "x" + image.Height;
        }
    }
}
