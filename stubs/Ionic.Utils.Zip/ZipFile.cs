// Shim for Ionic.Utils.Zip, the old namespace of DotNetZip: the names the programs use, handed on
// to the DotNetZip package (Ionic.Zip), which does the zip work.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ionic.Utils.Zip
{
	public class ZipEntry
	{
		internal Ionic.Zip.ZipEntry Entry;

		public string FileName
		{
			get { return Entry.FileName; }
		}
	}

	public class ZipFile : IEnumerable<ZipEntry>, IDisposable
	{
		private Ionic.Zip.ZipFile zip;

		public static ZipFile Read(string fileName)
		{
			ZipFile file = new ZipFile();
			file.zip = Ionic.Zip.ZipFile.Read(fileName);
			return file;
		}

		public void ExtractAll(string path, bool overwrite)
		{
			zip.ExtractAll(path, overwrite ? Ionic.Zip.ExtractExistingFileAction.OverwriteSilently : Ionic.Zip.ExtractExistingFileAction.Throw);
		}

		public IEnumerator<ZipEntry> GetEnumerator()
		{
			foreach (Ionic.Zip.ZipEntry entry in zip)
			{
				yield return new ZipEntry { Entry = entry };
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose()
		{
			zip.Dispose();
		}
	}
}
