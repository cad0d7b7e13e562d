/*
 * Tests of the msgdetach window that write sample mails into a fresh temp folder, fill its boxes,
 * click its buttons and then check the messages shown, the files saved, the registry values and
 * the box colours. The constructor makes the in and out folders, and Dispose closes every window
 * the test showed and removes the folder tree. Click runs a WinForms timer while a button's
 * handler runs, so the modal windows it opens can be read and closed or handed to the test. Mails
 * come from WriteMail, which joins parts built by Part under the boundary "b".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using msgdetach;
using Xunit;

// Each test drives the window as a user would: Load, the boxes, the buttons and the modal windows
// they open. They share WinForms and the registry, so they run one at a time (one class).
public class Form1Tests : IDisposable
{
	/// <summary>
	/// A new Guid per test instance gives each test its own folder, so leftovers of one run never
	/// meet another.
	/// </summary>
	readonly string root = Path.Combine(Path.GetTempPath(), "msgdetach-" + Guid.NewGuid().ToString("N"));
	readonly string input, output;
	readonly List<Form> forms = new List<Form>();

	public Form1Tests()
	{
		input = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
		output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
	}

	public void Dispose()
	{
		// Windows go first, then the whole tree is deleted recursively.
		forms.ForEach(f => f.Dispose());
		Directory.Delete(root, true);
	}

	/// <summary>
	/// Builds one part: the boundary line, its Content-Type, a Content-Disposition only when one is
	/// given, and the body as base64 of its ASCII bytes, so "PNG" becomes "UE5H".
	/// </summary>
	static string Part(string type, string disposition, string body)
	{
		return "--b\r\nContent-Type: " + type + "\r\n"
			+ (disposition == null ? "" : "Content-Disposition: " + disposition + "\r\n")
			+ "Content-Transfer-Encoding: base64\r\n\r\n"
			+ Convert.ToBase64String(Encoding.ASCII.GetBytes(body)) + "\r\n";
	}

	static void WriteMail(string path, params string[] parts)
	{
		// Creates the parent folder so that mails can go into sub folders such as "sub".
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// The closing "--b--" ends the multipart body after the last part.
		File.WriteAllText(path, "From: a@example.com\r\nMIME-Version: 1.0\r\n"
			+ "Content-Type: multipart/mixed; boundary=b\r\n\r\n" + string.Concat(parts) + "--b--\r\n");
	}

	// A mail with a text body, a named PDF, an unnamed inline PNG and an HTML body; a second
	// mail in a sub folder with a PDF of the same name and an attachment named by its type only.
	void WriteTwoMails()
	{
		WriteMail(Path.Combine(input, "a.eml"),
			Part("text/plain", null, "hello"),
			Part("application/pdf", "attachment; filename=\"my file:v2.pdf\"", "PDF one"),
			Part("image/png", "inline", "PNG"),
			Part("text/html", null, "<p>hello</p>"));
		WriteMail(Path.Combine(input, "sub", "b.eml"),
			Part("application/pdf", "attachment; filename=\"my file:v2.pdf\"", "PDF two"),
			Part("application/octet-stream; name=\"q?*.bin\"", "attachment", "BIN"));
	}

	// A new window, shown (which runs its Load) and disposed with the test.
	Form1 Shown()
	{
		Form1 form = new Form1();
		forms.Add(form);
		form.Show();
		return form;
	}

	Form1 Open(bool subDirs)
	{
		Form1 form = Shown();
		Find(form, "txtInPath").Text = input;
		Find(form, "txtOutPath").Text = output;
		((CheckBox)Find(form, "chkIncludeSubDirs")).Checked = subDirs;
		return form;
	}

	static Control Find(Form form, string name)
	{
		return form.Controls.Find(name, true)[0];
	}

	// Clicks the button; each modal window it opens is handed to dialog, except message boxes,
	// whose text is kept and which are closed. Returns the texts in the order shown.
	static List<string> Click(Form form, string button, Action<Form> dialog = null)
	{
		List<string> shown = new List<string>();
		// A WinForms timer ticks through the message loop that a modal window runs, so it still
		// fires while PerformClick is blocked.
		Timer timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			// The list is copied first, because closing a window changes Application.OpenForms
			// during the loop.
			foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
			{
				FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				// A window is treated as a message box only when its type has a non-public field
				// msgbox_text; the callback must close any other window, or it is handed over
				// again on every tick.
				if (text == null)
					dialog(open);
				else
				{
					shown.Add((string)text.GetValue(open));
					open.Close();
				}
			}
		};
		timer.Start();
		// The timer stops even when the click throws, so it cannot act on a later test.
		try { ((Button)Find(form, button)).PerformClick(); }
		finally { timer.Stop(); }
		return shown;
	}

	string Saved(string name)
	{
		return File.ReadAllText(Path.Combine(output, name));
	}

	string[] OutputFiles()
	{
		// Ordinal order puts "(" before ".", so "my_file_v2(1).pdf" is listed ahead of
		// "my_file_v2.pdf".
		return Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
	}

	[Fact]
	public void ExtractSavesNamedAndUnnamedPartsFromSubFolders()
	{
		WriteTwoMails();
		// A mail that another program holds open for reading is read as well.
		using (File.OpenRead(Path.Combine(input, "a.eml")))
			Assert.Equal(new[] { "ok done." }, Click(Open(true), "btnGo"));
		// The text and HTML bodies give no file; a colon, spaces, "?" and "*" become "_", the
		// unnamed PNG is named after its type, and the second PDF of the same name gets "(1)".
		Assert.Equal(new[] { "my_file_v2(1).pdf", "my_file_v2.pdf", "q__.bin", "unknown.image.png" }, OutputFiles());
		Assert.Equal("PDF one", Saved("my_file_v2.pdf"));
		Assert.Equal("PDF two", Saved("my_file_v2(1).pdf"));
		Assert.Equal("PNG", Saved("unknown.image.png"));
		Assert.Equal("BIN", Saved("q__.bin"));
	}

	[Fact]
	public void ExtractWithoutSubDirectoriesReadsTheTopFolderOnly()
	{
		WriteTwoMails();
		// Without sub folders b.eml is not read, so only the two files of a.eml appear.
		Assert.Equal(new[] { "ok done." }, Click(Open(false), "btnGo"));
		Assert.Equal(new[] { "my_file_v2.pdf", "unknown.image.png" }, OutputFiles());
	}

	[Fact]
	public void InvalidPathsAreReportedAndStillSaved()
	{
		WriteTwoMails();
		Form1 form = Open(true);
		string missing = Path.Combine(root, "missing");
		Find(form, "txtOutPath").Text = missing;
		// The path is reported as invalid, yet it is still written to the registry before the run
		// stops.
		Assert.Equal(new[] { "Invalid Output Path" }, Click(form, "btnGo"));
		Assert.Equal(missing, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo\msgdetach").GetValue("OutputFolder"));

		Find(form, "txtOutPath").Text = output;
		Find(form, "txtInPath").Text = missing;
		Assert.Equal(new[] { "Invalid Input Path" }, Click(form, "btnGo"));
		Assert.Equal(missing, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo\msgdetach").GetValue("InputFolder"));
		Assert.Empty(OutputFiles());
	}

	[Fact]
	public void AFileThatIsNoMailIsReportedAndTheRunGoesOn()
	{
		WriteTwoMails();
		File.WriteAllText(Path.Combine(input, "notes.txt"), "plain text, no headers\n");
		File.WriteAllText(Path.Combine(input, "empty.eml"), "");
		List<string> shown = Click(Open(false), "btnGo");
		// Both the .txt file and the empty mail are tried; each gives its own message, and the
		// valid mail is still extracted.
		Assert.Equal(new[] { "Attachment Detection Failure", "Attachment Detection Failure", "ok done." }, shown);
		Assert.Equal(new[] { "my_file_v2.pdf", "unknown.image.png" }, OutputFiles());
	}

	[Fact]
	public void TheTrialStopsAt25FilesForTheSession()
	{
		// Three mails with ten uniquely named PDFs each make 30 attachments, five more than the
		// limit.
		for (int m = 0; m < 3; m++)
			WriteMail(Path.Combine(input, m + ".eml"), Enumerable.Range(0, 10)
				.Select(i => Part("application/pdf", "attachment; filename=" + m + "-" + i + ".pdf", "x")).ToArray());
		Form1 form = Open(false);
		Assert.Equal(new[] { "Trial file count of 25 exceeded", "ok done." }, Click(form, "btnGo"));
		Assert.Equal(25, OutputFiles().Length);

		// The second click on the same window saves nothing more and repeats no trial message.
		Assert.Equal(new[] { "ok done." }, Click(form, "btnGo"));
		Assert.Equal(25, OutputFiles().Length);
	}

	[Fact]
	public void SettingsSavedByExtractComeBackOnLoad()
	{
		// The false argument lets the delete pass when the key is already missing.
		Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CalneVo", false);
		Form1 form = Open(false);
		// Load only reads, so a user without rights to write the key can start the program.
		Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo"));
		Click(form, "btnGo");
		// The check box is stored as the string "false", not as a number.
		Assert.Equal("false", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalneVo\msgdetach").GetValue("DoSubDirs"));

		// A second window reads back in its Load what the first one saved.
		Form1 again = Shown();
		Assert.Equal("msgdetach Trial Version 1.0.1", again.Text);
		Assert.Equal(input, Find(again, "txtInPath").Text);
		Assert.Equal(output, Find(again, "txtOutPath").Text);
		Assert.False(((CheckBox)Find(again, "chkIncludeSubDirs")).Checked);
	}

	[Fact]
	public void PathBoxesTurnRedForAMissingFolder()
	{
		Form1 form = Open(true);
		foreach (string box in new[] { "txtInPath", "txtOutPath" })
		{
			Find(form, box).Text = Path.Combine(root, "missing");
			// Each box turns red for a folder that does not exist and black again for one that
			// does.
			Assert.Equal(Color.Red, Find(form, box).ForeColor);
			Find(form, box).Text = output;
			Assert.Equal(Color.Black, Find(form, box).ForeColor);
		}
	}

	[Fact]
	public void BrowsePutsTheChosenFolderInItsBox()
	{
		string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		Form1 form = Open(true);
		foreach (string button in new[] { "btnBrowseInputPath", "btnBrowseOutputPath" })
			Click(form, button, dialog =>
			{
				TreeView tree = (TreeView)dialog.Controls.Cast<Control>().First(c => c is TreeView);
				// The "Personal" node is looked for under the first root node of the folder tree.
				tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
				((Button)dialog.Controls.Cast<Control>().First(c => c.Text == "OK")).PerformClick();
			});
		// The chosen folder comes back with a trailing backslash.
		Assert.Equal(personal + "\\", Find(form, "txtInPath").Text);
		Assert.Equal(personal + "\\", Find(form, "txtOutPath").Text);
	}
}
