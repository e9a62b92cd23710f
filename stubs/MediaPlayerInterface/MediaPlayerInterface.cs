// Stand-in for the poster-display host program's contract assemblies (namespaces MediaPlayerInterface
// and MoviePosterCommon), which can't be had here: only the members that the plugin and its host call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MoviePosterCommon;

namespace MediaPlayerInterface.MediaPlayerInterface
{
    /// <summary>
    /// What a host program calls on a media player plugin.
    /// </summary>
    public interface IMediaPlayerInterface
    {
        event EventHandler PlaybackStarted;
        event EventHandler PlaybackStopped;
        event EventHandler mediaPlayerConnectionStatusChanged;
        event EventHandler testMediaPlayerConnectionStatusChanged;
        bool InitInterface();
        string executeCommand(string command, string[] args);
        Task<string> getConnectedHostProperties();
        void startListening();
        void stopListening();
        playbackStatus getPlaybackStatus();
        string getPosterDisplayObjectinfo(string ItemId, string UserId);
        Task<playerProgress> getPlayerProgress();
        void setPluginConfigLocation(string configRootPath, int instance);
        void loadSettings();
        bool isActive();
        MediaPlayerSettings getSettings();
        PosterDisplayObject getNowPlaying();
        Image getNowPlayingPoster();
        bool isMediaPlaying();
        MediaArtwork getNowPlayingArtwork();
        List<posterListObject> getPosterLibrary();
        bool getlistfromlibrary();
        int getPriority();
        PluginTestResult testConnection(MediaPlayerSettings settings);
    }
}

namespace MediaPlayerInterface
{
    public enum playbackStatus
    {
        playing,
        paused,
        stopped
    }

    public class connectionStatusEventArgs : EventArgs
    {
        public string pluginID { get; set; }
        public string connectedHostProperties { get; set; }
        public bool isConnected { get; set; }
        public Image icon { get; set; }
        public string iconWebPath { get; set; }
    }

    public class MediaArtwork
    {
        public Image posterImage { get; set; }
        public Image fanartImage { get; set; }
        public Image logoImage { get; set; }
    }

    public class PluginTestResult
    {
        public bool success { get; private set; }
        public string message { get; private set; }

        public PluginTestResult(bool success, string message)
        {
            this.success = success;
            this.message = message;
        }
    }

    public class playerProgress
    {
        public double progress { get; set; }
        public DateTime startTime { get; set; }
        public DateTime finishTime { get; set; }
        public string duration { get; set; }
        public string file { get; set; }

        public playerProgress(double progress, DateTime startTime, DateTime finishTime, string duration, string file)
        {
            this.progress = progress;
            this.startTime = startTime;
            this.finishTime = finishTime;
            this.duration = duration;
            this.file = file;
        }
    }

    public class MediaPlayerSetting
    {
        public string settingName { get; set; }
        public string settingData { get; set; }
    }

    public class MediaPlayerSettings
    {
        public List<MediaPlayerSetting> settingsList { get; set; }
        public string pluginName { get; set; }
        public string fileLocation { get; set; }
        public MediaPlayerInterface.IMediaPlayerInterface plugin { get; set; }

        /// <summary>
        /// Reads each setting's name and data from folder/config.xml.
        /// </summary>
        public static List<MediaPlayerSetting> getSettingsFromFile(string folder)
        {
            XDocument config = XDocument.Load(Path.Combine(folder, "config.xml"));
            return config.Root.Elements("setting").Select(setting => new MediaPlayerSetting()
            {
                settingName = (string)setting.Element("settingname"),
                settingData = (string)setting.Element("settingdata")
            }).ToList();
        }
    }
}

namespace MoviePosterCommon
{
    public enum PosterDisplayHeader
    {
        currentlyPlaying
    }

    public class PosterDisplayObject
    {
        public double aspectRatio { get; set; }
        public PosterDisplayHeader header { get; set; }
        public string imdbid { get; set; }
        public string mpaaRating { get; set; }
        public string filename { get; set; }
        public int audioChanels { get; set; }
        public string audioCodec { get; set; }
        public string videoCodec { get; set; }
    }

    public class posterListObject
    {
        public string imdbid { get; private set; }
        public string title { get; private set; }
        public string source { get; private set; }

        public posterListObject(string imdbid, string title, string source)
        {
            this.imdbid = imdbid;
            this.title = title;
            this.source = source;
        }
    }
}
