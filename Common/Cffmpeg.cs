using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Strings;

namespace Common
{
	public static  class Cffmpeg
	{
		public static bool MergeFiles(string Files, string ToFilesPath, long FileLength)
		{
			string text = PubliConfig.TempDir + StringTable.Get(50) + new Random().NextDouble().ToString() + StringTable.Get(70);
			string text2 = "";
			try
			{
				int num = 60000;
				if (FileLength > 214572800)
				{
					num = 300000;
				}
				else if (FileLength > 114572800)
				{
					num = 150000;
				}
				else
				{
					num = 100000;
				}
				int tries = 0;
				Process process;
				while (true)
				{
					text2 = PubliConfig.TempDir + StringTable.Get(82) + new Random().NextDouble().ToString();
					if (!Directory.Exists(new FileInfo(text2).DirectoryName))
					{
						Directory.CreateDirectory(new FileInfo(text2).DirectoryName);
					}
					File.WriteAllText(text2, Files);
					process = new Process();
					File.Copy(PubliConfig.FFMPEGFilePath, text);
					Thread.Sleep(1000);
					process.StartInfo.FileName = text;
					process.StartInfo.ErrorDialog = false;
					process.StartInfo.Arguments = string.Format(StringTable.Get(88), text2, StripQuotes(ToFilesPath));
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.CreateNoWindow = false;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					if (process.WaitForExit(num))
					{
						break;
					}
					num += 600;
					KillProcessByName(text.Replace(StringTable.Get(70), ""));
					try
					{
						File.Delete(text);
						File.Delete(text2);
					}
					catch
					{
					}
					if (++tries >= 3)
					{
						return false;
					}
				}
				int exitCode = process.ExitCode;
				process.Close();
				return exitCode == 0;
			}
			catch
			{
				return false;
			}
			finally
			{
				try
				{
					if (File.Exists(text))
					{
						File.Delete(text);
					}
					if (File.Exists(text2))
					{
						File.Delete(text2);
					}
				}
				catch
				{
				}
			}
		}

		public static bool GetAudio(string FilesPath, string ToFilesPath, long Mp4FileLength)
		{
			int num = 0;
			if (Mp4FileLength > 214572800)
			{
				num = 300000;
			}
			else if (Mp4FileLength > 114572800)
			{
				num = 150000;
			}
			else
			{
				num = 100000;
			}
			try
			{
				int tries = 0;
				Process process;
				string text;
				while (true)
				{
					process = new Process();
					text = PubliConfig.TempDir + StringTable.Get(164) + new Random().NextDouble().ToString() + StringTable.Get(70);
					File.Copy(PubliConfig.FFMPEGFilePath, text);
					Thread.Sleep(1000);
					process.StartInfo.FileName = text;
					process.StartInfo.Arguments = string.Format(StringTable.Get(182), StripQuotes(FilesPath), StripQuotes(ToFilesPath));
					process.StartInfo.ErrorDialog = false;
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.CreateNoWindow = false;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					if (process.WaitForExit(num))
					{
						break;
					}
					num += 600;
					KillProcessByName(text.Replace(StringTable.Get(70), ""));
					try
					{
						File.Delete(text);
					}
					catch
					{
					}
					if (++tries >= 3)
					{
						return false;
					}
				}
				int exitCode = process.ExitCode;
				process.Close();
				try
				{
					File.Delete(text);
				}
				catch
				{
				}
				return exitCode == 0;
			}
			catch
			{
				return false;
			}
		}

		private static bool KillProcessByName(string strKill)
		{
			try
			{
				Process[] processesByName = Process.GetProcessesByName(Path.GetFileName(strKill));
				foreach (Process process in processesByName)
				{
					process.Kill();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		private static string StripQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "");
		}
	}
}
