/*
 * Appends one UTF-8 line per call to a single log file, holding a UTC timestamp, the assembly
 * version, the phase and, for an error, only its type name and HResult. The file is emptied
 * whenever the next line would push it past MaxLogBytes. Any failure returns null instead of the
 * log path.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Resources;

namespace Updates;

internal sealed class DiagnosticLogWriter {
	string logRoot;
	internal const int MaxLogBytes = 65536;

	public DiagnosticLogWriter(string logDirectory = null){logRoot=logDirectory;}

	internal string WriteEntry(string phase, Exception error=null){
		try {
			string version=typeof(DiagnosticLogWriter).Assembly.GetName().Version?.ToString()??StringTable.CachedString496();
			string detail=error==null?StringTable.StringAt37():StringTable.CachedString497()+error.GetType().FullName+StringTable.CachedString498()+error.HResult.ToString(StringTable.CachedString499());
			byte[] bytes=Encoding.UTF8.GetBytes($"{DateTimeOffset.UtcNow.ToString(StringTable.CachedString500())}{StringTable.CachedString501()}{version}{StringTable.CachedString502()}{phase}{detail}{StringTable.StringAt153()}");
			// A line that alone exceeds the cap is dropped, since emptying the file could not make
			// room for it.
			if(bytes.Length>MaxLogBytes) return null;string directory=logRoot??Path.Combine(SkinStorage.DefaultRoot,StringTable.StringAt125()),path=Path.Combine(directory,StringTable.CachedString503());
			lock(writeLock){Directory.CreateDirectory(directory);using var stream=new FileStream(path,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Read);if(stream.Length+bytes.Length>MaxLogBytes) stream.SetLength(0);stream.Seek(0,SeekOrigin.End);stream.Write(bytes);}
			return path;
		} catch { return null; }
	}

	/// <summary>
	/// Static, so every instance in the process serializes its writes on one lock.
	/// </summary>
	static readonly object writeLock=new object();
}
