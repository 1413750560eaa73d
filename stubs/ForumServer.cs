/*
 * Stand-in for the shared forum's server, which can't be had here. It serves, in memory, exactly
 * the routes that ForumWindow calls, each a POST with a JSON body, on http://127.0.0.1:PORT/.
 * Sending the sign-in email belongs to a sign-in service that is not rebuilt: the one-time code is
 * printed on standard output instead.
 * Usage: mono ForumServer.exe PORT [ADMINISTRATOR-EMAIL ...]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Handles one request at a time on a single loop, keeping codes, sessions and posts in static
/// collections that last only as long as the process. Each body is parsed into a dictionary, and a
/// Bearer token is looked up in sessions before the route is chosen, so an unknown token gets 401
/// on every route. A code stored by /auth/code is removed by a matching /auth/verify, which returns
/// the session token that the other routes read. Administrators are the emails given after the
/// port.
/// </summary>
static class ForumServer
{
    sealed class Post
    {
        public long id;
        public string display_name, category, title, body, status, admin_reply, created_at;
        public bool hidden;
    }

    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly Random random = new Random();
    static readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    static readonly List<Post> posts = new List<Post>();
    static HashSet<string> administrators;

    static void Main(string[] args)
    {
        administrators = new HashSet<string>(args.Skip(1), StringComparer.OrdinalIgnoreCase);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Forum stand-in listening on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Handle(context); }
            catch (Exception error) { Console.WriteLine(error); Reply(context, 500, null); }
        }
    }

    static void Handle(HttpListenerContext context)
    {
        string text = new StreamReader(context.Request.InputStream).ReadToEnd();
        var request = (string.IsNullOrWhiteSpace(text) ? null : json.Deserialize<Dictionary<string, object>>(text)) ?? new Dictionary<string, object>();
        string header = context.Request.Headers["Authorization"], token = null, user = null;
        if (header != null)
        {
            token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
            if (!sessions.TryGetValue(token, out user)) { Reply(context, 401, null); return; }
        }
        bool administrator = user != null && administrators.Contains(user);
        if (context.Request.HttpMethod != "POST") { Reply(context, 405, null); return; }
        switch (context.Request.Url.AbsolutePath)
        {
            case "/auth/code":
                string address = Value(request, "email");
                if (!address.Contains("@")) { Reply(context, 400, null); return; }
                codes[address] = random.Next(100000, 1000000).ToString();
                Console.WriteLine("Sign-in code for " + address + ": " + codes[address]);
                Reply(context, 200, new { });
                return;
            case "/auth/verify":
                string code, email = Value(request, "email");
                if (!codes.TryGetValue(email, out code) || code != Value(request, "token")) { Reply(context, 400, null); return; }
                codes.Remove(email);
                string session = Guid.NewGuid().ToString("N");
                sessions[session] = email;
                Reply(context, 200, new { access_token = session });
                return;
            case "/auth/logout":
                if (token != null) sessions.Remove(token);
                Reply(context, 200, new { });
                return;
            case "/forum/admin":
                Reply(context, 200, administrator);
                return;
            case "/forum/posts":
                bool inbox = request.ContainsKey("inbox") && true.Equals(request["inbox"]);
                if (inbox && !administrator) { Reply(context, user == null ? 401 : 403, null); return; }
                long? before = request.ContainsKey("before_id") && request["before_id"] != null ? Convert.ToInt64(request["before_id"]) : (long?)null;
                Reply(context, 200, posts.Where(post => !post.hidden && (!inbox || post.status == "New") && (before == null || post.id < before)).OrderByDescending(post => post.id).Take(40)
                    .Select(post => new { post.id, post.display_name, post.category, post.title, post.body, post.status, post.admin_reply, post.created_at }).ToList());
                return;
            case "/forum/submit":
                if (user == null) { Reply(context, 401, null); return; }
                var created = new Post { id = posts.Count + 1, display_name = Value(request, "display_name"), category = Value(request, "category"), title = Value(request, "title"), body = Value(request, "body"), status = "New", created_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                posts.Add(created);
                Reply(context, 200, created.id);
                return;
            case "/forum/moderate":
                if (!administrator) { Reply(context, user == null ? 401 : 403, null); return; }
                Post target = posts.FirstOrDefault(post => request.ContainsKey("post_id") && post.id == Convert.ToInt64(request["post_id"]));
                if (target == null) { Reply(context, 404, null); return; }
                target.status = Value(request, "new_status");
                target.admin_reply = Value(request, "reply");
                target.hidden = true.Equals(request.ContainsKey("hide") ? request["hide"] : null);
                Reply(context, 200, new { });
                return;
            default:
                Reply(context, 404, null);
                return;
        }
    }

    static string Value(Dictionary<string, object> request, string name)
    {
        object value;
        return request.TryGetValue(name, out value) && value != null ? value.ToString() : "";
    }

    static void Reply(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }
}
