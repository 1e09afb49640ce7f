/*
 * Runs a private, randomly named copy of the configured ffmpeg executable in a hidden window,
 * either to merge files listed in a temporary text file or to extract audio from one file. Each
 * run waits for a time limit scaled by input size. On timeout, the copy is killed by its unique
 * process name, its temporary files are removed, and the run is retried, up to three times.
 * Success means ffmpeg exited with code 0. Any exception makes the method return false rather than
 * throw.
 */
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
			// The random number makes the copy's process name unique, so killing it by name leaves
			// other ffmpeg instances alone.
			string ffmpegCopy = PubliConfig.TempDir + StringTable.Get(50) + new Random().NextDouble().ToString() + StringTable.Get(70);
			string listPath = "";
			try
			{
				int timeout = 60000;
				// Example: a length of 150,000,000 is above 114,572,800 but not above 214,572,800,
				// so ffmpeg gets 150,000 ms.
				if (FileLength > 214572800)
				{
					timeout = 300000;
				}
				else if (FileLength > 114572800)
				{
					timeout = 150000;
				}
				else
				{
					timeout = 100000;
				}
				int tries = 0;
				Process process;
				while (true)
				{
					listPath = PubliConfig.TempDir + StringTable.Get(82) + new Random().NextDouble().ToString();
					if (!Directory.Exists(new FileInfo(listPath).DirectoryName))
					{
						Directory.CreateDirectory(new FileInfo(listPath).DirectoryName);
					}
					// The list text in Files is written to disk because ffmpeg receives the list's
					// path, not the text, through the argument format.
					File.WriteAllText(listPath, Files);
					process = new Process();
					File.Copy(PubliConfig.FFMPEGFilePath, ffmpegCopy);
					Thread.Sleep(1000);
					process.StartInfo.FileName = ffmpegCopy;
					process.StartInfo.ErrorDialog = false;
					process.StartInfo.Arguments = string.Format(StringTable.Get(88), listPath, StripQuotes(ToFilesPath));
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.CreateNoWindow = false;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					if (process.WaitForExit(timeout))
					{
						break;
					}
					// Each retry waits 600 ms longer than the last.
					timeout += 600;
					// Strips the suffix that was appended when the copy's name was built, so the
					// name matches what the process lookup compares against.
					KillProcessByName(ffmpegCopy.Replace(StringTable.Get(70), ""));
					try
					{
						File.Delete(ffmpegCopy);
						File.Delete(listPath);
					}
					catch
					{
					}
					// The third timeout ends the method with false.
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
					// Cleans up on every exit path, including success and exceptions, and ignores
					// deletion errors.
					if (File.Exists(ffmpegCopy))
					{
						File.Delete(ffmpegCopy);
					}
					if (File.Exists(listPath))
					{
						File.Delete(listPath);
					}
				}
				catch
				{
				}
			}
		}

		public static bool GetAudio(string FilesPath, string ToFilesPath, long Mp4FileLength)
		{
			int timeout = 0;
			if (Mp4FileLength > 214572800)
			{
				timeout = 300000;
			}
			else if (Mp4FileLength > 114572800)
			{
				timeout = 150000;
			}
			else
			{
				timeout = 100000;
			}
			try
			{
				int tries = 0;
				Process process;
				string ffmpegCopy;
				while (true)
				{
					process = new Process();
					// The audio path uses its own name prefix but the same random-copy scheme as
					// MergeFiles.
					ffmpegCopy = PubliConfig.TempDir + StringTable.Get(164) + new Random().NextDouble().ToString() + StringTable.Get(70);
					File.Copy(PubliConfig.FFMPEGFilePath, ffmpegCopy);
					Thread.Sleep(1000);
					process.StartInfo.FileName = ffmpegCopy;
					process.StartInfo.Arguments = string.Format(StringTable.Get(182), StripQuotes(FilesPath), StripQuotes(ToFilesPath));
					process.StartInfo.ErrorDialog = false;
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.CreateNoWindow = false;
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.Start();
					if (process.WaitForExit(timeout))
					{
						break;
					}
					timeout += 600;
					KillProcessByName(ffmpegCopy.Replace(StringTable.Get(70), ""));
					try
					{
						File.Delete(ffmpegCopy);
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
					File.Delete(ffmpegCopy);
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
				// Path.GetFileName drops the directory, because processes are looked up by bare
				// name; every matching process is killed.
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
			// Removes double quotes so a path cannot end the quoted argument it is placed in; null
			// passes through.
			return value == null ? null : value.Replace("\"", "");
		}
	}
}
