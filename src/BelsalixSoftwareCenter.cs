/*
 * Models the suite's products, their downloadable releases and what is installed, and picks the
 * action to offer for each product. ProductState joins a Product with its detected install paths,
 * installed version and matching Release, and Action derives the offer from these.
 */
using System;
using System.IO;
using System.IO.Compression;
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
		get { return Name == "Belsalix Factory One-Shots"; }
	}
	public bool Daw
	{
		get { return Name == "Belsalix DAW"; }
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
