/*
 * Launches the Studio executable from its per-user install folder with a free loopback port as its
 * control port, then exchanges JSON with it over that port. A caller is expected to call
 * StartStudio, poll PortReady until it returns true, and then send requests through Execute. Each
 * Execute call opens its own connection, writes one request line and reads one reply line. The
 * process handle is disposed right after launch, so nothing here keeps track of the process or
 * ends it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeltaNo.StudioTool {
    public static class StudioControl {
        static readonly string StudioExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TikTok LIVE Studio", "TikTok LIVE Studio.exe");
        public static bool PortReady(int port) {
            // Ports of zero or below count as not ready, and no connection is attempted for them.
            if (port <= 0) return false;
            try { using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; } } catch (SocketException) { return false; }
        }
        public static int StartStudio() {
            if (!File.Exists(StudioExe)) throw new InvalidOperationException("Không tìm thấy TikTok LIVE Studio tại " + StudioExe + ". Cài Studio rồi thử lại.");
            // A free port is taken by binding port 0 and released for Studio to listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Process.Start(new ProcessStartInfo(StudioExe, "--control-port=" + port) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(StudioExe) }).Dispose();
            return port;
        }
        public static Dictionary<string, object> Execute(int port, Dictionary<string, object> request) {
            using (var client = new TcpClient()) {
                client.Connect(IPAddress.Loopback, port);
                var stream = client.GetStream(); var writer = new StreamWriter(stream, new UTF8Encoding(false)); var reader = new StreamReader(stream, new UTF8Encoding(false));
                writer.Write(StudioConfig.Json(request) + "\n"); writer.Flush();
                var reply = StudioConfig.Serializer().Deserialize<Dictionary<string, object>>(reader.ReadLine());
                // A reply carrying an error key becomes an exception with that text, so a returned
                // dictionary never holds an error key.
                if (reply.ContainsKey("error")) throw new InvalidOperationException(StudioConfig.Str(reply["error"]));
                return reply;
            }
        }
    }
}
