/*
 * Tests drive MainForm's conversion of ICW text recordings into WAV files from end to end. Each
 * test writes a synthetic ICW into its own temp directory and runs the converter through Main, a
 * form button or convertIcw2Wav directly. It then checks the WAV header and which files remain.
 * Modal boxes are closed by a polling timer that records their captions, so assertions can compare
 * the sequence of boxes shown. Dispose deletes the directory and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExampleWindows;
using Xunit;

public class MainFormTests : IDisposable
{
	/// <summary>
	/// xUnit creates one instance per test, so each test gets an empty directory, and the
	/// Directory.GetFiles assertions rely on this.
	/// </summary>
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	// Header "269900010000" + block count + quality, a skipped line, then 32 lines of 42 characters
	// a block: 510 data bytes.
	string Icw(string quality, int blocks = 2, string header = "269900010000")
	{
		var lines = new List<string> { header + blocks.ToString("X4") + quality, "skipped" };
		for (int n = 0; n < blocks * 32; n++) {
			// A block's first line keeps 28 hex characters (14 bytes) and each of its other 31
			// lines keeps 32 (16 bytes), so a block holds 14 + 31 × 16 = 510 bytes.
			int skip = n % 32 == 0 ? 14 : 10;
			lines.Add(new string('0', skip) + string.Concat(Enumerable.Range(n, (42 - skip) / 2).Select(b => (b * 37 % 256).ToString("X2"))));
		}
		string path = Path.Combine(dir, "rec" + quality + ".icw");
		File.WriteAllLines(path, lines);
		return path;
	}

	// Rate and sample count of a mono 16-bit WAV.
	static int[] Wav(string path)
	{
		byte[] wav = File.ReadAllBytes(path);
		// Reads the rate at offset 24 and the data size at offset 40, which assumes a canonical
		// 44-byte header; dividing by 2 turns 16-bit bytes into samples.
		return new[] { BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 40) / 2 };
	}

	static IEnumerable<Control> All(Control parent)
	{
		foreach (Control child in parent.Controls)
			foreach (Control c in new[] { child }.Concat(All(child)))
				yield return c;
	}

	// Runs the action while a timer closes each modal box it opens with answer's button; returns
	// the boxes' captions in order.
	static List<string> Answering(Func<Form, DialogResult> answer, Action action)
	{
		var captions = new List<string>();
		var seen = new HashSet<Form>();
		// A Windows Forms timer ticks through the message loop that a modal box pumps, so the
		// handler runs while the action is blocked inside the box.
		using (var timer = new Timer { Interval = 50 }) {
			timer.Tick += delegate {
				// The open forms are copied first because closing a form can change the collection
				// during enumeration.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
					if (form.Modal && seen.Add(form)) {
						captions.Add(form.Text);
						// Setting DialogResult on a modal form closes it, and seen makes sure each
						// box is answered only once.
						form.DialogResult = answer(form);
					}
			};
			timer.Start();
			action();
		}
		return captions;
	}

	static List<string> Answering(DialogResult button, Action action)
	{
		return Answering(form => button, action);
	}

	// Converts icw to the .adp and .wav beside it, as the program names them, answering each box.
	static List<string> Convert(string icw, DialogResult button)
	{
		return Answering(button, () => MainForm.convertIcw2Wav(icw, Path.ChangeExtension(icw, "adp"), Path.ChangeExtension(icw, "wav")));
	}

	[Fact]
	public void CommandLineConvertsTheFileAndDeletesTheAdp()
	{
		string icw = Icw("01");
		var captions = Answering(DialogResult.OK, () => MainForm.Main(new[] { icw }));
		Assert.Equal(new[] { "Conversion Complete" }, captions);
		// Two blocks give 2 × 510 bytes, and at two samples per byte that makes 2040 samples.
		Assert.Equal(new[] { 8000, 2 * 1020 }, Wav(Path.ChangeExtension(icw, "wav")));
		Assert.False(File.Exists(Path.ChangeExtension(icw, "adp")));
	}

	[Fact]
	public void EachQualityGivesItsBitsAndRate()
	{
		foreach (var quality in new[] { new { Code = "00", Rate = 8000, SamplesPerByte = 4 }, new { Code = "01", Rate = 8000, SamplesPerByte = 2 }, new { Code = "02", Rate = 16000, SamplesPerByte = 2 } }) {
			string icw = Icw(quality.Code, 3);
			Convert(icw, DialogResult.OK);
			// For quality 00, for example, 3 × 510 bytes × 4 samples per byte gives 6120 samples.
			Assert.Equal(new[] { quality.Rate, quality.SamplesPerByte * 3 * 510 }, Wav(Path.ChangeExtension(icw, "wav")));
		}
	}

	[Fact]
	public void MoreThanOneArgumentShowsUsageOnly()
	{
		string icw = Icw("01");
		var captions = Answering(DialogResult.OK, () => MainForm.Main(new[] { icw, icw }));
		Assert.Contains("Usage", Assert.Single(captions));
		// The directory holds only the ICW, so no ADP or WAV was written.
		Assert.Equal(new[] { icw }, Directory.GetFiles(dir));
	}

	[Fact]
	public void WindowConvertsTheFileChosenInTheDialog()
	{
		string icw = Icw("02");
		using (var form = new MainForm()) {
			form.Show();
			var captions = Answering(box => {
				if (box.Text != "Select ICW file to convert to wav..")
					return DialogResult.OK;
				// The empty combo box is the file-name field. Open is clicked through BeginInvoke
				// so the click runs after this tick returns, and returning None leaves the dialog
				// for that click to close.
				All(box).First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = icw;
				box.BeginInvoke((Action)All(box).OfType<Button>().First(b => b.Text == "Open").PerformClick);
				return DialogResult.None;
			}, form.Controls.OfType<Button>().First(b => b.Text == "Convert ICW..").PerformClick);
			Assert.Contains("Conversion Complete", captions);
		}
		Assert.Equal(new[] { 16000, 2 * 1020 }, Wav(Path.ChangeExtension(icw, "wav")));
	}

	[Fact]
	public void AboutButtonShowsTheAboutBox()
	{
		using (var form = new MainForm()) {
			form.Show();
			var captions = Answering(DialogResult.OK, form.Controls.OfType<Button>().First(b => b.Text == "About").PerformClick);
			Assert.Contains("About", Assert.Single(captions));
		}
	}

	[Fact]
	public void AnsweringNoLeavesAnExistingFileAsItWas()
	{
		string icw = Icw("01");
		foreach (string existing in new[] { "adp", "wav" }) {
			File.WriteAllText(Path.ChangeExtension(icw, existing), "old");
			var captions = Convert(icw, DialogResult.No);
			Assert.Equal(new[] { "File Already Exists" }, captions);
			// Only the ICW and the pre-existing file remain.
			Assert.Equal(2, Directory.GetFiles(dir).Length);
			Assert.Equal("old", File.ReadAllText(Path.ChangeExtension(icw, existing)));
			File.Delete(Path.ChangeExtension(icw, existing));
		}
	}

	[Fact]
	public void BadHeaderOrQualityIsReported()
	{
		foreach (var bad in new[] { new { Icw = Icw("01", 2, "269900020000"), Caption = "Header Error" }, new { Icw = Icw("07"), Caption = "Quality Error" } }) {
			var captions = Convert(bad.Icw, DialogResult.OK);
			Assert.Equal(new[] { bad.Caption }, captions);
			Assert.False(File.Exists(Path.ChangeExtension(bad.Icw, "wav")));
		}
	}

	[Fact]
	public void GetBytesDropsNonHexCharactersAndAnOddLastDigit()
	{
		int discarded;
		// ':' and ' ' are dropped as non-hex and the lone trailing '5' as an odd digit, which
		// gives three discarded characters.
		Assert.Equal(new byte[] { 0x1F, 0xA4 }, MainForm.GetBytes("1f:A4 5", out discarded));
		Assert.Equal(3, discarded);
	}
}
