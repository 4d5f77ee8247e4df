/*
 * Runs the external core executable as a hidden child process pointed at the saved config file. It
 * stops the core by first asking it to quit over its local control port and then killing it if it
 * is still alive. Only one process is tracked, and Start stops any previous one first, so calling
 * it again acts as a restart. EncodeQr and FindCore are static helpers that use the same
 * executable independently of any running instance.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WebProxy.Client
{
    public sealed class CoreHost : IDisposable
    {
        Process _process;
        /// <summary>
        /// Captured at Start, so Stop reaches the running core even if the config's port has
        /// changed since then.
        /// </summary>
        int _controlPort;

        public string CorePath { get; set; }

        public bool IsRunning => _process != null && !_process.HasExited;

        public void Start()
        {
            Stop();
            if (string.IsNullOrEmpty(CorePath) || !File.Exists(CorePath))
                throw new FileNotFoundException("找不到 web-proxy-core.exe，请把它和界面放在同一目录。", CorePath);

            var si = new ProcessStartInfo
            {
                FileName = CorePath,
                Arguments = "-config \"" + ConfigStore.ConfigFile + "\"",
                WorkingDirectory = Path.GetDirectoryName(CorePath) ?? ".",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The core listens on the control port it was started with, so Stop posts there.
            _controlPort = ConfigStore.Load().control_port;
            _process = Process.Start(si);
        }

        public void Stop()
        {
            if (_process == null) return;
            try
            {
                if (!_process.HasExited)
                {
                    // 先请求优雅退出，失败再强制结束
                    try
                    {
                        var req = System.Net.WebRequest.Create(
                            "http://127.0.0.1:" + _controlPort + "/v1/quit");
                        req.Method = "POST";
                        // 800 ms bounds the wait, so a core that does not answer is still killed
                        // promptly.
                        req.Timeout = 800;
                        using (req.GetResponse()) { }
                    }
                    catch { }
                    // Checked again after the request, so a core that exited on the quit request
                    // is not killed, while one still alive is.
                    if (!_process.HasExited) _process.Kill();
                }
            }
            catch { }
            finally { try { _process.Dispose(); } catch { } _process = null; }
        }

        /// <summary>
        /// Has the core render a QR image and waits at most 8 seconds, then ends it; the path is
        /// returned whether or not the file was written.
        /// </summary>
        public static string EncodeQr(string uri, string outPng)
        {
            var exe = FindCore();
            if (exe == null) throw new FileNotFoundException("web-proxy-core.exe");
            // Quotes are removed because the argument is wrapped in quotes; e.g. a URI ending in
            // one backslash then gets a second one, which the command-line parser reads back as a
            // single backslash before the closing quote.
            var arg = uri.Replace("\"", "");
            // 结尾的反斜杠会转义右引号，需要成对写出
            arg += new string('\\', arg.Length - arg.TrimEnd('\\').Length);
            var si = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "-qr-encode \"" + arg + "\" -qr-out \"" + outPng + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var p = Process.Start(si))
                if (!p.WaitForExit(8000)) p.Kill();
            return outPng;
        }

        public static string FindCore()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var p = Path.Combine(baseDir, "web-proxy-core.exe");
            if (File.Exists(p)) return p;
            // Fallback four directories above the base directory under core/dist; the path is
            // normalized before it is returned.
            p = Path.Combine(baseDir, "..", "..", "..", "..", "core", "dist", "web-proxy-core.exe");
            if (File.Exists(p)) return Path.GetFullPath(p);
            return null;
        }

        public void Dispose() => Stop();
    }
}
