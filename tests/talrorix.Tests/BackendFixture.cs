using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace talrorix.Tests
{
    // Starts the backend stand-in (stubs/backend/server.py) once for the collection, on the port of
    // the test App.config's ApiBase. HOME (HKCU, LocalApplicationData, DPAPI keys) is a fresh folder
    // under obj/ that the test project's run settings give the test host.
    public sealed class BackendFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly Uri Base = new Uri(ConfigurationManager.AppSettings["ApiBase"]);
        private readonly Process _server;

        public BackendFixture()
        {
            // The zeroed placeholder table decodes cjg.cs entries to NUL characters, which paths and
            // formats refuse. Three get test values here, as App.config gives the hidden
            // StrongConstants keys theirs: LoginManager's registry key cjg.Cu() (slot 249), and the
            // Guid format cjg.bu() (197) and temporary-file separator cjg.be() (165) with which
            // SystemUtils writes the device identity file.
            baa.cjg.ivd[249] = @"Software\talrorix.Tests";
            baa.cjg.ivd[197] = "D";
            baa.cjg.ivd[165] = "~";
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "backend", "server.py") + "\" " + Base.Port)
            { UseShellExecute = false, RedirectStandardInput = true };
            _server = Process.Start(start);
            for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
        }

        private bool Listening()
        {
            try { using (var client = new TcpClient()) { client.Connect("127.0.0.1", Base.Port); return true; } }
            catch (SocketException) { return false; }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "backend", "server.py"))) dir = dir.Parent;
            return dir.FullName;
        }

        // A control call of the stand-in (/_stub/NAME): subscription or fail.
        public void Control(string name, string form)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                web.UploadString(new Uri(Base, "_stub/" + name), form);
            }
        }

        // The API requests the stand-in received, oldest first, whose path ends with suffix.
        public List<Dictionary<string, object>> Requests(string suffix)
        {
            using (var web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                var all = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(web.DownloadString(new Uri(Base, "_stub/log")));
                return all.Where(r => ((string)r["path"]).EndsWith(suffix, StringComparison.Ordinal)).ToList();
            }
        }

        public static string Form(Dictionary<string, object> request, string key)
        {
            object value;
            return ((Dictionary<string, object>)request["form"]).TryGetValue(key, out value) ? (string)value : null;
        }

        public void Dispose()
        {
            try { _server.Kill(); } catch (InvalidOperationException) { }
            _server.Dispose();
        }
    }

    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture> { }
}
