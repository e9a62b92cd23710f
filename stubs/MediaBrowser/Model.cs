// Stand-in for the Emby client library's model types (MediaBrowser.Model), which NuGet does not
// serve: only the members that the plugin sets or reads, named as its JSON carries them.
using System;
using System.Collections.Generic;

namespace MediaBrowser.Model.Logging
{
    public interface ILogger
    {
    }

    public class NullLogger : ILogger
    {
    }
}

namespace MediaBrowser.Model.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public T Argument { get; set; }
    }
}

namespace MediaBrowser.Model.ApiClient
{
    public enum RemoteLogoutReason
    {
        Unauthorized
    }
}

namespace MediaBrowser.Model.Dlna
{
    public class DeviceProfile
    {
        public string FriendlyName { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserId { get; set; }
        public string Manufacturer { get; set; }
    }
}

namespace MediaBrowser.Model.Session
{
    public class ClientCapabilities
    {
        public MediaBrowser.Model.Dlna.DeviceProfile DeviceProfile { get; set; }
        public string MessageCallbackUrl { get; set; }
        public List<string> PlayableMediaTypes { get; set; }
    }

    public class PlayStateInfo
    {
        public long? PositionTicks { get; set; }
        public bool IsPaused { get; set; }
    }

    public class SessionInfoDto
    {
        public string UserId { get; set; }
        public string Client { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public PlayStateInfo PlayState { get; set; }
        public MediaBrowser.Model.Dto.BaseItemDto NowPlayingItem { get; set; }
    }
}

namespace MediaBrowser.Model.System
{
    public class SystemInfo
    {
        public string Version { get; set; }
        public string ServerName { get; set; }
    }
}

namespace MediaBrowser.Model.Drawing
{
    /// <summary>
    /// Jpg is the only member and so the default value; Emby's enum lists more formats.
    /// </summary>
    public enum ImageFormat
    {
        Jpg
    }
}

namespace MediaBrowser.Model.Entities
{
    public enum MediaStreamType
    {
        Audio,
        Video
    }

    public class MediaStream
    {
        public MediaStreamType Type { get; set; }
        public string Codec { get; set; }
        public int? Height { get; set; }
        public int? Channels { get; set; }
        public string AspectRatio { get; set; }
    }

    /// <summary>
    /// Descending is the only member, so default(SortOrder) is Descending here, whereas in Emby's
    /// model Ascending comes first and is the default.
    /// </summary>
    public enum SortOrder
    {
        Descending
    }

    public static class MediaType
    {
        public const string Video = "Video";
    }
}

namespace MediaBrowser.Model.Dto
{
    public class BaseItemDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string OfficialRating { get; set; }
        public string AspectRatio { get; set; }
        public long? RunTimeTicks { get; set; }
        public Dictionary<string, string> ProviderIds { get; set; }
        public List<MediaBrowser.Model.Entities.MediaStream> MediaStreams { get; set; }
        public List<string> BackdropImageTags { get; set; }
    }

    public class ImageOptions
    {
        public bool? CropWhitespace { get; set; }
        public MediaBrowser.Model.Drawing.ImageFormat? Format { get; set; }
        public int? Height { get; set; }
    }
}

namespace MediaBrowser.Model.Querying
{
    public class SessionQuery
    {
        public string ControllableByUserId { get; set; }
    }

    public enum ItemFilter
    {
        IsNotFolder
    }

    public enum ItemFields
    {
        Overview,
        ProviderIds
    }

    public class ItemQuery
    {
        public string[] VideoTypes { get; set; }
        public string[] MediaTypes { get; set; }
        public string[] SortBy { get; set; }
        public MediaBrowser.Model.Entities.SortOrder? SortOrder { get; set; }
        public ItemFilter[] Filters { get; set; }
        public ItemFields[] Fields { get; set; }
        public int? Limit { get; set; }
        public bool Recursive { get; set; }
    }

    public class ItemsResult
    {
        public MediaBrowser.Model.Dto.BaseItemDto[] Items { get; set; }
    }
}
