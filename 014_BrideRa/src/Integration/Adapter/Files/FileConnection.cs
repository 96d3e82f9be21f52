using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;

namespace BrideRa.Integration.Adapter.Files
{
	/// <summary>
	/// The connection to the files of a folder on this machine (FilePath): the files named by FileName (a name or a pattern,
	/// all files of the FileType when empty), each a table whose first line names its columns (CSV). An uploaded file
	/// (Protocol upload) is read from the tenant's local copy folder, LocalFilePath Input/TenantID.
	/// </summary>
	public class FileConnection : FileConnectionBase, IAdapter
	{
		private readonly FileAdapterConnectionDef _connectionDef;

		public FileConnection(FileAdapterConnectionDef connectionDef)
		{
			_connectionDef = connectionDef;
		}

		public string Folder => !string.Equals(_connectionDef.Protocol, "upload", StringComparison.OrdinalIgnoreCase) ? _connectionDef.FilePath
			: string.IsNullOrEmpty(_connectionDef.LocalFilePath) ? null : Path.Combine(_connectionDef.LocalFilePath, "Input", _connectionDef.TenantID ?? string.Empty);

		private string Pattern => string.IsNullOrEmpty(_connectionDef.FileName)
			? "*." + (string.IsNullOrEmpty(_connectionDef.FileType) ? "csv" : _connectionDef.FileType)
			: Path.GetFileName(_connectionDef.FileName);

		public void Connect()
		{
			if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder))
			{
				throw new DirectoryNotFoundException("The folder '" + Folder + "' does not exist.");
			}

			if (!GetFileNames().Any())
			{
				throw new FileNotFoundException("The folder '" + Folder + "' has no file " + Pattern + ".");
			}
		}

		public IEnumerable<string> GetFileNames()
		{
			return Directory.GetFiles(Folder, Pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>The lines of a file of the folder, the first one its header.</summary>
		public List<List<string>> ReadLines(string fileName)
		{
			var path = Path.Combine(Folder, Path.GetFileName(fileName ?? string.Empty));
			if (!File.Exists(path))
			{
				throw new FileNotFoundException("The folder '" + Folder + "' has no file " + fileName + ".");
			}

			return ReadCsv(File.ReadAllText(path).TrimStart('\uFEFF'));
		}

		/// <summary>Lines of a CSV text: commas, double-quoted fields with doubled quotes, CRLF or LF; blank lines skipped.</summary>
		private static List<List<string>> ReadCsv(string text)
		{
			var lines = new List<List<string>>();
			var line = new List<string>();
			var field = new StringBuilder();
			var quoted = false;
			for (var i = 0; i <= text.Length; i++)
			{
				var ch = i < text.Length ? text[i] : '\n';
				if (quoted && ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
				{
					field.Append('"');
					i++;
				}
				else if (ch == '"')
				{
					quoted = !quoted;
				}
				else if (!quoted && ch == ',')
				{
					line.Add(field.ToString());
					field.Clear();
				}
				else if (!quoted && (ch == '\n' || ch == '\r'))
				{
					line.Add(field.ToString());
					field.Clear();
					if (line.Any(f => f.Length > 0))
					{
						lines.Add(line);
					}

					line = new List<string>();
				}
				else
				{
					field.Append(ch);
				}
			}

			return lines;
		}
	}
}
