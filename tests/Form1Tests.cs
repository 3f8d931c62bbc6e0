/*
 * Builds a temp folder holding two three-page 8×8 grayscale TIFFs, a third in a subfolder and a
 * one-page image to insert, then shows a Form1 and drives it. Each test reaches the form's private
 * controls by field name through reflection, sets their values and clicks their buttons. Dialogs
 * are answered by a timer that clicks a named button in whatever other form opens next. Results
 * are checked by reading every file back as each page's first sample and compression, after
 * pumping messages until the Go button is enabled again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace TifInsertApp.Tests
{
	/// <summary>
	/// Drives Form1 through its own controls and dialogs, on small TIFF files made here.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		/// <summary>
		/// A random folder name under the temp path keeps runs apart, and Dispose deletes the whole
		/// tree.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string files, image;
		readonly string[] paths;
		readonly Form1 form = new Form1();
		string dialogSeen;

		public Form1Tests()
		{
			files = Path.Combine(root, "files");
			image = Path.Combine(root, "insert.tif");
			paths = new[] { Path.Combine(files, "a.tif"), Path.Combine(files, "b.tif"), Path.Combine(files, "sub", "c.tif") };
			Directory.CreateDirectory(Path.Combine(files, "sub"));
			for (int i = 0; i < 3; i++)
				WriteTiff(paths[i], (byte)(10 * i + 10), (byte)(10 * i + 11), (byte)(10 * i + 12));
			WriteTiff(image, 99);
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			// The flag is static, so it is reset here after the Go theory turns it on.
			Control.CheckForIllegalCrossThreadCalls = false;
			Directory.Delete(root, true);
		}

		[Fact]
		public void WindowStartsWithGoDisabled()
		{
			Assert.Equal("Tiff Inserter", form.Text);
			Assert.False(Get<Button>("button1").Enabled);
		}

		[Fact]
		public void SelectDirectoryCountsTifFilesAndSubdirectoriesOnRequest()
		{
			SelectDirectory();
			Assert.Equal(files, Get<Label>("lblDir").Text);
			// c.tif sits in the subfolder, so it is counted only while chkRec is checked.
			Assert.Equal("2 Files", Get<Label>("lblFiles").Text);
			Get<CheckBox>("chkRec").Checked = true;
			Assert.Equal("3 Files", Get<Label>("lblFiles").Text);
			Get<CheckBox>("chkRec").Checked = false;
			Assert.Equal("2 Files", Get<Label>("lblFiles").Text);
		}

		[Fact]
		public void SelectImageShowsItsPathAndGoWaitsForADirectoryToo()
		{
			SelectImage();
			Assert.Equal(image, Get<Label>("lblImage").Text);
			Assert.False(Get<Button>("button1").Enabled);
			SelectDirectory();
			Assert.True(Get<Button>("button1").Enabled);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void GoInsertsTheImageAtThePageOfEveryFileAsLzw(bool useGC)
		{
			SelectDirectory();
			Get<CheckBox>("chkRec").Checked = true;
			Get<CheckBox>("chkGC").Checked = useGC;
			SelectImage();
			// As under a debugger, a control touched from another thread throws. Mono's MessageBox
			// on another thread trips it too, so only this run checks it.
			Control.CheckForIllegalCrossThreadCalls = true;
			Go(2);
			// Right after the click the button is already disabled while the work is still
			// running.
			Assert.False(Get<Button>("button1").Enabled);
			// PerformClick does nothing on a disabled button, and the expected lists show that the
			// image is inserted only once.
			Get<Button>("button1").PerformClick();
			// Page 2 puts 99 in the second position, and every page of every file comes back as
			// LZW.
			string[] expected = { "10/LZW 99/LZW 11/LZW 12/LZW", "20/LZW 99/LZW 21/LZW 22/LZW", "30/LZW 99/LZW 31/LZW 32/LZW" };
			WaitFor(() => Get<Button>("button1").Enabled);
			Assert.Equal(expected, paths.Select(Pages));
			Assert.Equal(0, Get<ProgressBar>("pb1").Value);
		}

		[Fact]
		public void GoPastTheLastPageWarnsAndChangesNothingThenAValidPageInsertsOnce()
		{
			SelectDirectory();
			SelectImage();
			// The answer is set up before Go because the dialog blocks until it is clicked.
			Answer("OK");
			// The files have three pages, so 5 is out of range, while 4 appends, as the second run
			// shows.
			Go(5);
			WaitFor(() => Get<Button>("button1").Enabled);
			Assert.Equal("Error", dialogSeen);
			Assert.Equal(1, Get<ProgressBar>("pb1").Value);
			// chkRec is off, so only the first two files are checked, and they still show the NONE
			// compression that WriteTiff wrote.
			Assert.Equal(new[] { "10/NONE 11/NONE 12/NONE", "20/NONE 21/NONE 22/NONE" }, paths.Take(2).Select(Pages));
			Go(4);
			string[] expected = { "10/LZW 11/LZW 12/LZW 99/LZW", "20/LZW 21/LZW 22/LZW 99/LZW" };
			WaitFor(() => Get<Button>("button1").Enabled);
			Assert.Equal(expected, paths.Take(2).Select(Pages));
		}

		void SelectDirectory()
		{
			Get<FolderBrowserDialog>("FBD1").SelectedPath = files;
			Answer("OK");
			Get<Button>("btnDir").PerformClick();
		}

		void SelectImage()
		{
			Get<OpenFileDialog>("OFD1").FileName = image;
			Answer("Open");
			Get<Button>("btnImage").PerformClick();
		}

		void Go(int page)
		{
			Get<NumericUpDown>("numPage").Value = page;
			Get<Button>("button1").PerformClick();
		}

		T Get<T>(string field)
		{
			// A field that is not found makes GetField return null, and the call on it then
			// throws.
			return (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		/// <summary>
		/// Clicks the button of the next dialog that opens, on the dialog's own thread, and keeps its caption.
		/// </summary>
		void Answer(string button)
		{
			dialogSeen = null;
			// A Windows Forms timer ticks on the UI thread, which keeps pumping messages while a
			// modal dialog is open.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
				{
					Button b = Descendants(dialog).OfType<Button>().FirstOrDefault(c => c.Text == button);
					if (b == null)
						continue;
					// The timer is disposed on the first match, so one call answers only one
					// dialog.
					timer.Dispose();
					dialogSeen = dialog.Text;
					// BeginInvoke queues the click on the dialog's thread instead of running it
					// inside the tick.
					dialog.BeginInvoke((Action)b.PerformClick);
					return;
				}
			};
			timer.Start();
		}

		static IEnumerable<Control> Descendants(Control control)
		{
			// Each child comes before its own descendants, searched depth-first.
			return control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
		}

		static void WaitFor(Func<bool> done)
		{
			// The wait lasts at most 200 × 50 ms = 10 s, and a timeout returns silently, leaving
			// the assertions that follow to fail.
			for (int i = 0; i < 200 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		static void WriteTiff(string path, params byte[] pages)
		{
			using (Tiff tif = Tiff.Open(path, "w"))
				foreach (byte value in pages)
				{
					// No compression tag is set, so pages are stored uncompressed and Pages
					// reports them as NONE.
					tif.SetField(TiffTag.IMAGEWIDTH, 8);
					tif.SetField(TiffTag.IMAGELENGTH, 8);
					tif.SetField(TiffTag.BITSPERSAMPLE, 8);
					tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
					for (int row = 0; row < 8; row++)
						tif.WriteScanline(Enumerable.Repeat(value, 8).ToArray(), row);
					tif.WriteDirectory();
				}
		}

		/// <summary>
		/// Each page's first sample and compression, or "unreadable".
		/// </summary>
		static string Pages(string path)
		{
			List<string> pages = new List<string>();
			try
			{
				using (Tiff tif = Tiff.Open(path, "r"))
					do
					{
						// Only the first row is read, and its first byte is the page's fill value.
						byte[] row = new byte[tif.ScanlineSize()];
						tif.ReadScanline(row, 0);
						pages.Add(row[0] + "/" + (Compression)tif.GetField(TiffTag.COMPRESSION)[0].ToInt());
					}
					while (tif.ReadDirectory());
			}
			catch (Exception)
			{
				// Any failure adds "unreadable" after whatever pages were read before it.
				pages.Add("unreadable");
			}
			return string.Join(" ", pages);
		}
	}
}
