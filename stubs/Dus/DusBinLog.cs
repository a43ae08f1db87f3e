// Stand-in for the maker's Ixvera.Proglibs.Dus binary log: only the members Ixvera.Proglibs.Ipc2 calls.
using System.IO;

namespace Ixvera.Proglibs.Dus
{
	/// <summary>
	/// An append-only binary file of records, written whole and flushed, from several threads.
	/// </summary>
	public class DusBinLog
	{
		private FileStream mFile;

		private DusBinLog(FileStream file)
		{
			mFile = file;
		}

		/// <summary>
		/// An existing fileName replaces oldFileName; fileName is then opened new and empty.
		/// </summary>
		public static DusBinLog Create(string fileName, string oldFileName)
		{
			if(File.Exists(fileName))
			{
				File.Move(fileName, oldFileName, true);
			}
			return new DusBinLog(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read));
		}

		public static void GenerateChksumFile(string logFileName, string chksum)
		{
			File.WriteAllText(logFileName + ".chksum", chksum);
		}

		/// <summary>
		/// Appends the record's whole content, from its start.
		/// </summary>
		public void Write(Stream record)
		{
			lock(this)
			{
				record.Position = 0;
				record.CopyTo(mFile);
				mFile.Flush();
			}
		}
	}
}
