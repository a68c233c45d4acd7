/*
 * Test helpers for the ADPod tests. AccessServer serves a private temp copy of the stub's sample
 * data on a free loopback port. Settings and Paths write ADPod.config pointing at that server,
 * either into the test output or into a fresh copy of a project's build output. Log captures
 * log4net output in memory for the whole process, and Wait polls a condition against a deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using log4net.Appender;
using Newtonsoft.Json;
using PureAccessStub;

namespace ADPod.Tests
{
    /// <summary>
    /// The access stand-in, served in this process from a copy of its sample data; the directory
    /// is the Samba server that .ci/run starts.
    /// </summary>
    public sealed class AccessServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Url reads the real one back from LocalEndpoint
        /// after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each server gets its own temp file, so whatever the stub writes never touches the shared
        /// sample JSON.
        /// </summary>
        private readonly string dataFile = Path.GetTempFileName();

        public AccessServer(Action<State> change = null)
        {
            var state = JsonConvert.DeserializeObject<State>(File.ReadAllText(Path.Combine(Paths.Root, "stubs", "PureAccessStub", "pureaccess-data.json")));
            // The callback edits the state before it is saved, so the stub starts from the changed
            // data.
            change?.Invoke(state);
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(state));
            var program = new Program(dataFile);
            listener.Start();
            // The serving loop runs on a background thread, so the constructor doesn't wait for it
            // and the thread won't keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    program.Serve(listener);
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public string Url
        {
            get { return "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>The state as the stand-in last wrote it.</summary>
        public State State
        {
            // The file is read again on every call, so each read shows the latest write; editing
            // the returned object changes nothing on disk.
            get { return JsonConvert.DeserializeObject<State>(File.ReadAllText(dataFile)); }
        }

        public void Dispose()
        {
            listener.Stop();
            File.Delete(dataFile);
        }
    }

    public static class Paths
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(Bin);
                // Walks up from the output folder until the folder holding ADPod.slnx is reached.
                while (!File.Exists(Path.Combine(dir.FullName, "ADPod.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>A copy of a start's build output, with its own ADPod.config for the server.</summary>
        public static string CopyProgram(string folder, string accessUrl)
        {
            // The output folder's parent is taken as the build configuration, e.g.
            // ...\bin\Debug\net48 gives "Debug".
            var configuration = new DirectoryInfo(Bin).Parent.Name;
            var source = Path.Combine(Root, folder, "bin", configuration, "net48");
            var target = Path.Combine(Path.GetTempPath(), "adpod-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            // Only top-level files are copied, not subfolders.
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            // Passing target puts the config in the copy instead of the test's own output folder.
            Settings.Write(accessUrl, null, target);
            return target;
        }
    }

    /// <summary>ADPod.config as shipped, pointed at the test's access server and changed as a test needs.</summary>
    public static class Settings
    {
        public const string ADPassword = "Adm1nPassw0rd!";

        public static void Write(string accessUrl, Action<XElement, XElement> change = null, string dir = null)
        {
            // Starting from the shipped file every time means changes from earlier tests don't
            // carry over.
            var config = XDocument.Load(Path.Combine(Paths.Root, "Melravia.PureAccess.ADPod.Data", "ADPod.config"));
            var section = config.Root.Element("adpConfig");
            section.Element("pureAccess").SetAttributeValue("url", accessUrl);
            // The callback runs after url is set, so it may still override it.
            change?.Invoke(section.Element("pureAccess"), section.Element("activeDirectory"));
            config.Save(Path.Combine(dir ?? Paths.Bin, "ADPod.config"));
        }

        public static XElement ReadActiveDirectory()
        {
            return XDocument.Load(Path.Combine(Paths.Bin, "ADPod.config")).Root.Element("adpConfig").Element("activeDirectory");
        }

        public static string Encode(string password)
        {
            return new Util.Security.Security(new System.Security.Cryptography.RijndaelManaged()).Encode(password);
        }
    }

    /// <summary>What LogUtil wrote since the last Clear.</summary>
    public static class Log
    {
        private static readonly MemoryAppender appender = new MemoryAppender();

        static Log()
        {
            // The static constructor runs once per process, so every test shares this one
            // appender.
            log4net.Config.BasicConfigurator.Configure(appender);
        }

        public static void Clear()
        {
            appender.Clear();
        }

        public static List<string> Messages
        {
            // The exception text, if any, is appended so Has can match on it too.
            get { return appender.GetEvents().Select(e => e.RenderedMessage + (e.ExceptionObject == null ? "" : " " + e.ExceptionObject)).ToList(); }
        }

        public static bool Has(string text)
        {
            return Messages.Any(m => m.Contains(text));
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before any sleep, so a true result returns at once. With
            // seconds 0, a false condition is checked again after one 200 ms sleep and then gives
            // false.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
