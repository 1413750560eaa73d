/*
 * Models the suite's products, their downloadable releases and what is installed, and picks the
 * action to offer for each product. ProductState joins a Product with its detected install paths,
 * installed version and matching Release, and Action derives the offer from these.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Product
{
	public readonly string Name;
	public readonly string Description;
	public readonly bool Bundled;

	public Product( string name, string description, bool bundled = false )
	{
		Name = name;
		Description = description;
		Bundled = bundled;
	}

	public bool SoundLibrary
	{
		get { return Name == "Implosive Factory One-Shots"; }
	}
	public bool Daw
	{
		get { return Name == "Implosive DAW"; }
	}
	public string Bundle
	{
		get { return Name + ".vst3"; }
	}
}
sealed class Release
{
	public string File;
	public Version Version;
	public bool LibraryArchive;
	public string EmbeddedResource;
}
sealed class ProductState
{
	public Product Product;
	public string[] InstalledPaths;
	public Version InstalledVersion;
	public Release Release;

	public bool Installed
	{
		// InstalledPaths must be non-null; an empty array means not installed.
		get { return InstalledPaths.Length > 0; }
	}
	Version AvailableVersion
	{
		get
		{
			if ( Release == null || Release.Version == null )
				return null;
			if ( ! Product.Daw )
				return Release.Version;
			return new Version( Release.Version.Major, Release.Version.Minor, Math.Max( 0, Release.Version.Build ) );
		}
	}
	public bool Newer
	{
		// Newer is false when the product is not installed or either version is unknown.
		get { return Installed && AvailableVersion != null && InstalledVersion != null && AvailableVersion.CompareTo( InstalledVersion ) > 0; }
	}
	public string Action
	{
		get
		{
			// An installed DAW offers Open whenever no newer release exists, even with no Release
			// at all.
			if ( Product.Daw && Installed && ! Newer )
				return "Open";
			if ( Release == null )
				return null;
			if ( ! Installed )
				return "Install";
			if ( Newer )
				return "Update";
			if ( Release.Version != null && InstalledVersion != null && Release.Version.Equals( InstalledVersion ) )
				return "Reinstall";
			return null;
		}
	}
}
/*
 * The Factory One-Shots sound library: a zip whose top level holds the library's files and a
 * version.txt, extracted into DirectoryPath, whose own version.txt then tells the installed version.
 */
static class FactoryLibrary
{
	public static readonly string DirectoryPath = Path.Combine( Catalog.Roaming, "Implosive DAW", "Factory One-Shots" );
	const string VersionFile = "version.txt";

	/// <summary>
	/// Reads the installed folder or a library zip; null when neither holds a version.
	/// </summary>
	public static Version ReadVersion( string path )
	{
		string text = null;
		try
		{
			if ( Directory.Exists( path ) )
			{
				if ( File.Exists( Path.Combine( path, VersionFile ) ) )
					text = File.ReadAllText( Path.Combine( path, VersionFile ) );
			}
			else if ( File.Exists( path ) )
				using ( ZipArchive archive = ZipFile.OpenRead( path ) )
				{
					ZipArchiveEntry entry = archive.GetEntry( VersionFile );
					if ( entry != null )
						using ( var reader = new StreamReader( entry.Open() ) )
							text = reader.ReadToEnd();
				}
		}
		catch ( InvalidDataException ) { return null; }
		Version version;
		return text != null && Version.TryParse( text.Trim(), out version ) ? version : null;
	}

	/// <summary>
	/// Extracts into a staging folder first, so a bad archive leaves the installed library as it was.
	/// </summary>
	public static void Install( string zip, Action<int> progress )
	{
		string staging = DirectoryPath + ".partial", root = Path.GetFullPath( staging ) + Path.DirectorySeparatorChar;
		if ( Directory.Exists( staging ) )
			Directory.Delete( staging, true );
		Directory.CreateDirectory( staging );
		try
		{
			using ( ZipArchive archive = ZipFile.OpenRead( zip ) )
			{
				long total = 0, done = 0;
				foreach ( ZipArchiveEntry entry in archive.Entries )
					total += entry.Length;
				foreach ( ZipArchiveEntry entry in archive.Entries )
				{
					string destination = Path.GetFullPath( Path.Combine( staging, entry.FullName ) );
					if ( ! destination.StartsWith( root, StringComparison.OrdinalIgnoreCase ) )
						throw new IOException( "The library archive contains an invalid file path." );
					if ( entry.Name.Length > 0 )
					{
						Directory.CreateDirectory( Path.GetDirectoryName( destination ) );
						entry.ExtractToFile( destination );
					}
					done += entry.Length;
					if ( progress != null )
						progress( (int)( done * 100 / Math.Max( 1, total ) ) );
				}
			}
			Remove();
			Directory.Move( staging, DirectoryPath );
		}
		finally
		{
			if ( Directory.Exists( staging ) )
				Directory.Delete( staging, true );
		}
	}

	public static void Remove()
	{
		if ( Directory.Exists( DirectoryPath ) )
			Directory.Delete( DirectoryPath, true );
	}
}
/*
 * The look shared by every window: colours, window defaults, buttons and labels.
 */
static class Style
{
	public static readonly Color Navy = Color.FromArgb( 10, 24, 36 );
	public static readonly Color Card = Color.FromArgb( 20, 42, 56 );
	public static readonly Color Cream = Color.FromArgb( 244, 236, 220 );
	public static readonly Color Sub = Color.FromArgb( 150, 172, 184 );
	public static readonly Color Teal = Color.FromArgb( 36, 190, 176 );

	public static void Window( Form form, string title, Size size )
	{
		form.Text = title;
		form.ClientSize = size;
		form.BackColor = Navy;
		form.ForeColor = Cream;
		form.Font = new Font( "Segoe UI", 9.5f );
		form.StartPosition = FormStartPosition.CenterScreen;
	}
	public static Button Button( string text, bool primary )
	{
		var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Teal : Card, ForeColor = primary ? Navy : Cream, UseVisualStyleBackColor = false };
		button.FlatAppearance.BorderColor = Teal;
		return button;
	}
	public static Label Label( string text, float size, Color color, bool bold )
	{
		return new Label { Text = text, Font = new Font( "Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular ), ForeColor = color };
	}
}
/*
 * The Software Center's main window: the gallery on top, a bar of general actions, one row per
 * ProductState that Catalog.Scan finds in the root, and a status line. Every action goes through
 * Run, which does the work off the UI thread, shows its result or error in the status line and
 * rescans afterwards.
 */
sealed class SoftwareCenter : Form
{
	readonly string root;
	readonly CatalogMotion gallery = new CatalogMotion( Preview ) { Dock = DockStyle.Top, Height = 260 };
	readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding( 8 ), WrapContents = false };
	readonly FlowLayoutPanel rows = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding( 8 ) };
	readonly Label status = Style.Label( "", 11, Style.Sub, false );
	readonly Button centerUpdate = Style.Button( "", true );
	Release center;

	public SoftwareCenter( string root )
	{
		this.root = root;
		Style.Window( this, "Implosive Software Center", new Size( 980, 760 ) );
		Button refresh = Style.Button( "Refresh", false ), updateAll = Style.Button( "Update all VSTs", true ), forum = Style.Button( "Forum", false );
		foreach ( Button button in new[] { refresh, updateAll, forum, centerUpdate } )
		{
			button.Size = new Size( 180, 32 );
			bar.Controls.Add( button );
		}
		status.Dock = DockStyle.Bottom;
		status.Height = 32;
		// The controls added last dock first: status at the bottom, then the gallery and the bar
		// below it at the top, and the rows fill the rest.
		Controls.Add( rows );
		Controls.Add( bar );
		Controls.Add( gallery );
		Controls.Add( status );
		refresh.Click += async delegate { await Run( () => "" ); };
		updateAll.Click += async delegate { await Run( UpdateAll ); };
		forum.Click += delegate { new ForumWindow().Show( this ); };
		centerUpdate.Click += delegate { Catalog.Launch( center.File, "" ); Close(); };
		Shown += delegate { gallery.Animate( true ); };
		Resize += delegate { gallery.Animate( Visible && WindowState != FormWindowState.Minimized ); };
		Rescan();
	}

	static Image Preview( string name )
	{
		// The stream stays open for as long as the image lives, as Image.FromStream requires.
		Stream stream = typeof( SoftwareCenter ).Assembly.GetManifestResourceStream( "preview." + name + ".png" );
		return stream == null ? null : Image.FromStream( stream );
	}

	void Rescan()
	{
		rows.Controls.Clear();
		foreach ( ProductState state in Catalog.Scan( root ) )
		{
			var row = new Panel { Name = state.Product.Name, Size = new Size( 920, 76 ), BackColor = Style.Card, Margin = new Padding( 0, 0, 0, 6 ) };
			var name = Style.Label( state.Product.Name, 11, Style.Cream, true );
			name.SetBounds( 10, 6, 600, 22 );
			var description = Style.Label( state.Product.Description, 9, Style.Sub, false );
			description.SetBounds( 10, 28, 600, 40 );
			var versions = Style.Label( "Installed " + ( state.InstalledVersion == null ? ( state.Installed ? "?" : "-" ) : state.InstalledVersion.ToString() ) + "   Available " + ( state.Release == null || state.Release.Version == null ? "-" : state.Release.Version.ToString() ), 9, Style.Sub, false );
			versions.SetBounds( 620, 8, 290, 20 );
			row.Controls.AddRange( new Control[] { name, description, versions } );
			if ( state.Action != null )
			{
				Button action = Style.Button( state.Action, true );
				action.SetBounds( 620, 36, 100, 30 );
				action.Click += async delegate { await Run( () => Act( state ) ); };
				row.Controls.Add( action );
			}
			if ( state.Installed && ! state.Product.Daw )
			{
				Button remove = Style.Button( "Remove", false );
				remove.SetBounds( 730, 36, 100, 30 );
				remove.Click += async delegate
				{
					if ( MessageBox.Show( this, "Remove " + state.Product.Name + "?", Text, MessageBoxButtons.OKCancel ) == DialogResult.OK )
						await Run( () => Remove( state ) );
				};
				row.Controls.Add( remove );
			}
			rows.Controls.Add( row );
		}
		center = Catalog.FindCenterUpdate( root, typeof( SoftwareCenter ).Assembly.GetName().Version );
		centerUpdate.Visible = center != null;
		if ( center != null )
			centerUpdate.Text = "Update center to " + center.Version;
	}

	async Task Run( Func<string> work )
	{
		rows.Enabled = bar.Enabled = false;
		status.Text = "Working…";
		try { status.Text = await Task.Run( work ); }
		catch ( Exception error ) when ( error is IOException || error is InvalidOperationException || error is UnauthorizedAccessException ) { status.Text = error.Message; }
		finally
		{
			rows.Enabled = bar.Enabled = true;
			Rescan();
		}
	}

	string Act( ProductState state )
	{
		string name = state.Product.Name;
		if ( state.Action == "Open" )
		{
			Catalog.Launch( state.InstalledPaths[0], "" ).Dispose();
			return name + " is open.";
		}
		if ( state.InstalledPaths.Any( Catalog.IsShared ) )
			return Elevated( "Install", state );
		string before = Catalog.VstInstallStamp( state.Product );
		using ( Process installer = Catalog.Install( state, percent => BeginInvoke( (Action)( () => status.Text = "Installing " + name + "… " + percent + "%" ) ) ) )
		{
			if ( installer == null )
				return name + " is installed.";
			installer.WaitForExit();
		}
		return Catalog.VstInstallCompleted( state, before ) ? name + " is installed." : "The " + name + " installer closed without installing it.";
	}

	string Remove( ProductState state )
	{
		if ( state.InstalledPaths.Any( Catalog.IsShared ) )
			return Elevated( "Remove", state );
		Catalog.RemoveVst( state.Product );
		return state.Product.Name + " is removed.";
	}

	/// <summary>
	/// Machine-wide copies are changed by a copy of the center started with "runas"; Main does the
	/// one action it is given and exits.
	/// </summary>
	string Elevated( string action, ProductState state )
	{
		using ( Process copy = Catalog.Launch( typeof( SoftwareCenter ).Assembly.Location, "\"" + root + "\" " + action + " \"" + state.Product.Name + "\"", "runas" ) )
		{
			copy.WaitForExit();
			if ( copy.ExitCode != 0 )
				throw new IOException( action + " of " + state.Product.Name + " did not finish." );
		}
		return state.Product.Name + ( action == "Remove" ? " is removed" : " is installed" ) + " for all users.";
	}

	string UpdateAll()
	{
		var individual = new List<string>();
		foreach ( ProductState state in Catalog.Scan( root, true ).Where( item => item.Newer && ! item.Product.Daw && ! item.Product.SoundLibrary ) )
			try
			{
				if ( state.InstalledPaths.Any( Catalog.IsShared ) )
					Elevated( "Update", state );
				else
					using ( Process installer = Catalog.InstallVstUpdate( state ) )
						if ( installer != null )
							installer.WaitForExit();
			}
			catch ( IOException ) { individual.Add( state.Product.Name ); }
		return individual.Count == 0 ? "Every VST is up to date." : "These need an individual update: " + string.Join( ", ", individual ) + ".";
	}
}
static class Program
{
	[STAThread]
	static void Main( string[] args )
	{
		string root = args.Length > 0 ? args[0] : Catalog.DefaultRoot;
		if ( args.Length == 3 )
		{
			// Started by Elevated with the root, an action and a product: no window. "Update" is
			// Update all VSTs' unattended path, on the same rescan that prefers archives.
			ProductState state = Array.Find( Catalog.Scan( root, args[1] == "Update" ), item => item.Product.Name == args[2] );
			if ( args[1] == "Remove" )
				Catalog.RemoveVst( state.Product );
			else
				using ( Process installer = args[1] == "Update" ? Catalog.InstallVstUpdate( state ) : Catalog.Install( state ) )
					if ( installer != null )
						installer.WaitForExit();
			return;
		}
		Application.EnableVisualStyles();
		Application.Run( new SoftwareCenter( root ) );
	}
}
