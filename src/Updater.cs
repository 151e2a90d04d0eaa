/*
 * Brings a game folder in line with a remote JSON manifest that maps relative paths to CRC hex
 * strings. Run fetches the manifest and hashes each listed file through LocalCrc, which can reuse
 * a tab-separated cache kept in Dir. Each mismatch goes to Download, which streams the file to a
 * side file, computes its CRC on the way and replaces the local copy only on a match. Progress
 * receives text and a percentage, or -1 when none is known. On success the manifest entries are
 * also saved as JSON under the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Text;

// O mesmo algoritmo do zlib: devolve o CRC de um arquivo.
internal static class Crc
{
	/// <summary>
	/// Built once on type load; entry i is byte value i run through eight shift-and-conditional-XOR
	/// steps, so Update handles a whole byte per lookup.
	/// </summary>
	private static readonly uint[] T = Make();

	private static uint[] Make()
	{
		uint[] t = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint c = i;
			for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
			t[i] = c;
		}
		return t;
	}
	/// <summary>
	/// Inverts on entry and exit so calls chain: starting from 0 and feeding a file in several
	/// chunks gives the same value as one pass. Only the first len bytes of b are read.
	/// </summary>
	public static uint Update(uint crc, byte[] b, int len)
	{
		uint c = ~crc;
		for (int i = 0; i < len; i++) c = T[(c ^ b[i]) & 0xff] ^ (c >> 8);
		return ~c;
	}
	public static string OfFile(string path)
	{
		uint crc = 0;
		byte[] buf = new byte[1 << 20];
		using (FileStream f = File.OpenRead(path))
		{
			int n;
			while ((n = f.Read(buf, 0, buf.Length)) > 0) crc = Update(crc, buf, n);
		}
		// Lowercase hex with no leading zeros, so 0x0000abcd becomes "abcd"; manifest checksums
		// are compared as strings against this exact form.
		return crc.ToString("x");
	}
}

// Baixa o que o manifesto manda.
internal class Updater
{
	public string Exe = Cfg.ExeName;
	public readonly string Dir;
	public Action<string, int> Progress = delegate { };
	public string Error = "";
	public string Version = "";
	public int Downloaded, Repaired;
	// Liga a gravacao da memoria de hash do cliente.
	public bool WriteMemory = true;

	// GET curto, por DownloadString, pra ler o manifesto.
	public static string Get(string url)
	{
		using (WebClient c = new WebClient())
		{
			c.Encoding = Encoding.UTF8;
			c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
			return c.DownloadString(url);
		}
	}

	// Escapa cada segmento do caminho.
	static string UrlPath(string rel)
	{
		string[] segs = rel.Split('/');
		// Escaping segments one by one keeps the '/' separators literal while spaces and reserved
		// characters inside names get encoded.
		for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
		return string.Join("/", segs);
	}

	public Updater(string dir) { Dir = dir; }

	// Cache de CRC: chave tamanho + data de modificacao. So arquivo grande
	// pula o hash.

	string CachePath { get { return Path.Combine(Dir, "launcher-cache.txt"); } }

	/// <summary>
	/// Returns an empty map when the file is missing or unreadable; lines without exactly four
	/// tab-separated fields are skipped. Values are crc, size and write ticks.
	/// </summary>
	Dictionary<string, string[]> LoadCache()
	{
		var c = new Dictionary<string, string[]>();
		try
		{
			foreach (string line in File.ReadAllLines(CachePath))
			{
				string[] v = line.Split('\t');
				if (v.Length == 4) c[v[0]] = new string[] { v[1], v[2], v[3] };
			}
		}
		catch { }
		return c;
	}

	void SaveCache(Dictionary<string, string[]> c)
	{
		StringBuilder sb = new StringBuilder();
		foreach (var kv in c) sb.Append(kv.Key).Append('\t').Append(kv.Value[0]).Append('\t')
				.Append(kv.Value[1]).Append('\t').Append(kv.Value[2]).Append('\n');
		try { File.WriteAllText(CachePath, sb.ToString()); }
		catch { }
	}

	string LocalCrc(string rel, string full, Dictionary<string, string[]> cache)
	{
		// The empty string differs from any non-empty manifest checksum, so a missing file gets
		// queued for download.
		if (!File.Exists(full)) return "";
		FileInfo fi = new FileInfo(full);
		string sz = fi.Length.ToString(), mt = fi.LastWriteTimeUtc.Ticks.ToString();
		// Only files of Cfg.SmallFile (2 MiB) or more may reuse a cached CRC; smaller ones are always
		// rehashed. A hit needs both the size and the UTC write ticks to match the cached entry.
		if (fi.Length >= Cfg.SmallFile)
		{
			string[] e;
			if (cache.TryGetValue(rel, out e) && e[1] == sz && e[2] == mt) return e[0];
		}
		string crc = Crc.OfFile(full);
		cache[rel] = new string[] { crc, sz, mt };
		return crc;
	}

	void Download(string rel, string full, string want, int i, int total)
	{
		// A failed check deletes this side file and throws, leaving any existing file at full
		// untouched.
		string tmp = full + ".baixando";
		Directory.CreateDirectory(Path.GetDirectoryName(full));
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://updates.example/client/files/" + UrlPath(rel));
		req.Timeout = 60000;
		req.ReadWriteTimeout = 120000;
		using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
		using (Stream src = resp.GetResponseStream())
		using (FileStream dst = File.Create(tmp))
		{
			long length = resp.ContentLength;
			long done = 0;
			byte[] buf = new byte[1 << 16];
			int n;
			uint got = 0;
			// MinValue makes the first chunk report at once; later reports come at most about
			// every 200 ms.
			DateTime last = DateTime.MinValue;
			while ((n = src.Read(buf, 0, buf.Length)) > 0)
			{
				dst.Write(buf, 0, n);
				got = Crc.Update(got, buf, n);
				done += n;
				if ((DateTime.Now - last).TotalMilliseconds > 200)
				{
					last = DateTime.Now;
					string soFar = length > (1 << 20) ? string.Format(" ({0:0.0} de {1:0.0} MB)", done / 1048576.0, length / 1048576.0) : "";
					// ContentLength is -1 when the server sends none, giving percent -1; otherwise
					// 3 MiB done of 12 MiB reports 25.
					Progress(string.Format("Baixando {0} de {1}: {2}{3}", i, total, Path.GetFileName(rel), soFar), length > 0 ? (int)(done * 100 / length) : -1);
				}
			}
			dst.Close();
			if (got.ToString("x") != want)
			{
				File.Delete(tmp);
				throw new Exception("o arquivo " + rel + " chegou diferente do esperado");
			}
		}
		if (File.Exists(full)) File.Delete(full);
		File.Move(tmp, full);
	}

	static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

	public bool Run()
	{
		Downloaded = Repaired = 0;
		try
		{
			Progress("Procurando atualizações...", -1);
			Dictionary<string, object> m = Json.Deserialize<Dictionary<string, object>>(Get("https://updates.example/client/manifest.json"));
			Dictionary<string, object> raw = (Dictionary<string, object>)m["files"];
			Dictionary<string, string> want = new Dictionary<string, string>();
			// Values go through Convert.ToString so they compare as strings against LocalCrc
			// output.
			foreach (var kv in raw) want[kv.Key] = Convert.ToString(kv.Value);
			if (m.ContainsKey("binary") && m["binary"] is Dictionary<string, object>)
			{
				Dictionary<string, object> b = (Dictionary<string, object>)m["binary"];
				Exe = Convert.ToString(b["file"]);
				// O exe tambem entra na conferencia.
				want[Exe] = Convert.ToString(b["checksum"]);
			}
			// Format {0:0} rounds to a whole number, so 3.7 gives "4".
			Version = m.ContainsKey("version") ? string.Format("{0:0}", Convert.ToDouble(m["version"])) : "0";

			var cache = LoadCache();
			List<string> precisa = new List<string>();
			int n = 0;
			foreach (var kv in want)
			{
				n++;
				// Such entries are neither hashed nor downloaded.
				if (kv.Key.Contains("..") || Path.IsPathRooted(kv.Key)) continue;
				// With 120 entries, n = 50 reports 41% and n = 100 reports 83%.
				if (n % 50 == 0) Progress(string.Format("Conferindo os arquivos do jogo ({0} de {1})...", n, want.Count), n * 100 / want.Count);
				// Keys keep '/' for the cache and URL; only the local path gets '\'.
				string full = Path.Combine(Dir, kv.Key.Replace('/', '\\'));
				if (LocalCrc(kv.Key, full, cache) != kv.Value) precisa.Add(kv.Key);
			}
			SaveCache(cache);

			for (int i = 0; i < precisa.Count; i++)
			{
				string rel = precisa[i];
				string full = Path.Combine(Dir, rel.Replace('/', '\\'));
				if (File.Exists(full)) Repaired++;
				Download(rel, full, want[rel], i + 1, precisa.Count);
				FileInfo fi = new FileInfo(full);
				// Storing the expected CRC with the new size and ticks lets a large file skip
				// rehashing next run.
				cache[rel] = new string[] { want[rel], fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString() };
				Downloaded++;
				// Saves after the 1st, 21st, 41st download, so a later failure, which ends Run
				// through the catch with Error set, keeps earlier cache entries.
				if (i % 20 == 0) SaveCache(cache);
			}
			SaveCache(cache);
			// Reached only when every download succeeded.
			if (WriteMemory) WriteClientMemory(want, Version);
			return true;
		}
		catch (Exception e)
		{
			Error = e.Message;
			return false;
		}
	}

	// Memoria de hash do cliente: grava o que veio no manifesto, menos o
	// exe, junto com a versao.
	void WriteClientMemory(Dictionary<string, string> want, string version)
	{
		try
		{
			// Failures creating the folder or writing the file are swallowed and do not change
			// Run's result.
			string memDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "otcr", "otclient", "otclient");
			Directory.CreateDirectory(memDir);
			Dictionary<string, object> mem = new Dictionary<string, object>();
			foreach (var kv in want) if (kv.Key != Exe) mem[kv.Key] = kv.Value;
			mem["__version"] = version;
			File.WriteAllText(Path.Combine(memDir, "ote_updater.json"), Json.Serialize(mem));
		}
		catch { }
	}
}
