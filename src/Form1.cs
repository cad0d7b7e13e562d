/*
 * Scans a chosen folder of saved email messages, and optionally its subfolders, then writes each
 * message's attachments and named parts into an output folder. btnGo_Click saves the form's
 * settings to the registry, checks both paths, and then drives TraverseFolder, which calls
 * DoStoreAttachments for each file. DoStoreAttachments names every output through GetFreeFileName,
 * so no existing file is overwritten. The outcount field is shared across the whole run and, while
 * registered is false, stops the walk once it reaches triallimit. Form1_Load resets the counter
 * and restores the saved paths through GetRegistryValues.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using Dart.PowerTCP.Mail;

namespace msgdetach
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnGo;
		private System.Windows.Forms.TextBox txtInPath;
		private System.Windows.Forms.TextBox txtOutPath;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.CheckBox chkIncludeSubDirs;
		private System.Windows.Forms.Button btnBrowseInputPath;
		private System.Windows.Forms.Button btnBrowseOutputPath;
		/// <summary>
		/// Only read in this file; while it is false, outcount is capped by triallimit and the
		/// Purchase menu stays visible.
		/// </summary>
		bool registered = false;
		string version = "1.0.1";

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.StatusBar statusBar1;
		private Dart.PowerTCP.Mail.Smtp smtp1;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;

		/// <summary>
		/// Counts written parts and attachments across a run; only Form1_Load resets it, so a
		/// second click in the same session continues from the earlier total.
		/// </summary>
		int outcount = 0;
		int triallimit = 26;  // trial files to extract before complaining

		private System.ComponentModel.IContainer components;

		public Form1()
		{
			InitializeComponent();
		}


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			this.components = new System.ComponentModel.Container();
			this.btnGo = new System.Windows.Forms.Button();
			this.txtInPath = new System.Windows.Forms.TextBox();
			this.txtOutPath = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.btnBrowseInputPath = new System.Windows.Forms.Button();
			this.chkIncludeSubDirs = new System.Windows.Forms.CheckBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.btnBrowseOutputPath = new System.Windows.Forms.Button();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.smtp1 = new Dart.PowerTCP.Mail.Smtp(this.components);
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.groupBox1.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnGo
			// 
			this.btnGo.Location = new System.Drawing.Point(8, 184);
			this.btnGo.Name = "btnGo";
			this.btnGo.Size = new System.Drawing.Size(272, 23);
			this.btnGo.TabIndex = 0;
			this.btnGo.Text = "Extract Attachments Now!";
			this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
			// 
			// txtInPath
			// 
			this.txtInPath.Location = new System.Drawing.Point(24, 40);
			this.txtInPath.Name = "txtInPath";
			this.txtInPath.Size = new System.Drawing.Size(176, 20);
			this.txtInPath.TabIndex = 1;
			this.txtInPath.Text = @"c:\msgs\email\";
			this.txtInPath.TextChanged += new System.EventHandler(this.txtInPath_TextChanged);
			// 
			// txtOutPath
			// 
			this.txtOutPath.Location = new System.Drawing.Point(24, 136);
			this.txtOutPath.Name = "txtOutPath";
			this.txtOutPath.Size = new System.Drawing.Size(176, 20);
			this.txtOutPath.TabIndex = 2;
			this.txtOutPath.Text = @"c:\msgs\attachments\";
			this.txtOutPath.TextChanged += new System.EventHandler(this.txtOutPath_TextChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.btnBrowseInputPath);
			this.groupBox1.Controls.Add(this.chkIncludeSubDirs);
			this.groupBox1.Location = new System.Drawing.Point(8, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(272, 88);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Input Path";
			// 
			// btnBrowseInputPath
			// 
			this.btnBrowseInputPath.Location = new System.Drawing.Point(200, 24);
			this.btnBrowseInputPath.Name = "btnBrowseInputPath";
			this.btnBrowseInputPath.Size = new System.Drawing.Size(56, 23);
			this.btnBrowseInputPath.TabIndex = 1;
			this.btnBrowseInputPath.Text = "browse";
			this.btnBrowseInputPath.Click += new System.EventHandler(this.btnBrowseInputPath_Click);
			// 
			// chkIncludeSubDirs
			// 
			this.chkIncludeSubDirs.Checked = true;
			this.chkIncludeSubDirs.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkIncludeSubDirs.Location = new System.Drawing.Point(16, 56);
			this.chkIncludeSubDirs.Name = "chkIncludeSubDirs";
			this.chkIncludeSubDirs.Size = new System.Drawing.Size(176, 24);
			this.chkIncludeSubDirs.TabIndex = 0;
			this.chkIncludeSubDirs.Text = "Include Sub Directories";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.btnBrowseOutputPath);
			this.groupBox3.Location = new System.Drawing.Point(8, 112);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(272, 64);
			this.groupBox3.TabIndex = 6;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Output Path";
			// 
			// btnBrowseOutputPath
			// 
			this.btnBrowseOutputPath.Location = new System.Drawing.Point(200, 21);
			this.btnBrowseOutputPath.Name = "btnBrowseOutputPath";
			this.btnBrowseOutputPath.Size = new System.Drawing.Size(56, 23);
			this.btnBrowseOutputPath.TabIndex = 2;
			this.btnBrowseOutputPath.Text = "browse";
			this.btnBrowseOutputPath.Click += new System.EventHandler(this.btnBrowseOutputPath_Click);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                                                   this.menuItem4,
                                                                                                                   this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 1;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                                                   this.menuItem2,
                                                                                                                   this.menuItem3});
			this.menuItem1.Text = "Help";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "Support Page";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "Purchase";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 239);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(292, 22);
			this.statusBar1.TabIndex = 7;
			// 
			// smtp1
			// 
			this.smtp1.Editor = this.smtp1;
			this.smtp1.HelloName = "workstation";
			this.smtp1.MailFrom = null;
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 0;
			this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                                                   this.menuItem5});
			this.menuItem4.Text = "View";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 0;
			this.menuItem5.Text = "Output Folder";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 261);
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.txtOutPath);
			this.Controls.Add(this.txtInPath);
			this.Controls.Add(this.btnGo);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox3);
			this.MaximumSize = new System.Drawing.Size(300, 288);
			this.Menu = this.mainMenu1;
			this.MinimumSize = new System.Drawing.Size(300, 288);
			this.Name = "Form1";
			this.Text = "msgdetach";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		private void btnGo_Click(object sender, System.EventArgs e)
		{
			// Settings are saved before the paths are validated, so even invalid paths are stored
			// and come back at the next load.
			StoreRegistryValues();

			// check paths
			if (!Directory.Exists(txtOutPath.Text))
			{
				MessageBox.Show("Invalid Output Path");
				txtOutPath.Focus();
				return;
			}
			if (!Directory.Exists(txtInPath.Text))
			{
				MessageBox.Show("Invalid Input Path");
				txtInPath.Focus();
				return;
			}

			// The button is disabled and repainted by hand because the walk runs on the UI thread
			// and the form processes no messages until it ends.
			btnGo.Enabled = false;
			btnGo.Text = "Working ...";
			btnGo.Refresh();
			DirectoryInfo folder = new DirectoryInfo(txtInPath.Text);
			// The finally restores the button even if reading a file throws; the exception still
			// propagates, and "ok done." is then not shown.
			try { TraverseFolder(folder); }
			finally
			{
				btnGo.Text = "Extract Attachments Now!";
				btnGo.Enabled = true;
				btnGo.Refresh();
			}
			MessageBox.Show("ok done.");

		}
		private void TraverseFolder(DirectoryInfo dir) 
		{
			// Checked on entry so that, once the limit is hit, each remaining subfolder returns
			// without listing its files.
			if (!registered && outcount >= triallimit)
				return;
			System.IO.FileInfo[] files = dir.GetFiles();
			foreach (System.IO.FileInfo file in files) 
			{
				statusBar1.Text = file.Name;
				statusBar1.Refresh();
				// DirectoryName plus a backslash plus Name gives the full path; every file is
				// handed over whatever its extension.
				DoStoreAttachments(file.DirectoryName + "\\" + file.Name);
				if (!registered && outcount >= triallimit)
					break;
			}

			// The checkbox is read again at each level; recursion is depth-first, and a folder's
			// own files are handled before its subfolders.
			if (chkIncludeSubDirs.Checked) 
			{
				DirectoryInfo[] directories = dir.GetDirectories();
                
				foreach (DirectoryInfo directory in directories) 
				{
					TraverseFolder(directory);
				}
			}
		}

		private void GetRegistryValues()
		{
			// Opened for reading only, so no rights are needed under HKEY_LOCAL_MACHINE; the key
			// is missing (OpenSubKey returns null) until StoreRegistryValues first creates it.
			RegistryKey rk2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo\msgdetach");
			if (rk2 == null)
				return;
			// A value missing from the key leaves the designer default in place; DoSubDirs is
			// stored as the text "true" or "false", and any other text unchecks the box.
			object temp = rk2.GetValue("OutputFolder");
			if (temp != null)
				txtOutPath.Text = temp.ToString();
			temp = rk2.GetValue("InputFolder");
			if (temp != null)
				txtInPath.Text = temp.ToString();
			temp = rk2.GetValue("DoSubDirs");
			if (temp != null)
				chkIncludeSubDirs.Checked = temp.ToString() == "true";
			rk2.Close();
		}

		private void StoreRegistryValues()
		{
			// Each level is opened writable and created in turn; CreateSubKey opens a key that
			// already exists instead of failing, so repeating this on every run is fine.
			RegistryKey rk1 = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
			rk1.CreateSubKey("CalneVo").Close();
			rk1.Close();
			rk1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo", true);
			rk1.CreateSubKey("msgdetach").Close();
			rk1.Close();
			RegistryKey rk2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo\msgdetach", true);
			rk2.SetValue("OutputFolder",txtOutPath.Text);
			rk2.SetValue("InputFolder",txtInPath.Text);
			rk2.SetValue("DoSubDirs",(chkIncludeSubDirs.Checked ? "true" : "false"));
			rk2.Close();
		}

		private void DoStoreAttachments(string thisEMLfile)
		{
			FileStream fs = new FileStream(thisEMLfile, FileMode.Open, FileAccess.Read);

			MessageStream ms = null;
			// A file the mail parser cannot read shows a message and is skipped, so the walk goes
			// on past files that are not messages.
			try { ms = new MessageStream(fs); }
			catch
			{
				MessageBox.Show("Attachment Detection Failure");
			}
			if (ms == null)
			{
				fs.Close();
				return;
			}
			// Body-like parts (plain text, HTML, embedded messages and delivery reports) are
			// skipped unless their file name has an extension, so message bodies are not written
			// out as files.
			foreach (MessagePartStream ps in ms.Parts.Simple)
			{
				string ct = ps.ContentType.ToString();
				if (ct.ToLower().StartsWith("text/plain") && (Path.GetExtension(ps.FileName)).Length == 0)
					continue;
				if (ct.ToLower().StartsWith("text/html") && (Path.GetExtension(ps.FileName)).Length == 0)
					continue;
				if (ct.ToLower().StartsWith("message/rfc822") && (Path.GetExtension(ps.FileName)).Length == 0)
					continue;
				if (ct.ToLower().StartsWith("message/disposition-notification") && (Path.GetExtension(ps.FileName)).Length == 0)
					continue;
				if (ct.ToLower().StartsWith("message/delivery-status") && (Path.GetExtension(ps.FileName)).Length == 0)
					continue;
				
				// The count rises before the limit check. With triallimit 26, the 26th part shows
				// "Trial file count of 25 exceeded" and is not written, so at most 25 files are
				// written.
				outcount++;
				if (!registered)
				{
					if (outcount == triallimit)
					{
						MessageBox.Show("Trial file count of " + Convert.ToString(triallimit - 1) + " exceeded");
						break;
					}
					else if (outcount > triallimit)
						break;  // clean up before quit
				}

				// Quote, colon, slashes, wildcards, angle brackets, pipe and spaces become "_", e.g.
				// "my file:v2.pdf" becomes "my_file_v2.pdf".
				string fname = ps.FileName;
				fname = fname.Replace("\"", "_");
				fname = fname.Replace(":", "_");
				fname = fname.Replace("/", "_");
				fname = fname.Replace("\\", "_");
				fname = fname.Replace("*", "_");
				fname = fname.Replace("?", "_");
				fname = fname.Replace("<", "_");
				fname = fname.Replace(">", "_");
				fname = fname.Replace("|", "_");
				fname = fname.Replace(" ", "_");
				// A nameless part with content is saved as "unknown." plus its content type with
				// "/" turned into ".", so "application/pdf" gives "unknown.application.pdf"; a
				// nameless empty part writes nothing but has already been counted.
				if (fname.Length == 0 && ps.Content.ToArray().Length > 0)  // write unknown file types
				{
					// CreateNew throws if the file exists, so the name must come from
					// GetFreeFileName.
					using (FileStream FS = new FileStream(GetFreeFileName(txtOutPath.Text, "unknown." + ct.Replace("/", ".")), FileMode.CreateNew))
					using (BinaryWriter writer = new BinaryWriter(FS))
						writer.Write(ps.Content.ToArray());
				}
				else if (fname.Length > 0)
				{
					using (FileStream FS = new FileStream(GetFreeFileName(txtOutPath.Text, fname), FileMode.CreateNew))
					using (BinaryWriter writer = new BinaryWriter(FS))
						writer.Write(ps.Content.ToArray());
				}
			}
			// Attachments are counted and checked against the limit the same way as parts,
			// continuing from the count the parts loop left.
			foreach (AttachmentStream a in ms.Attachments)
			{
				outcount++;
				string fname = a.FileName;
				fname = fname.Replace("\"", "_");
				fname = fname.Replace(":", "_");
				fname = fname.Replace("/", "_");
				fname = fname.Replace("\\", "_");
				fname = fname.Replace("*", "_");
				fname = fname.Replace("?", "_");
				fname = fname.Replace("<", "_");
				fname = fname.Replace(">", "_");
				fname = fname.Replace("|", "_");
				fname = fname.Replace(" ", "_");
				if (!registered)
				{
					if (outcount == triallimit)
					{
						MessageBox.Show("Trial file count of " + Convert.ToString(triallimit - 1) + " exceeded");
						break;
					}
					else if (outcount > triallimit)
						break;  // clean up before quit
				}
				a.Save(GetFreeFileName(txtOutPath.Text, fname));
			}
			fs.Close();
		}

		/// <summary>
		/// Returns outpath, a backslash and filename if that file does not exist; otherwise it
		/// tries name(1).ext, name(2).ext and so on until a name is free. For example, "a.pdf"
		/// becomes "a(1).pdf", and "a(2).pdf" if that is taken too.
		/// </summary>
		private string GetFreeFileName(string outpath, string filename)
		{
			if (File.Exists(outpath + "\\" + filename))  // rename the file
			{
				string file;
				int count = 1;
				while (true)  // rename the file to file(n).ext
				{
					file = outpath + "\\" + Path.GetFileNameWithoutExtension(filename) + "(" + count.ToString() + ")" + Path.GetExtension(filename);
					if (!File.Exists(file)) // this file name is free
						break;
					count++;
				}
				return (file);
			}
			else
				return (outpath + "\\" + filename);
	}

		private void btnBrowseInputPath_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog();
			fbd.Description = "Please Select the Folder that contains your email files";
			fbd.SelectedPath = txtInPath.Text;
			fbd.ShowNewFolderButton = true;
			DialogResult dr = fbd.ShowDialog();
			if (dr == DialogResult.OK)
			{
				// A trailing backslash is appended to match the form of the default paths.
				txtInPath.Text = fbd.SelectedPath + "\\";
			}
		}

		private void btnBrowseOutputPath_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog();
			fbd.Description = "Please Select a Folder To Store your Extracted Output";
			fbd.SelectedPath = txtOutPath.Text;
			fbd.ShowNewFolderButton = true;
			DialogResult dr = fbd.ShowDialog();
			if (dr == DialogResult.OK)
			{
				txtOutPath.Text = fbd.SelectedPath + "\\";
			}
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("http://CalneVo.example/");
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("https://www.regnow.com/softsell/nph-softsell.cgi?item=12982-5");
		}

		/// <summary>
		/// The title and the Purchase menu depend on registered. Registry values are loaded last so
		/// they override the designer defaults, and setting the text boxes fires TextChanged, which
		/// recolors them.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			outcount = 0;
			if (registered == true)
			{
				menuItem3.Visible = false;
				this.Text = "msgdetach Registered Version " + version;
			}
			else
			{
				this.Text = "msgdetach Trial Version " + version;
			}
			GetRegistryValues();
		}

		/// <summary>
		/// Red marks a folder that does not exist; the check runs again on every keystroke.
		/// </summary>
		private void txtInPath_TextChanged(object sender, System.EventArgs e)
		{
			if (!Directory.Exists(txtInPath.Text))
				txtInPath.ForeColor = Color.Red;
			else
				txtInPath.ForeColor = Color.Black;
		}

		private void txtOutPath_TextChanged(object sender, System.EventArgs e)
		{
			if (!Directory.Exists(txtOutPath.Text))
				txtOutPath.ForeColor = Color.Red;
			else
				txtOutPath.ForeColor = Color.Black;
		}

		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			// Hands the output path to the shell, which opens it as a folder.
			System.Diagnostics.Process.Start(txtOutPath.Text);
		}
	}

}
