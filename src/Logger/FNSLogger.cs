/*
 * Appends time-stamped lines to one log file under App_Data and lets callers read that file back
 * or delete it. The path is mapped anew and the file provider is resolved from the engine on every
 * call, so nothing is held between calls. Only writing depends on the debug flag given to the
 * constructor.
 */
using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Logger
{
    /// <summary>
    /// Debug log of the plugin: a file under the store's App_Data, written when showDebugInfo is on
    /// </summary>
    public class FNSLogger
    {
        private const string LOG_FILE_PATH = "~/App_Data/MelveVo.TrackingCodeManager.log";

        private readonly bool _showDebugInfo;

        public FNSLogger(bool showDebugInfo)
        {
            _showDebugInfo = showDebugInfo;
        }

        private static INopFileProvider FileProvider => EngineContext.Current.Resolve<INopFileProvider>();

        public string GetLogFilePath()
        {
            return FileProvider.MapPath(LOG_FILE_PATH);
        }

        public async Task LogMessageAsync(string message)
        {
            if (!_showDebugInfo)
                return;

            var path = GetLogFilePath();
            FileProvider.CreateDirectory(FileProvider.GetDirectoryName(path));
            await FileProvider.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}", Encoding.UTF8);
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();
            // Gives null, not an empty array, when nothing has been logged since the last clear.
            return FileProvider.FileExists(path) ? await FileProvider.ReadAllBytesAsync(path) : null;
        }

        public void ClearLogFile()
        {
            FileProvider.DeleteFile(GetLogFilePath());
        }
    }
}
