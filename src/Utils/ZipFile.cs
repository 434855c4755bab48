using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace WebSafetyAnalyser.Utils
{
	/// <summary>
	/// Compacta ficheiros num zip.
	/// </summary>
	public static class ZipFile
	{
		/// <summary>
		/// Cria zipfilename com cada ficheiro pelo seu nome; false se não o conseguiu criar.
		/// </summary>
		public static bool zip(String zipfilename, List<String> files)
		{
			try {
				using (ZipArchive archive = System.IO.Compression.ZipFile.Open(zipfilename, ZipArchiveMode.Create)) {
					foreach (String f in files) {
						archive.CreateEntryFromFile(f, Path.GetFileName(f));
					}
				}
				return true;
			}
			catch (Exception) {
				return false;
			}
		}
	}
}
