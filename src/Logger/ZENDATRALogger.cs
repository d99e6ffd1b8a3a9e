/*
 * Appends timestamped messages to one log file under App_Data only when debug output is enabled,
 * and lets callers clear it, get its path or read it whole. One static semaphore serializes every
 * file operation across all instances, and the path is resolved once and cached in a static field.
 * Write and clear failures are swallowed.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.FattureInCloud.Logger;

public class ZENDATRALogger(bool showDebugInfo = false)
{
	private const long MaxLogFileSizeBytes = 10 * 1024 * 1024;
	private static readonly SemaphoreSlim _logFileLock = new(1, 1);
	private readonly bool _showDebugInfo = showDebugInfo;
	private static string _logFilePath;

	private static string ResolveLogFilePath()
	{
		if (_logFilePath == null)
		{
			var safeName = PluginLog.SystemName.Replace(".", "_");
			if (safeName.Length == 0) safeName = "default";
			_logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/App_Data/zendatra_{safeName}.log");
		}
		return _logFilePath;
	}

	public async Task LogMessageAsync(string message)
	{
		try
		{
			// Disabled loggers return here, before taking the lock or touching the file.
			if (!_showDebugInfo) return;
			message = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss}{Environment.NewLine}{message}";

			await _logFileLock.WaitAsync();
			try
			{
				var file = new FileInfo(ResolveLogFilePath());
				// Above 10 MiB (10,485,760 bytes) the file is deleted, so this write starts a
				// fresh file instead of rotating.
				if (file.Exists && file.Length > MaxLogFileSizeBytes)
				{
					file.Delete();
				}

				using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
				using var sw = new StreamWriter(fs);
				await sw.WriteLineAsync(message);
			}
			finally
			{
				_logFileLock.Release();
			}
		}
		catch
		{
			// silently fail if we cannot write to log
		}
	}

	public void ClearLogFile()
	{
		_logFileLock.Wait();
		try
		{
			var file = new FileInfo(ResolveLogFilePath());
			if (file.Exists)
			{
				file.Delete();
			}
		}
		catch
		{
			// silently fail
		}
		finally
		{
			_logFileLock.Release();
		}
	}

	public string GetLogFilePath()
	{
		return ResolveLogFilePath();
	}

	public async Task<byte[]> ReadAllBytesAsync()
	{
		await _logFileLock.WaitAsync();
		try
		{
			var path = ResolveLogFilePath();
			// Callers get null, not an empty array, when no log exists or reading fails.
			if (!File.Exists(path))
				return null;
			return await File.ReadAllBytesAsync(path);
		}
		catch
		{
			return null;
		}
		finally
		{
			_logFileLock.Release();
		}
	}
}
