// Stand-in for Java.IO.File and FileInputStream (with its channel): real file reads over System.IO.
using System.IO;

namespace Java.IO
{
	public class File
	{
		internal readonly string Path;

		public File(string path)
		{
			Path = path;
		}

		public bool Exists()
		{
			return System.IO.File.Exists(Path) || Directory.Exists(Path);
		}
	}

	public class FileInputStream
	{
		private readonly FileStream stream;

		public FileInputStream(File file)
		{
			stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			Channel = new FileChannel(stream);
		}

		public FileChannel Channel { get; }

		/// <summary>
		/// Fills the buffer as far as the file goes; -1 at the end of the file.
		/// </summary>
		public int Read(byte[] buffer)
		{
			int count = 0, read;
			while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
			{
				count += read;
			}
			return count == 0 && buffer.Length > 0 ? -1 : count;
		}

		public void Close()
		{
			stream.Dispose();
		}
	}

	public class FileChannel
	{
		private readonly FileStream stream;

		internal FileChannel(FileStream stream)
		{
			this.stream = stream;
		}

		public FileChannel Position(long newPosition)
		{
			stream.Position = newPosition;
			return this;
		}
	}
}
