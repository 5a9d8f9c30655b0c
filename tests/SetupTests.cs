/*
 * Runs the Setup assembly's private static Main on its own STA thread and drives the Windows Forms
 * windows it opens from the test thread. Forms are found by polling Application.OpenForms, and
 * buttons are clicked by posting PerformClick to the form's thread. Each test either runs Main
 * with command-line arguments and checks its exit code, or clicks through the setup window and
 * then expects exit code 0. Installed files are compared byte for byte with the source files.
 * Tests run one at a time because environment variables and OpenForms are shared by the whole
 * process.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly: CollectionBehavior (DisableTestParallelization = true)]
public class SetupTests : IDisposable {
	const string Bundle = "Drywall Limiter.vst3";
	/// <summary>
	/// Resolved once by reflection; the cast in Start requires Main to return int.
	/// </summary>
	static readonly MethodInfo main = Assembly.Load ("Setup").GetType ("Setup").GetMethod ("Main", BindingFlags.NonPublic | BindingFlags.Static);
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own GUID-named folder,
	/// which Dispose deletes recursively.
	/// </summary>
	readonly string temp = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"))).FullName;
	readonly string root;
	/// <summary>
	/// The Main thread writes this and Finish reads it after Join, so the read sees the written
	/// value; it stays -1 if Main throws.
	/// </summary>
	int code = -1;
	public SetupTests () {
		// Under Mono the install folder and the folder dialog's Desktop follow these variables.
		Environment.SetEnvironmentVariable ("XDG_DATA_HOME", temp);
		Environment.SetEnvironmentVariable ("XDG_DESKTOP_DIR", Path.Combine (temp, "Desktop"));
		// The setup window is expected to show this as its default install folder, as
		// InstallReplacesTheBundle checks.
		root = Path.Combine (temp, "Programs", "Common", "VST3");
	}
	public void Dispose () => Directory.Delete (temp, true);
	/// <summary>
	/// CallerFilePath supplies this source file's path at compile time, so names resolve from the
	/// folder above tests.
	/// </summary>
	static string Source (string name, [CallerFilePath] string here = "") => Path.Combine (Path.GetDirectoryName (here), "..", name);
	Thread Start (params string[] args) {
		Thread thread = new Thread (() => code = (int) main.Invoke (null, new object[] { args }));
		// Windows Forms and the folder dialog need a single-threaded apartment.
		thread.SetApartmentState (ApartmentState.STA);
		thread.Start ();
		return thread;
	}
	int Finish (Thread thread) {
		// Fails the test if Main hasn't returned within 30 seconds.
		Assert.True (thread.Join (30000));
		return code;
	}
	int Run (params string[] args) => Finish (Start (args));
	void Close (Thread thread, Form window, string button) {
		Click (window, button);
		Assert.Equal (0, Finish (thread));
	}
	static T Wait<T> (Func<T> find) where T : class {
		// Polls up to 300 times, 100 ms apart, for about 30 seconds.
		for (int tries = 0; tries < 300; tries++, Thread.Sleep (100))
			if (find () is T found) return found;
		throw new TimeoutException ();
	}
	/// <summary>
	/// ToArray takes a snapshot, because the UI thread may open or close forms while the list is
	/// being read.
	/// </summary>
	static Form Find (Func<Form, bool> match) => Wait (() => Application.OpenForms.Cast<Form> ().ToArray ().FirstOrDefault (match));
	static Form Window () => Find (form => form.Text == "Drywall Limiter Setup" && form.Controls.OfType<TextBox> ().Any ());
	/// <summary>
	/// Matches on Text, so a control showing a folder path can serve as a check of the chosen
	/// folder.
	/// </summary>
	static Control Get (Form form, string text) => form.Controls.Cast<Control> ().FirstOrDefault (control => control.Text == text);
	// PerformClick does nothing while a button can't be selected, as while a modal box disables its window.
	static void Click (Form form, string text) => form.BeginInvoke ((Action) Wait (() => Get (form, text) is Button button && button.CanSelect ? button : null).PerformClick);
	void AssertInstalled (string parent) {
		Assert.Equal (File.ReadAllBytes (Source ("stubs/plugin.vst3")), File.ReadAllBytes (Path.Combine (parent, Bundle, "Contents", "x86_64-win", Bundle)));
		Assert.Equal (File.ReadAllBytes (Source ("src/moduleinfo.json")), File.ReadAllBytes (Path.Combine (parent, Bundle, "Contents", "Resources", "moduleinfo.json")));
	}
	void InstallThenDone (Form window, Thread thread, string parent) {
		Click (window, "Install");
		Wait (() => Get (window, "Drywall Limiter is installed. Open your audio host to try it."));
		AssertInstalled (parent);
		// After a successful install, the Install button is hidden and folder choice is disabled.
		Assert.False (Get (window, "Install").Visible || Get (window, "Choose folder...").Enabled);
		Close (thread, window, "Done");
	}
	[Fact]
	public void ExtractWritesTheBundle () {
		Assert.Equal (0, Run ("/extract", temp));
		AssertInstalled (temp);
	}
	[Fact]
	public void ExtractNeverOverwrites () {
		string old = Path.Combine (Directory.CreateDirectory (Path.Combine (temp, Bundle)).FullName, "old");
		File.WriteAllText (old, "kept");
		// An existing bundle folder makes extract return 1 and leaves its contents untouched.
		Assert.Equal (1, Run ("/extract", temp));
		Assert.Equal ("kept", File.ReadAllText (old));
	}
	[Fact]
	public void InstallReplacesTheBundle () {
		string old = Path.Combine (Directory.CreateDirectory (Path.Combine (root, Bundle)).FullName, "old");
		File.WriteAllText (old, "old");
		Thread thread = Start ();
		Form window = Window ();
		Assert.NotNull (Get (window, root));
		InstallThenDone (window, thread, root);
		Assert.False (File.Exists (old));
		// Only the new bundle is left under root.
		Assert.Equal (new[] { Path.Combine (root, Bundle) }, Directory.GetDirectories (root));
	}
	[Fact]
	public void FailedInstallShowsTheErrorAndStays () {
		Directory.CreateDirectory (Path.GetDirectoryName (root));
		// A file placed where the VST3 folder should be makes the install fail.
		File.WriteAllText (root, "a file, not a folder");
		Thread thread = Start ();
		Form window = Window ();
		Click (window, "Install");
		// The error box is the only other form open.
		Click (Find (form => form != window), "OK");
		// The window's buttons become selectable again only once the box has closed.
		Wait (() => Get (window, "Install").CanSelect ? window : null);
		// Mono now and then loses the window's quit message when it closes while the box's own X events are pending.
		Thread.Sleep (500);
		Close (thread, window, "Cancel");
	}
	[Fact]
	public void ChooseFolderThenInstallThere () {
		Thread thread = Start ();
		Form window = Window ();
		Click (window, "Choose folder...");
		Form dialog = Find (form => form.Text == "Browse For Folder");
		TreeView folders = dialog.Controls.OfType<TreeView> ().Single ();
		// Selects the first node; the test then expects the XDG_DESKTOP_DIR path to appear in the
		// window.
		dialog.Invoke ((Action) (() => folders.SelectedNode = folders.Nodes[0]));
		Click (dialog, "OK");
		string desktop = Path.Combine (temp, "Desktop");
		Wait (() => Get (window, desktop));
		InstallThenDone (window, thread, desktop);
	}
	[Fact]
	public void PreviewWritesAPngOfTheWindow () {
		Thread thread = Start ();
		Form window = Window ();
		Size size = window.Size;
		Close (thread, window, "Cancel");
		string png = Path.Combine (temp, "window.png");
		Assert.Equal (0, Run ("/preview", png));
		using (Image image = Image.FromFile (png))
			Assert.Equal (size, image.Size);
		// If the target folder doesn't exist, preview returns 1.
		Assert.Equal (1, Run ("/preview", Path.Combine (temp, "missing", "window.png")));
	}
}
