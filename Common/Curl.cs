/*
 * Downloads URLs with an external curl executable, with a HttpWebRequest fallback for byte ranges.
 * The ranged overload loops until the target file holds exactly the inclusive range
 * Range[0]..Range[1], retrying curl, then the fallback, then optionally copying a same-sized file
 * whose name carries the same av/p/type prefix. Progress and errors go to NewC.SetLog, tagged with
 * the caller's av, p and type values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Strings;

namespace Common
{
	public static  class Curl
	{
		private static string curlPath;
		/// <summary>
		/// Blocks until curl exits, with no timeout; the Gzip flag adds an extra argument fragment.
		/// </summary>
		public static void DownFile(string Url, string FilePath, bool Gzip = false)
		{
			Process process = new Process();
			process.StartInfo.FileName = curlPath;
			process.StartInfo.Arguments = string.Format(StringTable.Get(222), Gzip ? StringTable.Get(268) : "", EscapeQuotes(FilePath), EscapeQuotes(Url));
			process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			process.Start();
			process.WaitForExit();
			process.Close();
		}

		public static bool DownFile(string Url, string FilePath, long[] Range, int _av, double _p, int _type,  string newCurlPath = "")
		{
			int tries = 0;
			// Example: a DLength of 4 gives 4 × 30 × 1000 = 120,000 ms for each curl run.
			int timeout = PubliConfig.DLength * 30 * 1000;
			Log(string.Format(StringTable.Get(298), timeout / 1000), _av, _p, _type);
			// Timeouts, wrong sizes and exceptions each count as tries, and a single pass can
			// count more than one.
			while (tries <= 100)
			{
				try
				{
					FileInfo fileInfo = new FileInfo(FilePath);
					// The range is inclusive, so 0..1023 needs a file of exactly 1024 bytes.
					if (fileInfo.Exists && fileInfo.Length - 1 == Range[1] - Range[0])
					{
						Log(StringTable.Get(354), _av, _p, _type);
						return true;
					}
					Process process = new Process();
					// A caller-supplied curl path is used only when that file exists.
					process.StartInfo.FileName = File.Exists(newCurlPath) ? newCurlPath : curlPath;
					process.StartInfo.Arguments = string.Format(StringTable.Get(408), new object[]
					{
						EscapeQuotes(FilePath),
						Range[0],
						Range[1],
						EscapeQuotes(Url)
					});
					process.StartInfo.CreateNoWindow = false;
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					Log(string.Format(StringTable.Get(764), process.StartInfo.Arguments), _av, _p, _type);
					if (!process.WaitForExit(timeout))
					{
						Log(string.Format(StringTable.Get(808), tries + 1), _av, _p, _type);
						tries++;
					}
					try
					{
						// Called even after a normal exit; the exception raised for an
						// already-exited process is ignored.
						process.Kill();
					}
					catch
					{
					}
					process.Close();
					fileInfo = new FileInfo(FilePath);
					// A missing file makes Length throw, which the outer catch logs and counts as
					// a try.
					if (fileInfo.Length - 1 != Range[1] - Range[0])
					{
						DownloadRange(Url, Range, FilePath, timeout, _av, _p, _type);
						fileInfo = new FileInfo(FilePath);
						if (fileInfo.Length - 1 != Range[1] - Range[0])
						{
							if (tries >= 3 && PubliConfig.ForcedEnabled)
							{
								// After a successful copy, the loop goes on and the size check at
								// its top returns true on the next pass.
								FileInfo[] files = new FileInfo(FilePath).Directory.GetFiles();
								foreach (FileInfo otherFile in files)
								{
									if (otherFile.Name.StartsWith(string.Format(StringTable.Get(862), _av, _p, _type)) && otherFile.Length - 1 == Range[1] - Range[0])
									{
										try
										{
											fileInfo.Delete();
											otherFile.CopyTo(FilePath);
										}
										catch
										{
											// Raised to the outer catch, which logs it and counts
											// a try.
											throw new Exception(StringTable.Get(888));
										}
									}
								}
							}
							Log(string.Format(StringTable.Get(904), tries + 1), _av, _p, _type);
							tries++;
						}
						else
						{
							return true;
						}
					}
					else
					{
						return true;
					}
				}
				catch (Exception ex)
				{
					Log(string.Format(StringTable.Get(996), ex.ToString(), tries + 1), _av, _p, _type);
					tries++;
				}
			}
			Log(string.Format(StringTable.Get(1058), FilePath), _av, _p, _type);
			return false;
		}

		/// <summary>
		/// Overwrites FilePath with the requested inclusive byte range, copying the response in 1
		/// KB chunks. Errors are only logged, so the caller must check the file size itself.
		/// </summary>
		private static void DownloadRange(string Url, long[] Range, string FilePath, int time, int _av, double _p, int _type)
		{
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
				httpWebRequest.Method = StringTable.Get(1110);
				httpWebRequest.Referer = StringTable.Get(1120);
				httpWebRequest.Accept = StringTable.Get(1170);
				httpWebRequest.ReadWriteTimeout = time;
				httpWebRequest.Headers.Set(StringTable.Get(1176), StringTable.Get(1210));
				httpWebRequest.UserAgent = StringTable.Get(1224);
				httpWebRequest.CookieContainer = new CookieContainer();
				httpWebRequest.AddRange(Range[0], Range[1]);
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					using (Stream responseStream = httpWebResponse.GetResponseStream())
					{
						int bufferSize = 1024;
						byte[] buffer = new byte[bufferSize];
						int read = responseStream.Read(buffer, 0, bufferSize);
						using (FileStream fileStream = new FileStream(FilePath, FileMode.Create))
						{
							while (read > 0)
							{
								fileStream.Write(buffer, 0, read);
								read = responseStream.Read(buffer, 0, bufferSize);
							}
						}
					}
					httpWebRequest.Abort();
				}
			}
			catch (Exception ex)
			{
				Log(string.Format(StringTable.Get(1452), ex.ToString()), _av, _p, _type);
			}
		}

		private static void Log(string str, int _av, double _p, int _type)
		{
			NewC.SetLog(_av, _p, _type, str);
		}

		private static string EscapeQuotes(string value)
		{
			// Percent-encodes double quotes so they cannot end the quoted argument.
			return value == null ? null : value.Replace("\"", "%22");
		}

		static Curl()
		{
			// Cached once per process, so later changes to PubliConfig.CurlPath are not seen here.
			curlPath =  PubliConfig.CurlPath;
		}
	}
}
