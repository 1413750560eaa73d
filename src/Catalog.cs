/*
 * Finds installed copies of each catalog product in several VST3 folders, the DAW folder and a
 * bundled-instrument folder, reads their versions from binaries or bundle metadata, and pairs each
 * product with the newest matching package from a shared root, from an embedded resource or from a
 * library archive. Scan produces one ProductState per product, and Install, InstallVstUpdate and
 * RemoveVst then act on those states. Zip packages are extracted in-process through a staging
 * folder and swapped in with backups, so a failure across several targets is rolled back. Exe and
 * msi packages go to the shell. VstInstallStamp taken before an external installer and
 * VstInstallCompleted afterwards tell whether that installer changed the files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

internal static class Catalog
{
 public const string DefaultRoot = @"C:\All E-Talk Files";
 const string SoundManipulationName = "Implosive Sound Manipulation";
 /// <summary>
 /// Per-user folders that the DAW, bundled-instrument, marker and plugin paths below are built
 /// from.
 /// </summary>
 public static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
 public static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
 public static readonly string DawDirectory = Path.Combine(Local, "Programs", "Implosive DAW");
 public static readonly string UserVst = Path.Combine(Local, "Programs", "Common", "VST3");
 public static readonly string SharedVst = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3");
 public static readonly string BundledVst = Path.Combine(Roaming, "Implosive DAW", "Bundled Instruments", "0.1");
 /// <summary>
 /// Order matters: IsShared treats entries 1 and 2, the 64-bit and 32-bit common-files VST3
 /// folders, as the machine-wide locations, so inserting a root ahead of them changes which copies
 /// count as shared.
 /// </summary>
 public static readonly string[] PluginRoots = new[] { UserVst, SharedVst, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "VST3"), Path.Combine(Roaming, "Implosive", "Stem Split", "VST3") };
 /// <summary>
 /// Each product's Name is matched against package file names by NameMatches and forms the embedded
 /// resource name in Scan, so renaming an entry changes which packages it finds.
 /// </summary>
 public static readonly Product[] Products = new[] {
  new Product("Implosive DAW", "Record and edit audio and MIDI, arrange songs, and mix with built-in effects, instruments, and VST3 plugins.", false),
  new Product("Implosive Grain Shift", "Fine-tune pitch with overlapping grains, then sweep a resonant mid-band with an LFO or envelope follower.", false),
  new Product("ID Rack-101", "Build a custom chain with 16 mastering and mixing modules in a single VST3 rack.", false),
  new Product("Implosive Symbiosis", "Teach a local model how you shape audio, then blend the learned transformation with the original sound.", false),
  new Product("Triple Threat", "Blend audio effects, pitched layers, and automatic pitch correction in parallel or in a stack.", false),
  new Product("Implosive Strike", "Load a one-shot and shape its attack, body, and tail. Morph between two sets of settings.", false),
  new Product("Astroplane Super Max", "Play a synth with three tone layers that pulse at independent rhythmic rates.", false),
  new Product("Implosive Orbit Shaper", "Shape how the root, third, and fifth evolve as you press, hold, and release a synth note.", false),
  new Product("Implosive Guitar", "Play guitar sounds from MIDI and shape the instrument's tone and response.", true),
  new Product("Implosive Impact Sculptor", "Shape the attack and sustain of drums and other sounds to bring out punch.", true),
  new Product("Implosive Quick Master", "Listen to a mix, then apply suggested EQ, compression, limiting, and gain settings.", false),
  new Product("Implosive Fire Morph", "Shape the warmth, crackle, and turbulence of audio with two frequency shifters and an inverted transient meter.", false),
  new Product(SoundManipulationName, "Record and shape vocals, slice samples into beats, and play pitched sounds from three linked workspaces.", false),
  new Product("Implosive Sunlight", "Add saturation with Heat, distribute the color with Direction, and move audio left and right with tempo-synced Doppler.", false),
  new Product("Implosive Noise Gate", "Reduce room noise and bleed between phrases or hits. Edit with five rotary controls or the interactive detector and envelope graphs.", false),
  new Product("Implosive D-SR", "Tame vocal sibilance with split-band or wide-band processing, detector audition, and downward peak and gain-reduction meters.", false),
  new Product("Implosive Mastering", "Polish a mix with EQ, compression, stereo shaping, and limiting.", true),
  new Product("Implosive Motion", "Add rhythmic movement to audio with modulation that can follow the session tempo.", true),
  new Product("Implosive Sample Crush", "Reduce bit depth and sample rate for lo-fi texture, then shape the result with drive and filtering.", true),
  new Product("Implosive Stereo Scope", "Check stereo width, phase correlation, frequency content, and signal levels.", true),
  new Product("Implosive Super Kicker", "Build kick drum sounds and shape their pitch, punch, and decay.", true),
  new Product("Implosive Super Snarer", "Build snare drum sounds and shape their tone, noise, and decay.", true),
  new Product("Implosive Triad", "Play layered synth sounds and shape three tempo-synced sample loops.", true),
  new Product("Implosive Voice Ensemble", "Shape a recorded lead and generate a choir with separate presets, harmony, and phrase automation.", false),
  new Product("Implosive Vocal Pocket", "Use a vocal trigger to make room in an instrumental with frequency-selective ducking.", false),
  new Product("Implosive Tape Motion", "Preview and export independent start and end speed ramps for WAV or MP3 clips.", false),
  new Product("Implosive Room Match", "Capture or load room tone and blend it smoothly underneath gaps in a vocal recording.", false),
  new Product("Implosive Pressure Room", "Excite metal, glass or wood resonances using MIDI and imported WAV or MP3 samples.", false),
  new Product("Implosive Switchboard", "Play split keyboard scenes with onboard tones or an imported WAV or MP3 sample.", false),
  new Product("Implosive Vocal Space", "Add delay, reverb, and doubling to vocals, with optional tempo sync and stereo echoes.", true),
  new Product("Implosive Vocal Tune", "Correct vocal pitch in real time and adjust how quickly it moves toward the selected scale.", true),
  new Product("Implosive Cardio Beat", "Heartbeat-synced delay and reverb with separate free and tempo-synced timing controls.", false),
  new Product("Implosive 303", "Reorderable preamp, compressor, EQ, saturator, and limiter with per-module bypass and wet/dry mix.", false),
  new Product("Implosive Spectral Ghost", "Capture and morph two spectral fingerprints with indefinite freeze and octave-up shimmer.", false),
  new Product("Implosive Lunar Pulse", "Transient-driven low-pass, band-pass, and high-pass filtering with attack saturation and a reactive lunar display.", false),
  new Product("Implosive Hallway", "Eight-line modulated FDN reverb, early reflections, four switchable room scenes, and tempo-sync echo.", false),
  new Product("Implosive Stem Split", "Separate a mixed audio file into stems for editing or remixing.", false),
  new Product("Implosive Tape", "Add tape-style saturation and modulation to color tracks or a mix.", false),
  new Product("Implosive Underwater", "Muffle and modulate audio to give it a submerged sound.", false),
  new Product("Morphifier", "Load a one-shot and reshape its frequency balance with editable morph points and presets.", false),
  new Product("Super Punch", "Shape transients to add impact or soften the attack of drums and other audio.", false),
  new Product("Implosive Gravity Well", "Move low, mid, and high bands through separate stereo orbits. Anchor the bass to keep it centered.", false),
  new Product("Implosive Event Horizon", "Shift, stretch, or reverse different parts of a sound. Pin the attack to keep it on the beat.", false),
  new Product("Implosive Wormhole", "Capture a beat-synced slice and launch it to two destinations with independent pitch, pan, and timing.", false),
  new Product("Implosive Key Maestro", "Play a dual-oscillator polysynth with a tablet editor, 25/49/61-key layouts, and eight assignable note pads.", false),
  new Product("Implosive Neurograin", "Morph live or dropped audio into a granular cloud, invert the contour response, and capture three DNA textures.", false),
  new Product("Implosive Phaseblood", "Draw tempo-synced phase curves for up to 32 harmonics, freeze individual offsets, and couple neighboring partials.", false),
  new Product("Implosive Dimenchkis", "Granular texture, stereo dimension, and four-way saturation morphing linked by the Barrier macro.", false),
  new Product("Implosive Interlock", "Shape a track in response to another signal with Yield, Answer, and Latch sidechain modes.", false),
  new Product("Implosive Parallax", "Load four takes, align two points in each phrase, and blend between performances on an XY pad.", false),
  new Product("Implosive Eclipse", "Use a VST3 sidechain to carve frequency bands out of another sound, or hear what was removed in Reveal mode.", false),
  new Product("Implosive Spindown", "Apply a slowing playback effect to audio.", false),
  new Product("Implosive DJ Pro", "Perform with DJ decks and play audio in a DAW.", false),
  new Product("Implosive Understudy", "Work with vocal takes in your DAW.", false),
  new Product("Implosive Knock", "Shape punch and impact in your DAW.", false),
  new Product("Implosive Factory One-Shots", "Over 3 GB of original drum hits, bass, tonal one-shots, sound design, and vocal-style samples, with 16-pad factory kits.", false),
  new Product("Implosive Afterimage", "Hold the strongest harmonics from a sound and blend their fading memory with the incoming audio.", false) };
 /// <summary>
 /// The marker lives outside every plugin root; while it exists, InstalledPaths ignores the bundled
 /// copy, which makes a product removed by RemoveVst stay hidden even though the bundled files
 /// remain.
 /// </summary>
 public static string Marker(Product product) { return Path.Combine(Roaming, "Implosive DAW", "Disabled VST3s", product.Bundle + ".disabled"); }
 /// <summary>
 /// Bundles may be folders or single files, so presence checks accept either.
 /// </summary>
 static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }
 /// <summary>
 /// Records one target's progress during InstallBundles: Backup is set once the old copy has been
 /// moved aside, and Installed once the new copy has replaced it, which tells the rollback exactly
 /// what to undo.
 /// </summary>
 sealed class Swap { public string Target; public string Backup; public bool Installed; }
 /// <summary>
 /// Returns null instead of throwing when the file is missing, its version text does not parse, or
 /// reading fails with an IOException.
 /// </summary>
 public static Version ReadVersion(string path)
 {
  if (!File.Exists(path)) return null;
  try
  {
   FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
   Version value;
   // ProductVersion is tried first and FileVersion only if it fails, so a product version like
   // "1.2.3 beta" falls back to the file version; null is returned when neither parses.
   if (!Version.TryParse(info.ProductVersion, out value) && !Version.TryParse(info.FileVersion, out value)) return null;
   return Normalize(value);
  }
  catch (IOException) { return null; }
 }
 static Version Normalize(Version value) { int build = Math.Max(0, value.Build); return value.Revision > 0 ? new Version(value.Major, value.Minor, build, value.Revision) : new Version(value.Major, value.Minor, build); }
 /// <summary>
 /// Lazily yields candidate package paths, so directory errors surface while the caller enumerates
 /// and not at the call.
 /// </summary>
 static IEnumerable<string> Packages(string root)
 {
  // The root and two named subfolders are searched, plus the immediate subfolders of the two named
  // ones only, one level deep and never of the root itself.
  string[] folders = { root, Path.Combine(root, "ID VSTs"), Path.Combine(root, "ID") };
  var directories = new List<string>(folders);
  // Linked folders (reparse points) are skipped so the search cannot follow a junction out of the
  // shared root.
  foreach (string folder in folders.Skip(1).ToArray()) if (Directory.Exists(folder)) directories.AddRange(Directory.EnumerateDirectories(folder).Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0));
  foreach (string folder in new[] { root, Path.Combine(root, "ID") })
  {
   string sound = Path.Combine(folder, "Sound Manipulation");
   string release = Path.Combine(sound, "Release");
   // A missing Release folder, or a linked one or linked parent, is skipped.
   if (!Directory.Exists(release) || (File.GetAttributes(sound) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(release) & FileAttributes.ReparsePoint) != 0) continue;
   // These zips are yielded first and only match this name pattern; other files in these folders
   // are never returned.
   foreach (string path in Directory.EnumerateFiles(release, "Install Implosive Sound Manipulation *.zip")) yield return path;
  }
  foreach (string directory in directories)
  {
   if (!Directory.Exists(directory)) continue;
   foreach (string path in Directory.EnumerateFiles(directory))
   {
    string extension = Path.GetExtension(path).ToLowerInvariant();
    // Only exe, zip and msi files count as packages, compared case-insensitively, so "SETUP.EXE"
    // qualifies.
    if (extension == ".exe" || extension == ".zip" || extension == ".msi") yield return path;
   }
  }
 }
 /// <summary>
 /// Returns every existing copy of a product, possibly several for plugins, and an empty array when
 /// nothing is installed.
 /// </summary>
 public static string[] InstalledPaths(Product product)
 {
  // The DAW is detected only by its executable in the fixed per-user program folder.
  if (product.Daw) return new[] { Path.Combine(DawDirectory, "ImplosiveDAW.exe") }.Where(File.Exists).ToArray();
  if (product.SoundLibrary)
  {
   // The library is treated as installed only when a version can be read from its folder.
   return FactoryLibrary.ReadVersion(FactoryLibrary.DirectoryPath) == null ? new string[0] : new[] { FactoryLibrary.DirectoryPath };
  }
  // Every plugin root is checked for a file or folder named after the bundle.
  var paths = PluginRoots.Select(root => Path.Combine(root, product.Bundle)).Where(Exists).ToList();
  string bundled = Path.Combine(BundledVst, product.Bundle);
  // The DAW's bundled copy counts only as a fallback: when no normal copy exists, the product is
  // bundled, the DAW executable is present and no removal marker has been written.
  if (paths.Count == 0 && product.Bundled && Exists(bundled) && File.Exists(Path.Combine(DawDirectory, "ImplosiveDAW.exe")) && !File.Exists(Marker(product))) paths.Add(bundled);
  // Duplicates are dropped case-insensitively so the same folder reached by differently cased
  // roots appears once.
  return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 }
 /// <summary>
 /// Gets the version of one installed copy or null; a file path is read through its version info.
 /// </summary>
 static Version BundleVersion(string path, Product product)
 {
  if (product.SoundLibrary) return FactoryLibrary.ReadVersion(path);
  if (!Directory.Exists(path)) return ReadVersion(path);
  // For a folder bundle the metadata version is preferred; unreadable or versionless metadata
  // falls through to the binary inside the bundle.
  string metadata = Path.Combine(path, "Contents", "Resources", "moduleinfo.json");
  if (File.Exists(metadata)) try { Version version = ModuleVersion(File.ReadAllText(metadata)); if (version != null) return version; } catch (IOException) { } catch (UnauthorizedAccessException) { }
  return ReadVersion(Path.Combine(path, "Contents", "x86_64-win", product.Bundle));
 }
 /// <summary>
 /// Builds a fingerprint of all installed copies, sorted so the order of roots cannot change it, so
 /// a before/after comparison detects any replaced, touched or re-versioned binary.
 /// </summary>
 public static string VstInstallStamp(Product product)
 {
  return string.Join("|", InstalledPaths(product).OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
   .Select(path => {
    var binary = new FileInfo(Directory.Exists(path) ? Path.Combine(path, "Contents", "x86_64-win", product.Bundle) : path);
    // Each entry is "path:length:created ticks:written ticks:version"; a copy whose binary is
    // missing contributes only its path.
    return binary.Exists ? path + ":" + binary.Length + ":" + binary.CreationTimeUtc.Ticks + ":" + binary.LastWriteTimeUtc.Ticks + ":" + BundleVersion(path, product) : path;
   }));
 }
 /// <summary>
 /// Takes the stamp captured before an external installer ran and decides whether it really
 /// finished.
 /// </summary>
 public static bool VstInstallCompleted(ProductState state, string before)
 {
  string[] paths = InstalledPaths(state.Product);
  // No copies means the install has not happened.
  if (paths.Length == 0) return false;
  Version required = state.Release.Version;
  // Every copy must be at least the release version; one unreadable or older copy, such as a stale
  // shared copy beside an updated user copy, keeps the result false.
  if (required != null && paths.Any(path => { Version version = BundleVersion(path, state.Product); return version == null || version.CompareTo(required) < 0; })) return false;
  // Versions alone are not enough: an unchanged stamp means nothing was written, so the installer
  // has not finished.
  return VstInstallStamp(state.Product) != before;
 }
 static Version ModuleVersion(string metadata)
 {
  // Takes the first "Version": "digits and dots" pair in the JSON text, e.g. "Version": "1.4"
  // gives 1.4.0; a value like "1..2" fails TryParse and yields null.
  var match = Regex.Match(metadata, "\"Version\"\\s*:\\s*\"([0-9.]+)\"");
  Version version;
  return match.Success && Version.TryParse(match.Groups[1].Value, out version) ? Normalize(version) : null;
 }
 /// <summary>
 /// A package matches only when its name is the product name, optionally behind "Install " and
 /// followed by "VST3" and/or a version.
 /// </summary>
 static bool NameMatches(string path, Product product)
 {
  string name = Path.GetFileNameWithoutExtension(path);
  // "Install " is eight characters, so "Install Foo VST3 1.2" becomes "Foo VST3 1.2".
  if (name.StartsWith("Install ", StringComparison.OrdinalIgnoreCase)) name = name.Substring(8);
  if (!name.StartsWith(product.Name, StringComparison.OrdinalIgnoreCase)) return false;
  string suffix = name.Substring(product.Name.Length).Trim();
  // Continuing the example, the suffix "VST3 1.2" becomes "1.2".
  if (suffix.StartsWith("VST3", StringComparison.OrdinalIgnoreCase)) suffix = suffix.Substring(4).Trim();
  Version ignored;
  // "1.2" parses, so it matches; "Foo Pro 1.0" leaves "Pro 1.0" and is rejected, which keeps a
  // product from claiming packages of another product whose name extends it.
  return suffix.Length == 0 || Version.TryParse(suffix, out ignored);
 }
 /// <summary>
 /// Reads a bundle's version from inside a zip without extracting it.
 /// </summary>
 static Version ZipVersion(Stream stream, Product product)
 {
  try
  {
   // The stream is left open because the caller owns it, whether it is a package file or an
   // embedded resource.
   using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
   {
    // Zip entry names use forward slashes, and the bundle folder must be at the archive's top
    // level.
    ZipArchiveEntry entry = archive.GetEntry(product.Bundle + "/Contents/Resources/moduleinfo.json");
    if (entry == null) return null;
    using (var reader = new StreamReader(entry.Open())) return ModuleVersion(reader.ReadToEnd());
   }
  }
  catch (InvalidDataException) { return null; }
 }
 /// <summary>
 /// Returns the version a package would install, or null when it cannot be determined.
 /// </summary>
 static Version PackageVersion(string path, Product product)
 {
  // For the sound library only zip packages are versioned.
  if (product.SoundLibrary) { return Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? FactoryLibrary.ReadVersion(path) : null; }
  // Plugin zips are versioned only from their metadata; a zip without it gets null and does not
  // fall back to its name.
  if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) using (FileStream stream = File.OpenRead(path)) return ZipVersion(stream, product);
  Version value = ReadVersion(path); if (value != null) return value;
  // Last resort is the last space-separated word of the name, e.g. "Install Foo 2.1.exe" gives
  // 2.1.0.
  Version parsed; return Version.TryParse(Path.GetFileNameWithoutExtension(path).Split(' ').Last(), out parsed) ? Normalize(parsed) : null;
 }
 /// <summary>
 /// Returns the newest self-installer strictly newer than the running version, or null.
 /// </summary>
 public static Release FindCenterUpdate(string root, Version runningVersion)
 {
  return Packages(root).Distinct(StringComparer.OrdinalIgnoreCase)
   .Where(path => Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(path).StartsWith("Install Implosive Software Center", StringComparison.OrdinalIgnoreCase))
   .Select(path => {
    // The product name in the version info must match exactly (ordinal), so a renamed unrelated
    // exe is ignored; both sides are normalized so 1.2 and 1.2.0 compare equal and do not count as
    // an update.
    try { FileVersionInfo info = FileVersionInfo.GetVersionInfo(path); if (!string.Equals(info.ProductName, "Implosive Software Center", StringComparison.Ordinal)) return null; Version version = ReadVersion(path); return version != null && version.CompareTo(Normalize(runningVersion)) > 0 ? new Release { File = path, Version = version } : null; }
    catch (IOException) { return null; }
    catch (UnauthorizedAccessException) { return null; }
   }).Where(item => item != null).OrderByDescending(item => item.Version).FirstOrDefault();
 }
 /// <summary>
 /// Packages are enumerated once and reused for every product.
 /// </summary>
 public static ProductState[] Scan(string root, bool preferVstArchives = false)
 {
  string[] packages = Packages(root).ToArray();
  // A library archive must be a zip with exactly this name and may hold many bundles; each product
  // looks for its own bundle inside it below.
  string[] libraries = packages.Where(path => Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(path).Equals("Implosive VST Library", StringComparison.OrdinalIgnoreCase)).ToArray();
  return Products.Select(product => {
   string[] installed = InstalledPaths(product);
   Version[] installedVersions = installed.Select(path => BundleVersion(path, product)).ToArray();
   // Packages whose version cannot be read are kept with a null version; they sort after every
   // versioned release.
   var releases = packages.Where(path => NameMatches(path, product)).Select(path => new Release { File = path, Version = PackageVersion(path, product) }).ToList();
   if (!product.Daw && !product.SoundLibrary) {
    string resource = "packages." + product.Name + ".zip";
    // An embedded package gets a synthesized display name in File, and EmbeddedResource keeps the
    // resource name so InstallBundles opens the resource and not a file.
    using (Stream stream = typeof(Catalog).Assembly.GetManifestResourceStream(resource)) { Version version = stream == null ? null : ZipVersion(stream, product); if (version != null) releases.Add(new Release { File = "Install " + product.Name + " " + version + ".zip", Version = version, EmbeddedResource = resource }); }
   }
   // Every library archive is opened once per product, and a product absent from it adds nothing.
   if (!product.Daw && !product.SoundLibrary) foreach (string library in libraries) using (FileStream stream = File.OpenRead(library)) { Version version = ZipVersion(stream, product); if (version != null) releases.Add(new Release { File = library, Version = version, LibraryArchive = true }); }
   // The installed version is the lowest of all copies and null if any copy is unreadable.
   // Releases sort by version, then embedded before external, then non-library before library,
   // then archives first when preferred, so two 1.2.0 releases resolve to the embedded one.
   return new ProductState { Product = product, InstalledPaths = installed, InstalledVersion = installedVersions.Length > 0 && installedVersions.All(v => v != null) ? installedVersions.Min() : null, Release = releases.OrderByDescending(item => item.Version).ThenByDescending(item => item.EmbeddedResource != null).ThenBy(item => item.LibraryArchive).ThenByDescending(item => (preferVstArchives || product.Name == "Implosive Noise Gate") && !product.Daw && !product.SoundLibrary && IsArchive(item)).FirstOrDefault() };
  }).ToArray();
 }
 /// <summary>
 /// UseShellExecute is required for a verb such as an elevation request to take effect.
 /// </summary>
 public static Process Launch(string file, string arguments, string verb = null)
 {
  var info = new ProcessStartInfo(file, arguments) { UseShellExecute = true };
  if (verb != null) info.Verb = verb;
  return Process.Start(info);
 }
 /// <summary>
 /// True only for paths inside the two machine-wide VST3 folders; the trailing separator stops
 /// "VST3 Extra" from matching "VST3".
 /// </summary>
 public static bool IsShared(string path)
 {
  return PluginRoots.Skip(1).Take(2).Any(root => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
 }
 public static bool IsArchive(Release release) { return release != null && Path.GetExtension(release.File).Equals(".zip", StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Returns a process only when an external installer was launched; in-process installs return null
 /// after finishing.
 /// </summary>
 public static Process Install(ProductState state, Action<int> progress = null)
 {
  Release release = state.Release;
  if (state.Product.SoundLibrary) { FactoryLibrary.Install(release.File, progress); return null; }
  if (Path.GetExtension(release.File).Equals(".zip", StringComparison.OrdinalIgnoreCase))
  {
   // The bundled copy is never overwritten; only normal copies are updated.
   string[] targets = state.InstalledPaths.Where(path => !path.StartsWith(BundledVst + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToArray();
   // With no normal copy, the bundle goes to the per-user VST3 folder.
   if (targets.Length == 0) targets = new[] { Path.Combine(UserVst, state.Product.Bundle) };
   InstallBundles(release, state.Product, targets);
   return null;
  }
  // Msi packages run through msiexec from the system folder so file association does not matter.
  if (Path.GetExtension(release.File).Equals(".msi", StringComparison.OrdinalIgnoreCase)) return Launch(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + release.File + "\"");
  return Launch(release.File, "");
 }
 /// <summary>
 /// Unlike Install, this path stays unattended: archives install in-process, msi runs quietly, and
 /// exes run only for the products listed below with the arguments shown.
 /// </summary>
 public static Process InstallVstUpdate(ProductState state)
 {
  // Requires Newer, and excludes the DAW and the library.
  if (!state.Newer || state.Product.Daw || state.Product.SoundLibrary) throw new InvalidOperationException("No VST update is available.");
  if (IsArchive(state.Release)) return Install(state);
  if (Path.GetExtension(state.Release.File).Equals(".msi", StringComparison.OrdinalIgnoreCase)) return Launch(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + state.Release.File + "\" /quiet /norestart");
  switch (state.Product.Name)
  {
   case "Astroplane Super Max":
   case "Implosive Orbit Shaper":
   case "Implosive Strike":
    return Launch(state.Release.File, "--install");
   case "Implosive Symbiosis":
   case "Implosive Quick Master":
   case "Implosive Fire Morph":
   case "Implosive D-SR":
   case "Implosive Pressure Room":
   case "Implosive Switchboard":
    return Launch(state.Release.File, "--install-silent");
   default:
    // Any other exe installer cannot be run unattended here, so the caller must fall back to an
    // individual update.
    throw new IOException("This installer requires an individual update.");
  }
 }
 /// <summary>
 /// Checks every target for locks first so a locked copy aborts before any copy is touched.
 /// </summary>
 static void InstallBundles(Release package, Product product, string[] targets)
 {
  foreach (string target in targets) CheckBundleAvailability(target, product);
  var completed = new List<Swap>();
  try
  {
   foreach (string target in targets)
   {
    // The swap is recorded before installing so a target that failed halfway is still examined
    // during rollback.
    var swap = new Swap { Target = target };
    completed.Add(swap);
    // The package is reopened for each target because InstallBundle disposes the archive and its
    // stream.
    using (Stream source = package.EmbeddedResource == null ? File.OpenRead(package.File) : typeof(Catalog).Assembly.GetManifestResourceStream(package.EmbeddedResource)) InstallBundle(source, product, swap);
   }
   // After every target succeeded, a removal marker is cleared so the bundled copy can be detected
   // again.
   if (product.Bundled && File.Exists(Marker(product))) File.Delete(Marker(product));
  }
  catch
  {
   // Rollback runs in reverse: a new copy is moved aside, then the backup is moved back to the
   // target path, and the original error is rethrown.
   foreach (Swap swap in completed.AsEnumerable().Reverse())
   {
    if (swap.Installed) MoveAside(swap.Target);
    if (swap.Backup != null) Restore(swap.Backup, swap.Target);
   }
   throw;
  }
  // Once every target holds its new copy, the old copies moved aside are deleted.
  foreach (Swap swap in completed) if (swap.Backup != null) { if (Directory.Exists(swap.Backup)) Directory.Delete(swap.Backup, true); else File.Delete(swap.Backup); }
 }
 /// <summary>
 /// Extracts one bundle beside its target and swaps it in; swap is updated as steps complete so the
 /// caller can undo them.
 /// </summary>
 static void InstallBundle(Stream stream, Product product, Swap swap)
 {
  if (stream == null) throw new IOException("The package no longer contains this VST3.");
  string target = swap.Target, parent = Path.GetDirectoryName(target);
  Directory.CreateDirectory(parent);
  // Staging sits in the target's parent so the final Directory.Move is a rename on the same
  // volume, and the random name avoids clashes with other runs.
  string staging = Path.Combine(parent, ".implosive-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
  try
  {
   using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
   {
    string prefix = product.Bundle + "/";
    string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
    // Only files under the bundle's top folder are extracted; directory entries have an empty Name
    // and are skipped.
    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
    {
     string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName.Substring(prefix.Length)));
     // Every destination must lie inside the staging folder, so an entry like "Foo/../../x" is
     // refused before anything is written outside it.
     if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("The VST3 archive contains an invalid file path.");
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     entry.ExtractToFile(destination);
    }
   }
   // A bundle without its Windows binary is rejected before the old copy is touched.
   if (!File.Exists(Path.Combine(staging, "Contents", "x86_64-win", product.Bundle))) throw new IOException("The archive does not contain the expected Windows VST3.");
   try
   {
    // Checked again just before the swap, since a host may have loaded the plugin during
    // extraction.
    CheckBundleAvailability(target, product);
    swap.Backup = Exists(target) ? MoveAside(target) : null;
    // The old copy is moved aside before the move because Directory.Move needs a free destination.
    Directory.Move(staging, target);
    swap.Installed = true;
   }
   catch (IOException error)
   {
    if (IsSharingViolation(error)) throw BundleInUse(product, target, error);
    throw;
   }
  }
  finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
 }
 /// <summary>
 /// HResult carries the Win32 error in its low 16 bits, e.g. 0x80070020 &amp; 0xffff = 32.
 /// </summary>
 static bool IsSharingViolation(IOException error)
 {
  int code = error.HResult & 0xffff;
  return code == 32 || code == 33 || code == 1224; // in use, locked, or user-mapped section
 }
 static IOException BundleInUse(Product product, string target, IOException cause)
 {
  return new IOException(product.Name + " is in use. Close any plugin host or scanner using this copy, then retry.\n\n" + target, cause);
 }
 /// <summary>
 /// Opening the binary with FileShare.None fails if any other process holds it open; a missing
 /// binary needs no check.
 /// </summary>
 static void CheckBundleAvailability(string target, Product product)
 {
  string binary = Directory.Exists(target) ? Path.Combine(target, "Contents", "x86_64-win", product.Bundle) : target;
  if (!File.Exists(binary)) return;
  try { using (File.Open(binary, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
  catch (IOException error) { if (IsSharingViolation(error)) throw BundleInUse(product, target, error); throw; }
 }
 /// <summary>
 /// Moves a file or folder back into place; the destination must be free.
 /// </summary>
 static void Restore(string from, string to)
 {
  if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
 }

 /// <summary>
 /// Renames a copy next to itself with a random suffix and returns the new path.
 /// </summary>
 static string MoveAside(string path)
 {
  // Linked copies are refused because moving a reparse point would not move the files it points
  // to.
  if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The VST3 is a linked path. Remove it with its original installer.");
  string backup = path + ".implosive-backup-" + Guid.NewGuid().ToString("N"); Restore(path, backup); return backup;
 }

 /// <summary>
 /// Removes by moving copies aside instead of deleting them.
 /// </summary>
 public static void RemoveVst(Product product)
 {
  if (product.Daw) throw new InvalidOperationException();
  if (product.SoundLibrary) { FactoryLibrary.Remove(); return; }
  // The DAW is detected by process name; any running instance blocks removal.
  if (Process.GetProcessesByName("ImplosiveDAW").Length > 0) throw new IOException("Close Implosive DAW before uninstalling a VST3.");
  var moved = new List<KeyValuePair<string, string>>();
  try {
   // The bundled copy is left in place.
   foreach (string path in InstalledPaths(product))
    if (!path.StartsWith(BundledVst + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) moved.Add(new KeyValuePair<string, string>(path, MoveAside(path)));
   // For bundled products a marker is written so InstalledPaths no longer reports the bundled
   // copy.
   if (product.Bundled) { Directory.CreateDirectory(Path.GetDirectoryName(Marker(product))); File.WriteAllText(Marker(product), "Disabled by Implosive Software Center."); }
  } catch {
   // If any step fails, every copy already moved is restored in reverse order before the error is
   // rethrown.
   foreach (KeyValuePair<string, string> item in moved.AsEnumerable().Reverse()) Restore(item.Value, item.Key);
   throw;
  }
 }
}
