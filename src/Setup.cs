/*
 * Installs a plug-in bundle, using either a setup window or command-line switches. Main handles
 * "/extract" without any UI, and otherwise builds a window scaled to the screen. The window's
 * Install button calls Install with the chosen folder. Install unpacks into a staging folder,
 * moves any existing bundle aside, and swaps the new one in. Unpack and Extract write the embedded
 * resources into the bundle's Contents layout, and both the extract switch and Install rely on
 * them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
class Setup {
	const string Product = "Drywall Limiter.vst3";
	[STAThread]
	static int Main (string[] args) {
		try {
			// Extraction shows no UI and never overwrites: if the bundle folder already exists,
			// the catch below turns the error into exit code 1.
			if (args.Length == 2 && args[0] == "/extract") {
				string folder = Path.Combine (Path.GetFullPath (args[1]), Product);
				if (Directory.Exists (folder)) throw new IOException ("Extraction folder already exists.");
				Unpack (folder);
				return 0;
			}
			Application.EnableVisualStyles ();
			using (Form window = new Form ())
			using (Stream iconStream = Assembly.GetExecutingAssembly ().GetManifestResourceStream ("artIcon"))
			using (Icon windowIcon = new Icon (iconStream, 32, 32))
			using (Stream imageStream = Assembly.GetExecutingAssembly ().GetManifestResourceStream ("art"))
			using (Image image = Image.FromStream (imageStream))
			using (NotifyIcon tray = new NotifyIcon ()) {
				window.Text = "Drywall Limiter Setup";
				window.Icon = windowIcon;
				window.FormBorderStyle = FormBorderStyle.FixedSingle;
				window.MaximizeBox = false;
				window.StartPosition = FormStartPosition.CenterScreen;
				float scale;
				using (Graphics graphics = window.CreateGraphics ())
					scale = graphics.DpiX / 96f;
				Rectangle work = Screen.FromControl (window).WorkingArea;
				// The side is the smallest of the image width, 740 scaled by DPI, and the working
				// area less margins, so the square window fits on screen; at 96 DPI with a
				// 1000-pixel image on a 1920x1040 area, that is min(1000, 740, 1896, 976) = 740.
				int size = Math.Min (image.Width, Math.Min ((int) (740 * scale), Math.Min (work.Width - 24, work.Height - (int) (64 * scale))));
				// Positions are designed for a 740-pixel square and shrink proportionally, so with
				// size 555, layout(40) gives 30.
				Func<int, int> layout = value => (int) Math.Round (value * (double) size / 740);
				// Automatic scaling is turned off because layout already applies the DPI and size
				// scaling.
				window.AutoScaleMode = AutoScaleMode.None;
				window.ClientSize = new Size (size, size);
				window.BackgroundImage = image;
				window.BackgroundImageLayout = ImageLayout.Stretch;
				Label status = new Label { Text = "Drywall Limiter 1.0  ·  Windows VST3\nClose your audio host before installing.", ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle (layout (8), layout (15), size - layout (16), layout (50)) };
				Button install = new Button { Text = "Install", Bounds = new Rectangle (size / 2 - layout (112), size - layout (50), layout (106), layout (40)) };
				Button close = new Button { Text = "Cancel", Bounds = new Rectangle (size / 2 + layout (6), size - layout (50), layout (106), layout (40)) };
				string root = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3");
				TextBox destination = new TextBox { Text = root, ReadOnly = true, AccessibleName = "VST3 install folder", Bounds = new Rectangle (layout (60), layout (84), layout (472), layout (32)) };
				Button browse = new Button { Text = "Choose folder...", Bounds = new Rectangle (layout (540), layout (80), layout (140), layout (32)) };
				// The chosen path replaces the captured root, so a later Install click uses it.
				browse.Click += (sender, e) => {
					using (FolderBrowserDialog choice = new FolderBrowserDialog { Description = "Choose the parent folder for " + Product, SelectedPath = root }) {
						if (choice.ShowDialog (window) == DialogResult.OK) {
							root = choice.SelectedPath;
							destination.Text = root;
						}
					}
				};
				window.Controls.AddRange (new Control[] { status, destination, browse, install, close });
				window.AcceptButton = install;
				window.CancelButton = close;
				close.Click += delegate { window.Close (); };
				// Only a successful install turns the dialog into a finished state with one
				// centered Done button; on failure a message box appears and the window stays open
				// for another try.
				install.Click += delegate {
					try {
						Install (root);
						browse.Enabled = false;
						install.Visible = false;
						close.Text = "Done";
						close.Left = (size - close.Width) / 2;
						window.AcceptButton = close;
						status.Text = "Drywall Limiter is installed. Open your audio host to try it.";
					} catch (Exception problem) {
						MessageBox.Show (window, problem.Message, window.Text);
					}
				};
				tray.Icon = windowIcon;
				tray.Text = window.Text;
				tray.DoubleClick += delegate { window.WindowState = FormWindowState.Normal; window.Activate (); };
				// The tray icon shows only while the window is minimized, and a double-click on it
				// restores the window.
				window.Resize += delegate { tray.Visible = window.WindowState == FormWindowState.Minimized; };
				// The preview switch renders the shown window to a PNG and returns without running
				// a message loop.
				if (args.Length == 2 && args[0] == "/preview") {
					window.Show ();
					using (Bitmap preview = new Bitmap (window.Width, window.Height)) {
						window.DrawToBitmap (preview, new Rectangle (Point.Empty, window.Size));
						preview.Save (args[1], System.Drawing.Imaging.ImageFormat.Png);
					}
				} else Application.Run (window);
			}
			return 0;
		} catch (Exception failure) {
			// An error box appears only for a plain launch; runs with switches report failure
			// through exit code 1 alone.
			if (args.Length == 0) MessageBox.Show (failure.Message, "Drywall Limiter Setup");
			return 1;
		}
	}
	static void Install (string root) {
		string folderPath = Path.Combine (root, Product);
		Directory.CreateDirectory (root);
		// The stage and backup folders sit under the target parent so that Directory.Move, which
		// cannot cross volumes, can rename them.
		string stagePath = Path.Combine (root, "Drywall-stage-" + Guid.NewGuid ().ToString ("N"));
		string backupPath = stagePath + "-backup";
		bool movedOldPlugin = false;
		try {
			Unpack (stagePath);
			// Replace only after the new package fully extracts, keeping the displaced bundle until success.
			if (Directory.Exists (folderPath)) {
				Directory.Move (folderPath, backupPath);
				movedOldPlugin = true;
			}
			try {
				// If the new bundle cannot be moved into place, the old one is moved back before
				// the error is rethrown.
				Directory.Move (stagePath, folderPath);
			} catch {
				if (movedOldPlugin)
					Directory.Move (backupPath, folderPath);
				throw;
			}
			if (movedOldPlugin)
				Directory.Delete (backupPath, true);
		} finally {
			// This removes a partly unpacked stage or one left behind after a failed move; after
			// success the stage folder no longer exists.
			if (Directory.Exists (stagePath))
				Directory.Delete (stagePath, true);
		}
	}
	static void Unpack (string folder) {
		Extract ("plugin", Path.Combine (folder, "Contents", "x86_64-win", Product));
		Extract ("metadata", Path.Combine (folder, "Contents", "Resources", "moduleinfo.json"));
	}
	static void Extract (string id, string path) {
		// The parent folders are created first, and File.Create overwrites any existing file.
		Directory.CreateDirectory (Path.GetDirectoryName (path));
		using (Stream source = Assembly.GetExecutingAssembly ().GetManifestResourceStream (id))
		using (FileStream target = File.Create (path))
			source.CopyTo (target);
	}
}
