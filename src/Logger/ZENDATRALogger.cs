/*
 * Writes debug messages to one text file under the plugin's folder, and only when the instance was
 * created with debug output turned on. A static semaphore makes appending, clearing and reading
 * take turns, so all instances share one file and one lock. Before each append, a file larger than
 * 10 MB is moved to a ".old.txt" backup, which replaces any earlier backup, so only one old copy
 * is kept. The path is resolved once through the engine's file provider and cached. Logging
 * swallows all errors, while clearing and reading return the error message as a string.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Mintsoft.Logger
{
    /// <summary>
    /// Provides lightweight file-based event logging for debug tracing.
    /// Uses async I/O for writing to disk.
    /// </summary>
    public class ZENDATRALogger
    {
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes. The size is checked before each write and must be
        /// strictly larger than this, so the file can grow past the limit by one message.
        /// </summary>
        private const long MAX_FILE_SIZE_BYTES = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// Static, so every logger instance shares it. An initial count of 1 makes it work as a
        /// mutex that can be held across awaits.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new(1, 1);

        private readonly bool _showDebugInfo;
        /// <summary>
        /// Static cache shared by all instances; it is set on first use and never reset.
        /// </summary>
        private static string? _logFileName;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        // --- Path helpers --------------------------------------------------

        private static string GetLogFileName()
        {
            // Resolved lazily on first call rather than in the constructor; later calls reuse the
            // cached path.
            if (_logFileName == null)
            {
                // Replace removes every occurrence of "MelveVo.", not only a leading one.
                var folderName = PluginLog.PluginFolderName.Replace("MelveVo.", "");
                // Falls back to a fixed folder when nothing is left after the prefix is stripped.
                if (folderName.Length == 0)
                    folderName = "NopCommerce";

                _logFileName = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>()
                    .MapPath($"/Plugins/{folderName}/Logs.txt");
            }
            return _logFileName;
        }

        private static string GetBackupLogFileName()
        {
            // For example, ".../Logs.txt" becomes ".../Logs.old.txt".
            return Path.ChangeExtension(GetLogFileName(), ".old.txt");
        }

        // --- Public API ----------------------------------------------------

        /// <summary>
        /// Appends a timestamped message to the plugin log file.
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                // Checked before taking the lock, so a disabled logger never waits or touches the
                // disk.
                if (!_showDebugInfo) 
                    return;

                // Puts a local-time header line first, for example "# 2024-01-31-13-05-09", then
                // the message on the next line.
                message = $"# {DateTime.Now:yyyy-MM-dd-HH-mm-ss} {Environment.NewLine}{message}";                
                await _lock.WaitAsync();
                try
                {
                    var fileInfo = new FileInfo(GetLogFileName());
                    // Overwrite is true, so any earlier backup is replaced. The append below then
                    // starts a new file.
                    if (fileInfo.Exists && fileInfo.Length > MAX_FILE_SIZE_BYTES)
                        File.Move(fileInfo.FullName, GetBackupLogFileName(), true);

                    // Append creates the file if it is missing. The share flags let other handles
                    // read, write or delete it while this one is open.
                    using var fs = new FileStream(
                        fileInfo.FullName,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    using var sw = new StreamWriter(fs);
                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    // Released in finally, so a failed write cannot leave later callers waiting.
                    _lock.Release();
                }
            }
            catch
            {
                // Swallow all exceptions so life is easier, without this your system may be impacted with an unhandled error
            }
        }

        /// <summary>
        /// Deletes both the primary log file and the backup.
        /// </summary>
        public async Task<string> ClearLogFileAsync()
        {
            // Uses the same lock as logging, so deleting cannot overlap a rotation or an append.
            await _lock.WaitAsync();
            try
            {
                foreach (var path in new[] { GetLogFileName(), GetBackupLogFileName() })
                    if (File.Exists(path))
                        File.Delete(path);

                // An empty string means success; any other value is the exception message.
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetFileName() => Path.GetFileName(GetLogFileName());

        public string GetLogFilePath() => GetLogFileName();

        /// <summary>
        /// Reads the log file bytes asynchronously, safe to run concurrently with writers.
        /// </summary>
        public async Task<(byte[]? data, string error)> ReadAllBytesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                var filePath = GetLogFileName();
                // A missing file gives null data with an empty error, which callers can tell apart
                // from a failure (null data with a message).
                if (!File.Exists(filePath))
                    return (null, string.Empty);

                using var fs = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var ms = new MemoryStream();
                // Reads the whole file into memory, which can be about 10 MB plus the last
                // message.
                await fs.CopyToAsync(ms);
                return (ms.ToArray(), string.Empty);
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
