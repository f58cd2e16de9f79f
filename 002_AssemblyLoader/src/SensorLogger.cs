/*
 * Writes a per-session debug text log, and only when a registry flag enabling it is true.
 * OpenLogFile reads that flag once into a static cache shared by every instance, then creates a
 * new file under the session's log folder. LogSensorData and LogRawData append timestamped ASCII
 * previews of byte buffers. CloseLogFile releases the file. Callers must open before logging,
 * because both log methods do nothing while no writer exists. Every failure is swallowed, so
 * logging never throws to the caller.
 */
using EDNLibrary;
using SemParserLibrary;
using System;
using System.IO;
using System.Text;

namespace AssemblyLoader {
    public sealed class SensorLogger {
        private StreamWriter logWriter;

        private ClientSession session;

        /// <summary>
        /// A null value means the flag has not been read yet. If the registry read throws, the
        /// value stays null, so no log is written and the next OpenLogFile tries the read again.
        /// </summary>
        private static bool? debugLogEnabled = null;

        public SensorLogger(ClientSession clientSession) {
            if (clientSession == null) {
                throw new ArgumentNullException("clientSession");
            }
            session = clientSession;
        }

        public void OpenLogFile() {
            // Calling this while a file is already open does nothing. Opening again after
            // CloseLogFile starts a new file, because each name gets a fresh GUID.
            if (logWriter == null) {
                try {
                    if (!debugLogEnabled.HasValue) {
                        RegistryHelper registryHelper = new RegistryHelper(Globals.CONFIGURATION_HOST_REGISTRY_KEY);
                        debugLogEnabled = registryHelper.GetBoolean("DebugLogEnabled", false);
                    }
                } catch {
                }
                if (debugLogEnabled.HasValue && debugLogEnabled.Value) {
                    try {
                        string text = EDNController.DefaultConfigurationPath;
                        text = text + "\\Logs\\" + session.ToString();
                        if (!Directory.Exists(text)) {
                            Directory.CreateDirectory(text);
                        }
                        // The path is DefaultConfigurationPath\Logs\<session
                        // text>\<guid>_DebugLog.txt. FileShare.Read lets other processes read the
                        // file while it is being written.
                        FileStream stream = new FileStream(text + "\\" + Guid.NewGuid().ToString() + "_DebugLog.txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                        logWriter = new StreamWriter(stream);
                        logWriter.WriteLine("START: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " Calling Process: " + SemDevice.CallStack + " ");
                        logWriter.Flush();
                    } catch {
                    }
                }
            }
        }

        public void LogSensorData(SensorInfo sensor, byte[] buffer, int offset, int count) {
            try {
                if (logWriter != null) {
                    // Only the first 128 bytes are decoded. For example, a count of 300 writes 128
                    // characters followed by "...", while a count of 100 writes all 100 characters
                    // with no marker.
                    string text = Encoding.ASCII.GetString(buffer, offset, Math.Min(128, count));
                    if (count > 128) {
                        text += "...";
                    }
                    logWriter.WriteLine("START: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " (" + sensor.SensorId + "): " + text);
                    // Flushing after each line keeps the file current even if the writer is never
                    // closed.
                    logWriter.Flush();
                }
            } catch {
            }
        }

        public void CloseLogFile() {
            try {
                if (logWriter != null) {
                    logWriter.Close();
                }
            } catch {
            }
            // The field is cleared even if Close throws, so a later OpenLogFile still creates a
            // new file.
            logWriter = null;
        }

        /// <summary>
        /// This uses the same 128-byte preview and format as LogSensorData, but the label is the
        /// caller's source string instead of a sensor id.
        /// </summary>
        public void LogRawData(string source, byte[] buffer, int offset, int count) {
            try {
                if (logWriter != null) {
                    string text = Encoding.ASCII.GetString(buffer, offset, Math.Min(128, count));
                    if (count > 128) {
                        text += "...";
                    }
                    logWriter.WriteLine("START: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " (" + source + "): " + text);
                    logWriter.Flush();
                }
            } catch {
            }
        }
    }
}
