using System.IO;

namespace SetupTool.Helpers
{
	// Writes the contents of a file as a string to our stream. 
	public class ReadFileToStream
	{
		private string fn;
		private StreamString ss;

		public ReadFileToStream(StreamString str, string filename)
		{
			fn = filename;
			ss = str;
		}

		/// <summary>
		/// Reads the whole file into memory and sends it as one string.
		/// </summary>
		public void Start()
		{
			string contents = File.ReadAllText(fn);
			ss.WriteString(contents);
		}
	}
}
