using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>ForumWindow driven through its buttons and dialogs against the stand-in server in stubs/.</summary>
public class ForumTests : IDisposable
{
    readonly string root = Sandbox.Root();
    readonly List<string> output = new List<string>();
    readonly HttpClient http = new HttpClient();
    readonly Process server;
    readonly string url;
    ForumWindow window;

    public ForumTests()
    {
        // Binding to port 0 lets the system pick a free port, which is released at once so the
        // server can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = "http://127.0.0.1:" + port + "/";
        server = Process.Start(new ProcessStartInfo("mono", "ForumServer.exe " + port + " admin@example.com") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        server.OutputDataReceived += (sender, line) => { lock (output) if (line.Data != null) output.Add(line.Data); };
        server.BeginOutputReadLine();
        // The first line the server prints is its listening message, so the first request finds
        // the server up.
        Ui.Until(() => { lock (output) return output.Count > 0; });
        // The window reads its server address from this file, so the file must be written before
        // Open.
        string configuration = Path.Combine(Catalog.Local, "Implosive Software Center", "forum.json");
        Directory.CreateDirectory(Path.GetDirectoryName(configuration));
        File.WriteAllText(configuration, "{\"ServerUrl\": \"" + url + "\"}");
    }

    public void Dispose()
    {
        if (window != null) window.Dispose();
        server.Kill();
        server.Dispose();
    }

    /// <summary>The stand-in prints the code before it answers, but its output reaches the test on another thread, maybe later.</summary>
    string Code(string email)
    {
        Func<string, bool> code = line => line.StartsWith("Sign-in code for " + email + ": ");
        // Waits up to ten seconds; if the line never arrives, Last throws on the next line.
        System.Threading.SpinWait.SpinUntil(() => { lock (output) return output.Any(code); }, 10000);
        // Last takes the newest code, because asking again for the same email replaces the
        // server's code; the code is the final space-separated word.
        lock (output) return output.Last(code).Split(' ').Last();
    }
    string Status { get { return Ui.Field<Label>(window, "status").Text; } }
    ListBox Posts { get { return Ui.Field<ListBox>(window, "posts"); } }

    string Post(string route, string body, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url + route) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
        return http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
    }

    /// <summary>Another user's posts, made through the server's own routes.</summary>
    void Seed(int count)
    {
        Post("auth/code", "{\"email\": \"writer@example.com\"}");
        // The reply reads {"access_token":"…"}, so splitting on quotes gives "{", "access_token",
        // ":", the token and "}", which puts the token at index 3.
        string token = Post("auth/verify", "{\"email\": \"writer@example.com\", \"token\": \"" + Code("writer@example.com") + "\"}").Split('"')[3];
        for (int i = 1; i <= count; i++)
            Post("forum/submit", "{\"display_name\": \"Writer\", \"category\": \"Bug report\", \"title\": \"Post " + i + "\", \"body\": \"Body of post " + i + "\"}", token);
    }

    void Open()
    {
        window = Ui.Show(new ForumWindow());
        Ui.Until(() => Ui.Field<string>(window, "endpoint") != null && Ui.Button(window, "Refresh") != null);
    }

    /// <summary>Clicks inside the message loop, so the dialogs it opens are answered, and waits until the window is idle.</summary>
    void Click(string text)
    {
        Button button = Ui.Button(window, text);
        Assert.NotNull(button);
        // BeginInvoke queues the click to run inside Until's message loop. A direct PerformClick
        // would block in a modal dialog before Until could answer it.
        window.BeginInvoke((Action)button.PerformClick);
        Ui.Until(() => Ui.Button(window, "Refresh") != null);
    }

    void SignIn(string email)
    {
        // Both answers are queued before the click. Code runs only when the second dialog opens,
        // after the first dialog has made the server print a code.
        Ui.Answer("Sign in with email", form => Ui.Fill(form, "Email address", email));
        Ui.Answer("Verify your email", form => Ui.Fill(form, "Code sent to " + email, Code(email)));
        Click("Email sign-in");
        Assert.Equal(email, Ui.Field<string>(window, "email"));
    }

    [Fact]
    public void BrowsingShowsTheNewestFortyThenOlderPostsAndTheSelectedPostInFull()
    {
        Seed(45);
        Open();
        // The server returns at most 40 posts, newest first, so the first page runs from Post 45
        // down to Post 6.
        Assert.Equal(40, Posts.Items.Count);
        Assert.Equal("[New] Post 45", Posts.Items[0].ToString());
        // The next page asks for posts older than the last one shown and brings in the remaining
        // five.
        Click("Older posts");
        Assert.Equal(45, Posts.Items.Count);
        Posts.SelectedIndex = 44;
        Assert.StartsWith("Post 1\r\nBug report · New · Writer", Ui.Field<TextBox>(window, "detail").Text);
        Assert.EndsWith("Body of post 1", Ui.Field<TextBox>(window, "detail").Text);
        Assert.Null(Ui.Button(window, "Older posts"));
    }

    [Fact]
    public void EmailSignInTakesTheCodeThenSignOutEndsTheSession()
    {
        Open();
        SignIn("reader@example.com");
        Assert.NotNull(Ui.Button(window, "New post"));
        Click("Sign out");
        Assert.Null(Ui.Field<string>(window, "token"));
        Assert.NotNull(Ui.Button(window, "Email sign-in"));
    }

    [Fact]
    public void ANewPostIsPublishedAndOneTooShortIsRefused()
    {
        Open();
        SignIn("writer@example.com");
        // Category is left as it is, and "Too short" has only 9 characters, under the 10 the
        // window requires, so nothing is sent.
        Ui.Answer("New forum post", form => Ui.Fill(form, "Public display name", "Al", "Title", "Crash", "Details (public)", "Too short"));
        Click("New post");
        Assert.Equal("Enter a display name, title, and at least 10 characters of detail.", Status);
        Assert.Empty(Posts.Items);
        Ui.Answer("New forum post", form => Ui.Fill(form, "Public display name", "Al", "Category", "Feature request", "Title", "Crash on load", "Details (public)", "It crashes when a project loads."));
        Click("New post");
        Assert.Equal("[New] Crash on load", Posts.Items[0].ToString());
        Assert.Contains("Feature request · New · Al", Ui.Field<TextBox>(window, "detail").Text);
    }

    [Fact]
    public void TheAdministratorReviewsTheInboxAndHidesAPost()
    {
        Seed(2);
        Open();
        SignIn("admin@example.com");
        Click("Admin inbox");
        Assert.Equal("New posts awaiting review.", Status);
        Assert.Equal(2, Posts.Items.Count);
        Ui.Answer("Moderate post", form => Ui.Fill(form, "Status", "Planned", "Public administrator reply", "Thanks", "Visibility", "Hide post"));
        Ui.Answer("Moderate post", form => Ui.Fill(form));
        Click("Moderate");
        // Post 2 is now hidden, and the server leaves hidden posts out of every list, so the All
        // posts list after the next click shows the same single item.
        Assert.Equal(new[] { "[New] Post 1" }, Posts.Items.Cast<object>().Select(item => item.ToString()));
        Click("All posts");
        Assert.Equal(new[] { "[New] Post 1" }, Posts.Items.Cast<object>().Select(item => item.ToString()));
    }

    [Fact]
    public void AMissingRightGivesThePermissionMessageAndAnExpiredSessionIsCleared()
    {
        Open();
        SignIn("reader@example.com");
        // A stale administrator flag: the server refuses the inbox with 403.
        typeof(ForumWindow).GetField("admin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(window, true);
        Click("Refresh");
        Click("Admin inbox");
        // The user is signed in but is not an administrator, so the server answers 403, which
        // leaves the session in place.
        Assert.Equal("Your account does not have permission for this action.", Status);
        Assert.NotNull(Ui.Button(window, "Sign out"));
        // Ending the session on the server behind the window's back makes the window's next
        // request get 401 for an unknown token.
        Post("auth/logout", "{}", Ui.Field<string>(window, "token"));
        Click("Refresh");
        Assert.Equal("Your session ended. Sign in again.", Status);
        Assert.Null(Ui.Field<string>(window, "token"));
        Assert.NotNull(Ui.Button(window, "Email sign-in"));
    }
}
