/*
 * Lets the user pick a folder of .tif files and an image, then rewrites each file with that image
 * inserted at a chosen page. Choosing a folder fills a hidden list with the file paths, and can
 * include subfolders; the list's count drives the file label and the progress bar. Go is enabled
 * only once both a folder and an image are chosen and no run is active. The work runs on a
 * separate thread that snapshots the list and options through Invoke, reuses one image collection
 * for each file, and re-enables Go when it ends.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using System.Threading;

namespace TifInsertApp
{
	/// <summary>
	/// The TifInsertApp program inserts a specified image at a given page of 
	/// .tif files in a given directory.  
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnDir;
		private System.Windows.Forms.Label lblDir;
		private System.Windows.Forms.FolderBrowserDialog FBD1;
		private System.Windows.Forms.Button btnImage;
		private System.Windows.Forms.Label lblImage;
		private System.Windows.Forms.Label lblFiles;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.OpenFileDialog OFD1;

		// directory chosen
		private string directory;

		// Image to insert
		private AtalaImage insertImage;

		// All tif files (used for counting purposes only)
		private System.Windows.Forms.ListView lvw1;
		/// <summary>
		/// When checked, scanDir descends into subfolders; toggling it rescans the current folder.
		/// </summary>
		private System.Windows.Forms.CheckBox chkRec;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NumericUpDown numPage;

		// Image Collection used to insert Image
		private ImageCollection ImgCol = new ImageCollection();

		/// <summary>
		/// Set once an image and a folder, respectively, have been chosen; Go needs both.
		/// </summary>
		private bool img;
		private bool direc;
		// Set while go() runs; Go stays disabled until then.
		private bool running;
		/// <summary>
		/// Its maximum is the file count, and it is stepped once per file.
		/// </summary>
		private System.Windows.Forms.ProgressBar pb1;
		/// <summary>
		/// When checked, a full garbage collection is forced after each file is saved.
		/// </summary>
		private System.Windows.Forms.CheckBox chkGC;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			img = direc = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.btnDir = new System.Windows.Forms.Button();
			this.lblDir = new System.Windows.Forms.Label();
			this.FBD1 = new System.Windows.Forms.FolderBrowserDialog();
			this.btnImage = new System.Windows.Forms.Button();
			this.lblImage = new System.Windows.Forms.Label();
			this.lblFiles = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.OFD1 = new System.Windows.Forms.OpenFileDialog();
			this.lvw1 = new System.Windows.Forms.ListView();
			this.chkRec = new System.Windows.Forms.CheckBox();
			this.numPage = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.pb1 = new System.Windows.Forms.ProgressBar();
			this.chkGC = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.numPage)).BeginInit();
			this.SuspendLayout();
			// 
			// btnDir
			// 
			this.btnDir.Location = new System.Drawing.Point(8, 8);
			this.btnDir.Name = "btnDir";
			this.btnDir.Size = new System.Drawing.Size(168, 24);
			this.btnDir.TabIndex = 0;
			this.btnDir.Text = "Select Directory";
			this.btnDir.Click += new System.EventHandler(this.btnDir_Click);
			// 
			// lblDir
			// 
			this.lblDir.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblDir.Location = new System.Drawing.Point(176, 8);
			this.lblDir.Name = "lblDir";
			this.lblDir.Size = new System.Drawing.Size(328, 24);
			this.lblDir.TabIndex = 1;
			this.lblDir.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnImage
			// 
			this.btnImage.Location = new System.Drawing.Point(8, 64);
			this.btnImage.Name = "btnImage";
			this.btnImage.Size = new System.Drawing.Size(168, 24);
			this.btnImage.TabIndex = 0;
			this.btnImage.Text = "Select Image";
			this.btnImage.Click += new System.EventHandler(this.btnImage_Click);
			// 
			// lblImage
			// 
			this.lblImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblImage.Location = new System.Drawing.Point(176, 64);
			this.lblImage.Name = "lblImage";
			this.lblImage.Size = new System.Drawing.Size(328, 24);
			this.lblImage.TabIndex = 1;
			this.lblImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblFiles
			// 
			this.lblFiles.Location = new System.Drawing.Point(200, 32);
			this.lblFiles.Name = "lblFiles";
			this.lblFiles.Size = new System.Drawing.Size(100, 16);
			this.lblFiles.TabIndex = 2;
			this.lblFiles.Text = "0 Files";
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(152, 128);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(208, 23);
			this.button1.TabIndex = 3;
			this.button1.Text = "Go";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// OFD1
			// 
			this.OFD1.DefaultExt = "*.tif";
			this.OFD1.Filter = "Tif Files|*.tif";
			// 
			// lvw1
			// 
			this.lvw1.Location = new System.Drawing.Point(8, 32);
			this.lvw1.Name = "lvw1";
			this.lvw1.Size = new System.Drawing.Size(40, 24);
			this.lvw1.TabIndex = 4;
			this.lvw1.Visible = false;
			// 
			// chkRec
			// 
			this.chkRec.Location = new System.Drawing.Point(320, 32);
			this.chkRec.Name = "chkRec";
			this.chkRec.Size = new System.Drawing.Size(160, 16);
			this.chkRec.TabIndex = 5;
			this.chkRec.Text = "Include Subdirectories";
			this.chkRec.CheckedChanged += new System.EventHandler(this.chkRec_CheckedChanged);
			// 
			// numPage
			// 
			this.numPage.Location = new System.Drawing.Point(272, 96);
			this.numPage.Maximum = new System.Decimal(new int[] {
																	1000,
																	0,
																	0,
																	0});
			this.numPage.Minimum = new System.Decimal(new int[] {
																	 1,
																	 0,
																	 0,
																	 0});
			this.numPage.Name = "numPage";
			this.numPage.Size = new System.Drawing.Size(48, 20);
			this.numPage.TabIndex = 7;
			this.numPage.Value = new System.Decimal(new int[] {
																  1,
																  0,
																  0,
																  0});
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(184, 96);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 20);
			this.label1.TabIndex = 8;
			this.label1.Text = "Insert at page:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// pb1
			// 
			this.pb1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pb1.Location = new System.Drawing.Point(0, 158);
			this.pb1.Name = "pb1";
			this.pb1.Size = new System.Drawing.Size(512, 23);
			this.pb1.TabIndex = 9;
			// 
			// chkGC
			// 
			this.chkGC.Location = new System.Drawing.Point(376, 96);
			this.chkGC.Name = "chkGC";
			this.chkGC.TabIndex = 10;
			this.chkGC.Text = "Use GC";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(512, 181);
			this.Controls.Add(this.chkGC);
			this.Controls.Add(this.pb1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.numPage);
			this.Controls.Add(this.chkRec);
			this.Controls.Add(this.lvw1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.lblFiles);
			this.Controls.Add(this.lblDir);
			this.Controls.Add(this.btnDir);
			this.Controls.Add(this.btnImage);
			this.Controls.Add(this.lblImage);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "Tiff Inserter";
			((System.ComponentModel.ISupportInitialize)(this.numPage)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void btnDir_Click(object sender, System.EventArgs e)
		{
			// get the directory
			DialogResult res = FBD1.ShowDialog();
			if(res == DialogResult.OK)
			{
				lblDir.Text = directory = FBD1.SelectedPath;
				// Clearing first keeps a new choice from adding to the previous folder's files.
				lvw1.Items.Clear();
				scanDir(directory);
				direc = true;
			}
			if(img & direc & !running)
				button1.Enabled = true;
		}

		/// <summary>
		/// Searches a directory recursively to find all tif files
		/// </summary>
		/// <param name="dir">The directroy to search</param>
		private void scanDir(string dir)
		{
			try
			{
				string [] files = Directory.GetFiles(dir, "*.tif");
				foreach(string file in files)
					lvw1.Items.Add(file);
				// Each subfolder call adds to the same list and catches its own errors, so an
				// unreadable subfolder is reported while its siblings are still scanned.
				if(chkRec.Checked)
				{
					string [] dirs = Directory.GetDirectories(dir);
					foreach(string dirname in dirs)
						scanDir(dirname);
				}
				// Every level writes the label; the outermost call writes last, so it shows the
				// total.
				lblFiles.Text = lvw1.Items.Count + " Files";
			}
			catch(Exception d)
			{
				MessageBox.Show(d.ToString());
			}
		}

		/// <summary>
		/// Handles the load image button click
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnImage_Click(object sender, System.EventArgs e)
		{
			// Get the image file to insert
			DialogResult res = OFD1.ShowDialog();
			if(res == DialogResult.OK)
			{
				insertImage = new AtalaImage(OFD1.FileName);
				lblImage.Text = OFD1.FileName;
				img = true;
			}
			if(img & direc & !running)
				button1.Enabled = true;
		}

		/// <summary>
		/// Handles the go button click
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void button1_Click(object sender, System.EventArgs e)
		{
			// go and insert the pictures
			try
			{
				// Set on the UI thread before the worker starts, so the bar's range matches the
				// list being processed.
				pb1.Maximum = lvw1.Items.Count;
				pb1.Step = 1;
				// Go stays disabled until this run ends, so no second run shares ImgCol.
				running = true;
				button1.Enabled = false;
				Thread t = new Thread(new ThreadStart(go));
				t.Name = "goThread";
				t.Start();
			}
			catch(Exception d)
			{
				MessageBox.Show("Error in go button: " + d, "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void go()
		{
			AtalaFileStream afs = null;
			try
			{
				// The controls are read and updated on the window's own thread, while it is open.
				ListViewItem[] files = null;
				decimal page = 0;
				bool useGC = false;
				// Invoke blocks until this runs on the UI thread; the copied array keeps the loop
				// unaffected if the list is cleared or rescanned during the run.
				Invoke(new MethodInvoker(delegate
				{
					files = new ListViewItem[lvw1.Items.Count];
					lvw1.Items.CopyTo(files, 0);
					page = numPage.Value;
					useGC = chkGC.Checked;
				}));
				foreach(ListViewItem file in files)
				{
					afs = new AtalaFileStream(file.Text, FileMode.Open, FileAccess.Read);
					// Once the window's handle is gone, progress updates are skipped instead of
					// invoked.
					if(IsHandleCreated)
						Invoke(new MethodInvoker(pb1.PerformStep));
					ImgCol.ReadImages(afs, null);
					// Pages are 1-based: with 3 pages, page 4 gives 3 > 3, false, so it is
					// inserted at index 3 and appended; page 5 gives 4 > 3 and stops.
					if(page - 1 > ImgCol.Count)
					{
						MessageBox.Show("Image " + file.Text + 
							" only contains " + ImgCol.Count + 
							" pages, so cannot insert image at page " + 
							page, "Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						// Files before this one have already been rewritten; the rest are left
						// untouched, and the finally block still clears the collection and
						// re-enables Go.
						return;
					}
					ImgCol.Insert((int)page - 1, insertImage);
					// The read stream is closed before the file is written over.
					afs.Flush();
					afs.Dispose();
					// Overwrites the original path with an LZW-compressed TIFF holding the
					// inserted page.
					ImgCol.Save(file.Text, new TiffEncoder(TiffCompression.Lzw), null);
					ImgCol.Clear();
					ImgCol.Dispose();
					if(useGC)
						GC.Collect();
				}
				if(IsHandleCreated)
					Invoke(new MethodInvoker(delegate { pb1.Value = 0; }));
			}
			catch(Exception d)
			{
				MessageBox.Show("Error in Go: " + d.ToString(), "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Covers a stream left open when the loop exits through the early return or an
				// exception.
				if(afs != null)
					afs.Dispose();
				ImgCol.Clear();
				if(IsHandleCreated)
					Invoke(new MethodInvoker(delegate { running = false; button1.Enabled = true; }));
			}
		}

		private void chkRec_CheckedChanged(object sender, System.EventArgs e)
		{
			lvw1.Items.Clear();
			// Rescans only once a folder has been chosen and shown.
			if(lblDir.Text != "")
				scanDir(directory);
		}
	}
}
