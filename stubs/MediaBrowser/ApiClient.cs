// Stand-in for the Emby client library (MediaBrowser.ApiInteraction), which NuGet does not serve:
// ApiClient does real HTTP on Emby's REST paths against the server address it is given, JSON
// through Newtonsoft.Json, with the key from SetAuthenticationInfo as the X-Emby-Token header.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.ApiClient;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Events;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.System;
using Newtonsoft.Json;

namespace MediaBrowser.ApiInteraction.Cryptography
{
    public class CryptographyProvider
    {
    }
}

namespace MediaBrowser.ApiInteraction
{
    public class Device
    {
        public string DeviceName { get; set; }
        public string DeviceId { get; set; }
    }

    public class ServerLocator
    {
    }

    public class ApiClient
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string serverAddress;
        private string accessToken = "";

        public event EventHandler<GenericEventArgs<RemoteLogoutReason>> RemoteLoggedOut;

        /// <summary>
        /// Only the server address is kept; the real client sends client name, device and version
        /// to the server in its authorization header, which this stub drops.
        /// </summary>
        public ApiClient(ILogger logger, string serverAddress, string clientName, Device device, string applicationVersion, Cryptography.CryptographyProvider cryptographyProvider)
        {
            this.serverAddress = serverAddress.TrimEnd('/');
        }

        public void SetAuthenticationInfo(string accessToken)
        {
            this.accessToken = accessToken;
        }

        public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return getAsync<SystemInfo>("/System/Info", cancellationToken);
        }

        public Task<SessionInfoDto[]> GetClientSessionsAsync(SessionQuery query)
        {
            // query is ignored, so every session comes back; the real client passes
            // ControllableByUserId to the server.
            return getAsync<SessionInfoDto[]>("/Sessions", CancellationToken.None);
        }

        public Task<BaseItemDto> GetItemAsync(string id, string userId)
        {
            return getAsync<BaseItemDto>("/Users/" + userId + "/Items/" + id, CancellationToken.None);
        }

        public Task<ItemsResult> GetItemsAsync(ItemQuery query, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<string> parameters = new List<string>();
            addParameter(parameters, "SortBy", query.SortBy);
            addParameter(parameters, "SortOrder", query.SortOrder);
            addParameter(parameters, "MediaTypes", query.MediaTypes);
            addParameter(parameters, "Filters", query.Filters);
            addParameter(parameters, "Fields", query.Fields);
            addParameter(parameters, "Limit", query.Limit);
            addParameter(parameters, "Recursive", query.Recursive);
            // VideoTypes is not sent, unlike the real client.
            return getAsync<ItemsResult>("/Items?" + string.Join("&", parameters), cancellationToken);
        }

        public string GetImageUrl(BaseItemDto item, ImageOptions options)
        {
            return imageUrl(item, "Primary", options);
        }

        public string GetLogoImageUrl(BaseItemDto item, ImageOptions options)
        {
            return imageUrl(item, "Logo", options);
        }

        public string[] GetBackdropImageUrls(BaseItemDto item, ImageOptions options)
        {
            return (item.BackdropImageTags ?? new List<string>()).Select((tag, index) => imageUrl(item, "Backdrop/" + index, options)).ToArray();
        }

        private string imageUrl(BaseItemDto item, string imageType, ImageOptions options)
        {
            List<string> parameters = new List<string>();
            addParameter(parameters, "height", options.Height);
            addParameter(parameters, "format", options.Format);
            addParameter(parameters, "cropWhitespace", options.CropWhitespace);
            return serverAddress + "/Items/" + item.Id + "/Images/" + imageType + "?" + string.Join("&", parameters);
        }

        /// <summary>
        /// Adds name=value when the value is set; lists are joined with commas, booleans are lower case.
        /// </summary>
        private static void addParameter(List<string> parameters, string name, object value)
        {
            if (value == null)
            {
                return;
            }
            string text = value is System.Collections.IEnumerable && !(value is string) ? string.Join(",", ((System.Collections.IEnumerable)value).Cast<object>()) : value.ToString();
            if (value is bool)
            {
                text = text.ToLower();
            }
            parameters.Add(name + "=" + Uri.EscapeDataString(text));
        }

        /// <summary>
        /// A 401 answer raises RemoteLoggedOut and then fails the call, as does any other error status.
        /// </summary>
        private async Task<T> getAsync<T>(string path, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, serverAddress + path);
            request.Headers.Add("X-Emby-Token", accessToken);
            using (HttpResponseMessage response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized && RemoteLoggedOut != null)
                {
                    RemoteLoggedOut(this, new GenericEventArgs<RemoteLogoutReason>() { Argument = RemoteLogoutReason.Unauthorized });
                }
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }
}
