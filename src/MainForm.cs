/*
 * Converts a hex-text ICW file into a WAV file, either from a path given on the command line or
 * from a file picked in a small window. convertIcw2Wav reads the text line by line. It turns the
 * first line into a fixed binary header and later lines into raw bytes via GetBytes, writing them
 * to an intermediate .adp file. It then hands both paths to the imported native decoder and
 * deletes the intermediate file once decoding returns. Main picks the mode from the argument
 * count, and in window mode the dialog's FileOk event starts the same conversion.
 */
using System;
using System.IO;


using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ExampleWindows
{
	public class MainForm : System.Windows.Forms.Form
	{
		[DllImport("OkiAudio.dll", EntryPoint="?OkiDecode@@YAXPAD0@Z", CharSet=CharSet.Ansi,CallingConvention=CallingConvention.Cdecl)]
		public static extern void OkiAdpcm_dec(string inStr, string outStr);

		/// <summary>
		/// Expects inFile to be readable text whose first line is the header; a rejected header or
		/// quality code closes all three streams and returns without calling the decoder.
		/// </summary>
		public static void convertIcw2Wav(string inFile, string adpFile, string wavFile) {
			// Both overwrite prompts run before any file is opened, so answering No to either
			// leaves everything untouched, while Yes lets File.Create below truncate the old file.
			if (File.Exists (adpFile)) {
				DialogResult result = MessageBox.Show("Error File '"+adpFile+"' already exists. Overwrite?", "File Already Exists", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
				if(result.Equals(DialogResult.No)) {
					return;
				}
			}
			if (File.Exists (wavFile)) {
				DialogResult result = MessageBox.Show("Error File '"+wavFile+"' already exists. Overwrite?", "File Already Exists", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
				if(result.Equals(DialogResult.No)) {
					return;
				}
			}

			String MessageStr = "";
			TextReader textReader = new StreamReader(inFile);		
			FileStream fs = File.Create(adpFile);		
			BinaryWriter binaryWriter = new BinaryWriter(fs);
			int i = 1;
			while(textReader.Peek() != -1) {
				string line = textReader.ReadLine();

				if(i == 1) {
					//Start of file. Get header information and write fixed format data to file.
					if(!line.StartsWith("269900010000")) {
						textReader.Close();
						binaryWriter.Close();
						fs.Close();
						MessageBox.Show("Invalid header found in file: "+inFile+"", "Header Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
					//Write Data Header with options from file:
					string fixedMiddleLow = "80000102";
					string fixedMiddleHigh = "80010104";	
					string sampleRate8000="1F40";
					string sampleRate16000="3E80";
					string firstMiddle="";
					string lastMiddle="";

					// Characters 8–15 hold a hex count that is scaled by 510 and written as 12 hex
					// digits, e.g. "00000002" gives 2, then 1020, then "0000000003FC".
					string totLen = line.Substring(8,8);
					uint dataLength = Convert.ToUInt32(totLen,16);
					dataLength *= 510u;
					//Convert back to hex, zero padded to 12 chars.
					string dataLengthHex = dataLength.ToString("X12");
					// Characters 16–17 pick the quality; each known code selects one middle field
					// and one rate field for the header, and any other code aborts.
					string qualityChar = line.Substring(16,2);
					if(qualityChar.Equals("00")) {//low quality
						MessageStr = "Low Quality File. 2bit 8000Hz.";
						firstMiddle = fixedMiddleLow;
						lastMiddle = sampleRate8000;
					} else if(qualityChar.Equals("01")) {//medium quality
						MessageStr = "Normal Quality File. 4bit 8000Hz.";
						firstMiddle = fixedMiddleHigh;
						lastMiddle = sampleRate8000;
					} else if(qualityChar.Equals("02")) {//fine quality
						MessageStr = "Fine Quality File. 4bit 16000Hz.";
						firstMiddle = fixedMiddleHigh;
						lastMiddle = sampleRate16000;
					} else {
						MessageBox.Show("Error: Unknown quality - "+qualityChar, "Quality Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						textReader.Close();
						binaryWriter.Close();
						fs.Close();
						return;
					}
					// The prefix, the two chosen fields and the length are concatenated as hex and
					// packed into header bytes by GetBytes.
					string headerHex = "41756469"+firstMiddle+lastMiddle+dataLengthHex;
					int bytesDiscarded;
					binaryWriter.Write(GetBytes(headerHex, out bytesDiscarded));
				} else if(i == 2) {
					//skip line - for reading only
				} else {
					//Otherwise, get data.
					//At the start of each group of 32 lines, data starts at position 14.
					//All other lines have data from position 10.
					if(((i-2) % 32) == 1) {
						line = line.Substring(Math.Min(14, line.Length));
					} else {
						line = line.Substring(Math.Min(10, line.Length));
					}
					int bytesDiscarded;
					// Any non-hex characters left in the line, such as spaces, are dropped by
					// GetBytes rather than written.
					binaryWriter.Write(GetBytes(line, out bytesDiscarded));
				}
				i++;
			} 
			// Closing here flushes every written byte before the decoder opens the intermediate
			// file by path.
			textReader.Close();
			binaryWriter.Close();
			fs.Close();

			//Convert resulting file.
			try {
				// The intermediate file is deleted only when decoding returns without an
				// exception; on failure the error is shown and the process exits with code 1.
				OkiAdpcm_dec(adpFile, wavFile);
				File.Delete(adpFile);
			} catch (Exception e) {
				MessageBox.Show("Error Calling Dll.\nHave OkiAudio.dll, OkiAdpcmEnc.dll and OkiAdpcmDec.dll been copied to the exe directory?\n\n" + e.ToString(), "Error Calling Dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(1);
				return;
			}
			MessageBox.Show("Converted file written to: \'"+wavFile+"\'.\n"+MessageStr, "Conversion Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Keeps only hex digits, drops a final unpaired digit and packs each pair into a byte,
		/// counting every dropped character in discarded. For example, "A1 b2C" loses the space and
		/// the C (discarded = 2) and returns {0xA1, 0xB2}.
		/// </summary>
		public static byte[] GetBytes(string hexString, out int discarded) 
		{ 
			discarded = 0; 
			string newString = ""; 
			char c; 
			// Remove all non-hex characters 
			for (int i = 0; i < hexString.Length; i++) 
			{ 
				c = hexString[i];
				if (IsHexDigit(c)) 
					newString += c; 
				else 
					discarded++; 
			} 
			// If odd number of characters, discard last character 
			if (newString.Length % 2 != 0) 
			{ 
				discarded++; 
				newString = newString.Substring(0, newString.Length - 1); 
			} 
 
			int byteLength = newString.Length / 2; 
			byte[] bytes = new byte[byteLength]; 
			string hex; 
			int j = 0; 
			for (int i = 0; i < bytes.Length; i++) 
			{ 
				hex = new String(new Char[] {newString[j], newString[j + 1]}); 
				bytes[i] = HexToByte(hex); 
				j = j + 2; 
			} 
			return bytes; 
		} 
		/// <summary>
		/// Uppercasing first lets 'a'–'f' match the 'A'–'F' range alongside '0'–'9'.
		/// </summary>
		public static bool IsHexDigit(Char c) 
		{ 
			int numChar; 
			int numA = Convert.ToInt32('A'); 
			int num1 = Convert.ToInt32('0'); 
			c = Char.ToUpper(c); 
			numChar = Convert.ToInt32(c); 

			if (numChar >= numA && numChar < (numA + 6)) 
				return true; 
			if (numChar >= num1 && numChar < (num1 + 10)) 
				return true; 
			return false; 
		} 
		/// <summary>
		/// GetBytes always passes exactly two characters, so this length check never fails from
		/// there.
		/// </summary>
		private static byte HexToByte(string hex) 
		{ 
			if (hex.Length > 2 || hex.Length <= 0) 
				throw new ArgumentException("hex must be 1 or 2 characters in length"); 

			return byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
		} 
		
		Button button1;
		OpenFileDialog openFileDialog1;
		Button button2;
		public MainForm()
		{
			InitializeComponent();
		}
		
		[STAThread]
		public static void Main(string[] args)
		{	
			// More than one argument only shows usage, exactly one converts that path with no
			// window, and none opens the form.
			if(args.Length > 1) {
				MessageBox.Show("-= ICW 2 WAV=-\n"+
				                "Usage: icw2wav <filename.icw>\n"+
				                "Converts icw file to <filename.wav>", 
				                "Icw2Wav Console Usage",
				                MessageBoxButtons.OK, 
				                MessageBoxIcon.Information);
				return;
			} else if(args.Length == 1) {
				//- Console - convert input to output and exit-
				String inFile = args[0];
				// Replacing the last three characters assumes a three-letter extension, e.g.
				// "song.icw" becomes "song.adp" and "song.wav".
				String adpFile = inFile.Remove(inFile.Length-3, 3) + "adp";
				String wavFile = inFile.Remove(inFile.Length-3, 3) + "wav";
				convertIcw2Wav(inFile, adpFile, wavFile);
			} else {
				Application.Run(new MainForm());
			}
		}

		/// <summary>
		/// Builds the two buttons and the file dialog and wires their events: button1 opens the
		/// dialog and button2 shows the about box.
		/// </summary>
		void InitializeComponent()
		{		
			this.button2 = new System.Windows.Forms.Button();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(128, 16);
			this.button2.Name = "button2";
			this.button2.TabIndex = 1;
			this.button2.Text = "About";
			this.button2.Click += new System.EventHandler(this.Button2Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.ReadOnlyChecked = true;
			this.openFileDialog1.Title = "Select ICW file to convert to wav..";
			this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.OpenFileDialog1FileOk);
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(16, 16);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(88, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Convert ICW..";
			this.button1.Click += new System.EventHandler(this.Button1Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(224, 54);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Icw2Wav";
			this.Load += new System.EventHandler(this.MainFormLoad);
			this.ResumeLayout(false);
		}
		
		void MainFormLoad(object sender, EventArgs e)
		{
		}
		
		void Button1Click(object sender, EventArgs e)
		{
			// Conversion does not follow ShowDialog here; it runs in the FileOk handler, which
			// fires only when the user accepts an existing .icw file.
			openFileDialog1.CheckFileExists = true;
			openFileDialog1.Filter = "ICW files (*.icw)|*.icw";
			openFileDialog1.ShowDialog();
		}		
		void Button2Click(object sender, EventArgs e)
		{
			MessageBox.Show("-= ICW 2 WAV=-\nA file conversion program to convert from the icom ICW format to wav.\nMay be freely distributed, but NOT sold.\nAuthor: Alex Sample\nContact: alex.sample@mail.example", "About Icw2Wav", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		void OpenFileDialog1FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			string inFile = openFileDialog1.FileName;
			string adpFile = inFile.Remove(inFile.Length-3, 3) + "adp";
			string wavFile = inFile.Remove(inFile.Length-3, 3) + "wav";
			convertIcw2Wav(inFile, adpFile, wavFile);
		}
	}
}
