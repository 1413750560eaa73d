/*
 * Runs a forum window that reads a server origin from a local JSON file or an embedded resource,
 * lists posts one page at a time through JSON POST calls, and shows the selected post in a
 * read-only pane. Every button action goes through Run, which blocks overlapping actions with the
 * busy flag, turns exceptions into status text, and then calls Sync. Sync recomputes which buttons
 * are enabled and visible from the shared fields endpoint, token, admin, busy, inboxOnly, hasOlder
 * and current. Sign-in takes two dialogs: the first requests an emailed code and the second trades
 * it for a bearer token used on later calls. Posting and moderation collect input through
 * ForumDialog and then reload the first page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Shared DAW user forum and administrator moderation inbox.</summary>
internal sealed class ForumWindow : Form
{
    /// <summary>
    /// LoadPosts sets hasOlder only when a page holds exactly this many posts. If the server
    /// returned a different page size, Older posts would be offered or withheld wrongly.
    /// </summary>
    private const int PageSize = 40;
    /// <summary>
    /// With redirects disabled, a 3xx reply reaches Call as a non-success status and becomes an
    /// error. The 15-second timeout surfaces as the TaskCanceledException that Run reports.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly ListBox posts = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BackColor = Style.Card, ForeColor = Style.Cream, AccessibleName = "Forum posts" };
    private readonly TextBox detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Style.Navy, ForeColor = Style.Cream, AccessibleName = "Post text" };
    private readonly Label status = Style.Label("", 11, Style.Sub, false);
    private readonly Button reload = Style.Button("Refresh", false);
    private readonly Button older = Style.Button("Older posts", false);
    private readonly Button signIn = Style.Button("Email sign-in", false);
    private readonly Button signOut = Style.Button("Sign out", false);
    private readonly Button post = Style.Button("New post", true);
    private readonly Button inbox = Style.Button("Admin inbox", false);
    private readonly Button moderate = Style.Button("Moderate", false);
    /// <summary>
    /// Holds only the scheme and authority, set once by LoadConfigurationAndRefresh. While it is
    /// null, sign-in and Older posts stay disabled.
    /// </summary>
    private string endpoint;
    /// <summary>
    /// Null means signed out. Call adds the token as a bearer header only when it is set, and Sync
    /// uses it to choose between the sign-in and sign-out buttons.
    /// </summary>
    private string token;
    private string email;
    private bool admin;
    private bool busy;
    /// <summary>
    /// Makes LoadPosts request the inbox list. Both ClearSession and Submit reset it to false.
    /// </summary>
    private bool inboxOnly;
    private bool hasOlder;
    private readonly string configurationPath = Path.Combine(Catalog.Local, "Implosive Software Center", "forum.json");
    /// <summary>
    /// Mirrors posts.Items in the same order, so the last entry supplies the before_id cursor for
    /// the next page.
    /// </summary>
    private List<ForumPost> current = new List<ForumPost>();

    /// <summary>
    /// The lowercase, underscored property names are the JSON keys the serializer matches. ToString
    /// gives the text the ListBox shows.
    /// </summary>
    private sealed class ForumPost
    {
        public long id { get; set; }
        public string display_name { get; set; }
        public string category { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public string status { get; set; }
        public string admin_reply { get; set; }
        public DateTime created_at { get; set; }
        public override string ToString() { return "[" + status + "] " + title; }
    }
    private sealed class Configuration { public string ServerUrl { get; set; } }

    public ForumWindow()
    {
        Style.Window(this, "Implosive DAW Forum", new Size(1080, 660)); MinimumSize = new Size(900, 480);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8), WrapContents = false };
        foreach (Button b in new[] { reload, older, signIn, signOut, post, inbox, moderate }) { b.Size = new Size(112, 32); bar.Controls.Add(b); }
        status.Dock = DockStyle.Bottom; status.Height = 32;
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
        // WinForms docks the controls added last first, so status and bar claim the bottom and top
        // edges and content fills what remains.
        content.Controls.Add(posts, 0, 0); content.Controls.Add(detail, 1, 0); Controls.Add(content); Controls.Add(bar); Controls.Add(status);
        posts.SelectedIndexChanged += delegate { ShowPost(); };
        reload.Click += async delegate { await Run(LoadConfigurationAndRefresh); };
        // Sync enables this button only when current has items, so the last index exists. That
        // post's id becomes the cursor for the following page.
        older.Click += async delegate { await Run(() => LoadPosts(current[current.Count - 1].id)); };
        signIn.Click += async delegate { await Run(Login); };
        signOut.Click += async delegate { await Run(Logout); };
        post.Click += async delegate { await Run(Submit); };
        // The flag flips before the reload. If the reload fails, the flag flips back to match the
        // list still shown, unless an ended session has already reset it.
        inbox.Click += async delegate { await Run(async () => { inboxOnly = !inboxOnly; try { await LoadPosts(null); } catch { if (token != null) inboxOnly = !inboxOnly; throw; } }); };
        moderate.Click += async delegate { await Run(Moderate); };
        // The first load waits until the window is shown. Calling Sync now disables sign-in and
        // posting before any configuration exists.
        Shown += async delegate { await Run(LoadConfigurationAndRefresh); }; Sync();
    }

    /// <summary>
    /// A click while busy is dropped, not queued. The IsDisposed checks stop status updates once
    /// the window has closed during an await.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        busy = true; Sync();
        try { await action(); }
        catch (TaskCanceledException) { if (!IsDisposed) status.Text = "The forum request timed out. Try again."; }
        catch (HttpRequestException) { if (!IsDisposed) status.Text = "Could not reach the forum. Check your connection and try again."; }
        catch (Exception e) { if (!IsDisposed) status.Text = e.Message; }
        finally { busy = false; if (!IsDisposed) Sync(); }
    }

    /// <summary>
    /// Clears the token and disposes the shared HttpClient, which every request goes through.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { token = null; http.Dispose(); } base.Dispose(disposing); }

    private void Sync()
    {
        bool configured = endpoint != null; bool signedIn = token != null;
        reload.Enabled = !busy; older.Enabled = !busy && configured && hasOlder && current.Count > 0;
        signIn.Visible = !signedIn; signIn.Enabled = !busy && configured; signOut.Visible = signedIn; signOut.Enabled = !busy;
        post.Enabled = !busy && signedIn; inbox.Visible = moderate.Visible = admin; inbox.Enabled = !busy;
        inbox.Text = inboxOnly ? "All posts" : "Admin inbox"; moderate.Enabled = !busy && posts.SelectedItem != null;
    }

    /// <summary>
    /// A local file takes precedence over the embedded resource. If neither yields a configuration,
    /// endpoint stays null and no posts load.
    /// </summary>
    private async Task LoadConfigurationAndRefresh()
    {
        if (endpoint == null)
        {
            Configuration configuration = null;
            if (File.Exists(configurationPath)) configuration = json.Deserialize<Configuration>(File.ReadAllText(configurationPath));
            else using (var source = typeof(ForumWindow).Assembly.GetManifestResourceStream("forum-config"))
                if (source != null) using (var reader = new StreamReader(source)) configuration = json.Deserialize<Configuration>(reader.ReadToEnd());
            if (configuration == null) { status.Text = "The shared forum has not been connected yet."; return; }
            Uri url;
            // The URL must use https, or http only on a loopback host, and must be a bare origin:
            // path "/", no user info, no query and no fragment. A URL with any extra path, such as
            // "/api", is rejected.
            if (!Uri.TryCreate(configuration.ServerUrl, UriKind.Absolute, out url) || (url.Scheme != "https" && (url.Scheme != "http" || !url.IsLoopback)) || url.AbsolutePath != "/" || url.UserInfo != "" || url.Query != "" || url.Fragment != "") throw new InvalidOperationException("The forum needs an HTTPS server URL.");
            // GetLeftPart drops the trailing slash, so routes that begin with "/" can be appended
            // directly.
            endpoint = url.GetLeftPart(UriPartial.Authority);
        }
        await LoadPosts(null);
    }

    private async Task<T> Call<T>(string route, object payload)
    {
        // Every route, reads included, is sent as a POST with a JSON body.
        using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint + route))
        {
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
            using (var response = await http.SendAsync(request))
            {
                // The body is read before the status is checked. An empty body later becomes
                // default(T).
                string text = await response.Content.ReadAsStringAsync();
                // A 401 while a token is held means the session has expired, so the local session
                // is cleared before throwing. A 401 with no token falls through to the generic
                // messages.
                if (response.StatusCode == HttpStatusCode.Unauthorized && token != null) { ClearSession(); throw new InvalidOperationException("Your session ended. Sign in again."); }
                if (!response.IsSuccessStatusCode)
                {
                    // Checks run in order: rate limit first, then messages specific to the two
                    // sign-in routes, then 403, and finally a message carrying the numeric status.
                    if ((int)response.StatusCode == 429) throw new InvalidOperationException("Too many requests. Try again later.");
                    if (route == "/auth/verify") throw new InvalidOperationException("That code could not be verified. Request a new code and try again.");
                    if (route == "/auth/code") throw new InvalidOperationException("A verification email could not be sent. Check the address or try again later.");
                    if (response.StatusCode == HttpStatusCode.Forbidden) throw new InvalidOperationException("Your account does not have permission for this action.");
                    throw new InvalidOperationException("The forum could not complete the request (" + (int)response.StatusCode + ").");
                }
                // An empty reply yields default(T): false for Rpc<bool> and null for a list, which
                // LoadPosts replaces with an empty list.
                return string.IsNullOrWhiteSpace(text) ? default(T) : json.Deserialize<T>(text);
            }
        }
    }
    private Task<T> Rpc<T>(string action, object payload) { return Call<T>("/forum/" + action, payload); }

    /// <summary>
    /// A null before value fetches the newest page and replaces the list. A value fetches the page
    /// after that id and appends it.
    /// </summary>
    private async Task LoadPosts(long? before)
    {
        var result = await Rpc<List<ForumPost>>("posts", new { before_id = before, inbox = inboxOnly }) ?? new List<ForumPost>();
        // If the window closed during the request, its controls are not touched.
        if (IsDisposed) return;
        if (!before.HasValue) { current.Clear(); posts.Items.Clear(); }
        foreach (var item in result) { current.Add(item); posts.Items.Add(item); }
        // A 40-post page sets hasOlder to true, so another page may exist. A 12-post page sets it
        // to false.
        hasOlder = result.Count == PageSize;
        // Setting the index fires SelectedIndexChanged, so ShowPost also runs from there.
        if (posts.SelectedIndex < 0 && posts.Items.Count > 0) posts.SelectedIndex = 0;
        status.Text = current.Count == 0 ? (inboxOnly ? "No new posts in the admin inbox." : "No posts yet.") : (inboxOnly ? "New posts awaiting review." : (token == null ? "Sign in with a verified email to post." : "Signed in as " + email));
        ShowPost();
    }

    private void ShowPost()
    {
        var item = posts.SelectedItem as ForumPost;
        // The creation time is converted to local time and shown in the short general format. The
        // reply section appears only when a non-blank reply exists.
        detail.Text = item == null ? "" : (item.title + "\r\n" + item.category + " · " + item.status + " · " + item.display_name + "\r\n" + item.created_at.ToLocalTime().ToString("g") + "\r\n\r\n" + item.body + (string.IsNullOrWhiteSpace(item.admin_reply) ? "" : "\r\n\r\nAdministrator reply\r\n" + item.admin_reply));
        Sync();
    }

    private async Task Login()
    {
        using (var first = new ForumDialog("Sign in with email", "Send code"))
        {
            TextBox address = first.AddText("Email address", 254);
            if (first.ShowDialog(this) != DialogResult.OK) return;
            string emailAddress = address.Text.Trim();
            // The address must parse, and the parsed address must equal the whole trimmed input.
            // Input with a display name in angle brackets parses to a shorter address and is
            // rejected.
            try { if (new MailAddress(emailAddress).Address != emailAddress) throw new FormatException(); }
            catch (FormatException) { throw new InvalidOperationException("Enter a valid email address."); }
            await Call<object>("/auth/code", new { email = emailAddress });
            if (IsDisposed) return;
            using (var verify = new ForumDialog("Verify your email", "Verify code"))
            {
                TextBox pin = verify.AddText("Code sent to " + emailAddress, 10);
                if (verify.ShowDialog(this) != DialogResult.OK) return;
                // The typed code is sent in a field named token.
                var session = await Call<Dictionary<string, object>>("/auth/verify", new { email = emailAddress, token = pin.Text.Trim() });
                object result;
                // Only a non-empty string access_token counts as a session.
                if (session == null || !session.TryGetValue("access_token", out result) || string.IsNullOrEmpty(result as string)) throw new InvalidOperationException("Email verification did not return a session.");
                token = result as string; email = emailAddress;
            }
            // The admin query runs after the token is set, so it carries the bearer header. An
            // empty reply reads as false.
            admin = await Rpc<bool>("admin", new { }); await LoadPosts(null);
        }
    }

    /// <summary>
    /// Also resets inboxOnly, so a signed-out user is never left in the inbox view.
    /// </summary>
    private void ClearSession() { token = null; email = null; admin = false; inboxOnly = false; }
    private async Task Logout()
    {
        // The local session is cleared even if the server call fails. In that case the exception
        // skips the reload and Run shows the message.
        try { await Call<object>("/auth/logout", new { }); }
        finally { ClearSession(); }
        await LoadPosts(null);
    }

    private async Task Submit()
    {
        using (var dialog = new ForumDialog("New forum post", "Publish post"))
        {
            var name = dialog.AddText("Public display name", 40);
            var category = dialog.AddChoice("Category", new[] { "Bug report", "Complaint", "Feature request" }, null);
            var title = dialog.AddText("Title", 100);
            var body = dialog.AddText("Details (public)", 4000, true);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Lengths are checked after trimming, with minimums of 2, 4 and 10 characters.
            // Maximums come from each field's MaxLength of 40, 100 and 4000.
            if (name.Text.Trim().Length < 2 || title.Text.Trim().Length < 4 || body.Text.Trim().Length < 10) throw new InvalidOperationException("Enter a display name, title, and at least 10 characters of detail.");
            // The returned long is not used; the reload below shows the new post.
            await Rpc<long>("submit", new { display_name = name.Text.Trim(), category = (string)category.SelectedItem, title = title.Text.Trim(), body = body.Text.Trim() });
            // Leaves the inbox view so the refreshed public list is shown.
            inboxOnly = false; await LoadPosts(null);
        }
    }

    private async Task Moderate()
    {
        var item = posts.SelectedItem as ForumPost;
        if (item == null) return;
        using (var dialog = new ForumDialog("Moderate post", "Save changes"))
        {
            // A status not in the list falls back to New through AddChoice.
            var status = dialog.AddChoice("Status", new[] { "New", "Under Review", "Planned", "Fixed" }, item.status);
            // The reply is prefilled, so saving without edits resends the existing reply.
            var reply = dialog.AddText("Public administrator reply", 4000, true); reply.Text = item.admin_reply;
            // Defaults to Public, so hiding always needs both an explicit choice and the
            // confirmation below.
            var visibility = dialog.AddChoice("Visibility", new[] { "Public", "Hide post" }, null);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            bool hidden = visibility.SelectedIndex == 1;
            if (hidden && MessageBox.Show(this, "Hide this post from the forum?", "Moderate post", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            await Rpc<object>("moderate", new { post_id = item.id, new_status = (string)status.SelectedItem, reply = reply.Text.Trim(), hide = hidden });
            await LoadPosts(null);
        }
    }

    /// <summary>
    /// Fields stack top to bottom in the order they are added. The OK and Cancel buttons set
    /// DialogResult, which ShowDialog returns, and Enter and Esc map to them.
    /// </summary>
    private sealed class ForumDialog : Form
    {
        private readonly FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        public ForumDialog(string title, string action)
        {
            Style.Window(this, title, new Size(535, 440)); StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            var ok = Style.Button(action, true); ok.Size = new Size(138, 34); ok.DialogResult = DialogResult.OK;
            var cancel = Style.Button("Cancel", false); cancel.Size = new Size(105, 34); cancel.DialogResult = DialogResult.Cancel;
            // The buttons panel is added last, so it docks to the bottom first and fields fills
            // the space above it.
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); Controls.Add(fields); Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
        }
        private void Label(string title) { var label = Style.Label(title, 11, Style.Sub, false); label.Size = new Size(460, 26); fields.Controls.Add(label); }
        public TextBox AddText(string title, int max, bool multiline = false)
        {
            Label(title);
            var input = new TextBox { MaxLength = max, Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Size = new Size(460, multiline ? 110 : 26), BackColor = Style.Card, ForeColor = Style.Cream, AccessibleName = title };
            fields.Controls.Add(input); return input;
        }
        public ComboBox AddChoice(string title, string[] values, string selected)
        {
            Label(title);
            var input = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460, AccessibleName = title };
            // A null or unknown selection gives IndexOf -1, which Math.Max raises to 0, the first
            // value.
            input.Items.AddRange(values); input.SelectedIndex = Math.Max(0, Array.IndexOf(values, selected));
            fields.Controls.Add(input); return input;
        }
    }
}
