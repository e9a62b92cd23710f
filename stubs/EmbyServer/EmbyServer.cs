// Stand-in for an Emby media server, which can't be had here: serves over HTTP on 127.0.0.1 the
// REST paths that the client in stubs/MediaBrowser calls, computed from a JSON data file that is
// read again on every request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EmbyServer
{
    public class StandInServer
    {
        private readonly string dataFile;
        private readonly HttpListener listener = new HttpListener();

        public StandInServer(string dataFile, int port)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void start()
        {
            listener.Start();
            Thread serveThread = new Thread(serve);
            serveThread.IsBackground = true;
            serveThread.Start();
        }

        public void stop()
        {
            listener.Close();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error answering " + context.Request.Url + ": " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void answer(HttpListenerContext context)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            string path = context.Request.Url.AbsolutePath;
            NameValueCollection query = context.Request.QueryString;
            Match image = Regex.Match(path, "^/Items/([^/]+)/Images/(Primary|Logo|Backdrop)(?:/([0-9]+))?$");
            Match item = Regex.Match(path, "^/Users/[^/]*/Items/([^/]+)$");
            if (image.Success)
            {
                answerImage(context, findItem(data, image.Groups[1].Value), image.Groups[2].Value, image.Groups[3].Success ? Convert.ToInt32(image.Groups[3].Value) : 0, query["height"]);
            }
            else if ((context.Request.Headers["X-Emby-Token"] ?? query["api_key"]) != (string)data["ApiKey"])
            {
                context.Response.StatusCode = 401;
            }
            else if (path == "/System/Info")
            {
                answerJson(context, data["SystemInfo"]);
            }
            else if (path == "/Sessions")
            {
                answerJson(context, data["Sessions"]);
            }
            else if (item.Success)
            {
                answerJson(context, findItem(data, item.Groups[1].Value));
            }
            else if (path == "/Items")
            {
                answerJson(context, findItems(data, query));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static JToken findItem(JObject data, string id)
        {
            return data["Items"].FirstOrDefault(i => (string)i["Id"] == id);
        }

        /// <summary>
        /// The items filtered by MediaTypes and by Filters=IsNotFolder, sorted by SortBy=DateCreated
        /// in SortOrder and cut to Limit.
        /// </summary>
        private static JObject findItems(JObject data, NameValueCollection query)
        {
            // Recursive and Fields are ignored: every stored property of every item comes back,
            // whereas Emby adds optional fields only when Fields asks for them.
            var items = data["Items"].AsEnumerable();
            if (query["MediaTypes"] != null)
            {
                items = items.Where(i => query["MediaTypes"].Split(',').Contains((string)i["MediaType"]));
            }
            if ((query["Filters"] ?? "").Split(',').Contains("IsNotFolder"))
            {
                items = items.Where(i => (bool?)i["IsFolder"] != true);
            }
            if (query["SortBy"] == "DateCreated")
            {
                items = query["SortOrder"] == "Descending" ? items.OrderByDescending(i => (DateTime?)i["DateCreated"]) : items.OrderBy(i => (DateTime?)i["DateCreated"]);
            }
            List<JToken> found = items.ToList();
            return new JObject(new JProperty("Items", new JArray(found.Take(query["Limit"] != null ? Convert.ToInt32(query["Limit"]) : found.Count))), new JProperty("TotalRecordCount", found.Count));
        }

        /// <summary>
        /// A blank JPEG of the requested height when the item has that image, else 404.
        /// </summary>
        private static void answerImage(HttpListenerContext context, JToken item, string imageType, int index, string height)
        {
            bool hasImage = item != null && (imageType == "Backdrop" ? (item["BackdropImageTags"] ?? new JArray()).Count() > index : item["ImageTags"]?[imageType] != null);
            if (!hasImage)
            {
                context.Response.StatusCode = 404;
                return;
            }
            int size = Convert.ToInt32(height ?? "100");
            // Unlike Emby, which sends the item's stored artwork scaled to the height, this sends
            // a blank square image and ignores format and cropWhitespace.
            using (Bitmap placeholder = new Bitmap(size, size))
            using (MemoryStream jpeg = new MemoryStream())
            {
                placeholder.Save(jpeg, ImageFormat.Jpeg);
                context.Response.ContentType = "image/jpeg";
                jpeg.WriteTo(context.Response.OutputStream);
            }
        }

        private static void answerJson(HttpListenerContext context, JToken body)
        {
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            new StandInServer(args[0], Convert.ToInt32(args[1])).start();
            Console.WriteLine("Stand-in Emby server on http://127.0.0.1:" + args[1] + "/ serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
