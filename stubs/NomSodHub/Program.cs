// Stand-in for the NomSod web hub, which can't be reached from here. It serves on 127.0.0.1 the
// calls NomSod's desktop client makes, in the compact JSON the client reads, and a plain page of
// the profiles. Profiles are named on the command line; state lives in memory.
// Usage: NomSodHub.exe <port> <profile name> [<profile name> ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace NomSodHub
{
    internal sealed class Profile
    {
        internal string Slug;
        internal string Name;
        internal string PairingToken;
        internal string DeviceId;
    }

    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly List<Profile> Profiles = new List<Profile>();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: NomSodHub.exe <port> <profile name> [<profile name> ...]");
                return 1;
            }
            for (int i = 1; i < args.Length; i++)
            {
                byte[] token = new byte[12];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(token);
                Profile profile = new Profile { Name = args[i], Slug = Slug(args[i]), PairingToken = BitConverter.ToString(token).Replace("-", "").ToLowerInvariant() };
                Profiles.Add(profile);
                Console.WriteLine("profile " + profile.Name + " slug " + profile.Slug + " pairing token " + profile.PairingToken);
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("NomSod hub stand-in listening on http://127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string body;
                string type = "application/json";
                try
                {
                    body = Handle(context.Request, ref status, ref type);
                }
                catch (Exception error)
                {
                    status = 400;
                    body = Error(error.Message);
                }
                byte[] data = Encoding.UTF8.GetBytes(body);
                try
                {
                    context.Response.StatusCode = status;
                    context.Response.ContentType = type + "; charset=utf-8";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Mono's listener has already answered this request itself: a POST with no
                    // Content-Length gets 411, though it is still handled.
                }
            }
        }

        private static string Handle(HttpListenerRequest request, ref int status, ref string type)
        {
            string path = request.Url.AbsolutePath;
            string[] parts = path.Trim('/').Split('/');
            if (request.HttpMethod == "GET" && path == "/api/profiles")
            {
                List<string> entries = new List<string>();
                foreach (Profile profile in Profiles)
                {
                    entries.Add("{\"isPaired\":" + (profile.DeviceId != null ? "true" : "false") + ",\"name\":" + Quote(profile.Name) + ",\"slug\":" + Quote(profile.Slug) + "}");
                }
                return "{\"profiles\":[" + string.Join(",", entries) + "]}";
            }
            if (request.HttpMethod == "GET" && path == "/web/profiles")
            {
                type = "text/html";
                StringBuilder page = new StringBuilder("<!DOCTYPE html><html><head><title>NomSod profiles</title></head><body><h1>NomSod profiles</h1><table><tr><th>Name</th><th>Slug</th><th>Pairing token</th><th>Linked device</th></tr>");
                foreach (Profile profile in Profiles)
                {
                    page.Append("<tr><td>" + HttpUtility.HtmlEncode(profile.Name) + "</td><td>" + HttpUtility.HtmlEncode(profile.Slug) + "</td><td>" + profile.PairingToken + "</td><td>" + HttpUtility.HtmlEncode(profile.DeviceId ?? "") + "</td></tr>");
                }
                return page.Append("</table></body></html>").ToString();
            }
            if (request.HttpMethod != "POST")
            {
                status = 404;
                return Error("Not found.");
            }
            Dictionary<string, object> input;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                input = text.Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
            }
            if (path == "/api/pair-by-token")
            {
                string token = Text(input, "token").Trim();
                string deviceId = Text(input, "deviceId");
                // The client's prompt offers a profile's name as well as its pairing token.
                Profile profile = Profiles.Find(p => p.PairingToken == token || string.Equals(p.Name, token, StringComparison.OrdinalIgnoreCase));
                if (profile == null)
                {
                    status = 404;
                    return Error("No profile has that name or pairing token.");
                }
                if (profile.DeviceId != null && profile.DeviceId != deviceId)
                {
                    status = 409;
                    return Error("Profile '" + profile.Name + "' is linked to another device.");
                }
                profile.DeviceId = deviceId;
                return "{\"ok\":true,\"profile\":{\"name\":" + Quote(profile.Name) + ",\"slug\":" + Quote(profile.Slug) + "}}";
            }
            Profile target = parts.Length == 4 && parts[0] == "api" && parts[1] == "profiles" ? Profiles.Find(p => p.Slug == Uri.UnescapeDataString(parts[2])) : null;
            if (target != null && parts[3] == "rename")
            {
                string name = Text(input, "name").Trim();
                if (name.Length == 0) throw new ArgumentException("A name is required.");
                target.Name = name;
                return "{\"ok\":true}";
            }
            if (target != null && parts[3] == "unlink")
            {
                target.DeviceId = null;
                return "{\"ok\":true}";
            }
            status = 404;
            return Error("Not found.");
        }

        private static string Text(Dictionary<string, object> input, string key)
        {
            object value;
            if (!input.TryGetValue(key, out value) || !(value is string)) throw new ArgumentException("\"" + key + "\" is required.");
            return (string)value;
        }

        private static string Error(string message)
        {
            return "{\"error\":" + Quote(message) + "}";
        }

        // The client reads a string as the raw text between its quotes, so only what JSON requires
        // is escaped.
        private static string Quote(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < ' ') quoted.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        private static string Slug(string name)
        {
            StringBuilder slug = new StringBuilder();
            foreach (char c in name.ToLowerInvariant()) slug.Append(char.IsLetterOrDigit(c) ? c : '-');
            return slug.ToString();
        }
    }
}
