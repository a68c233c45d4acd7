/*
 * Runs each job of the program end to end against an AccessServer, whose State records what the
 * program sends and holds the flags that shape its answers. Two tests start a copied program as an
 * outside process and watch its console output or log file. The rest write settings with
 * Settings.Write first, then build the program's parts through a new Creator and check the
 * server's State, the saved settings or the returned results. Each test writes its own settings
 * before creating anything, so a test never depends on settings left by another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Xunit;

namespace ADPod.Tests
{
    /// <summary>One test a job of shared/DESIGN.md, through the program's own joins.</summary>
    public class JobTests
    {
        [Fact]
        public void ConsoleRunsTheServiceUntilCtrlC()
        {
            using (var server = new AccessServer())
            {
                // CopyProgram returns a working directory holding the UIConsole program, set up
                // with this server's URL.
                var dir = Paths.CopyProgram("UIConsole", server.Url);
                // script gives the console a terminal, so that ^C reaches it as Ctrl+C.
                var start = new ProcessStartInfo("script", "-qfc \"mono UIConsole.exe\" /dev/null")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // MONO_IOMAP=all makes Mono resolve file paths regardless of case and backslashes.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                var output = new StringBuilder();
                using (var console = Process.Start(start))
                {
                    // Output lines arrive on another thread, so every append and every read of the
                    // buffer takes the same lock.
                    console.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                    console.BeginOutputReadLine();
                    Func<string, bool> said = text => { lock (output) return output.ToString().Contains(text); };
                    // On a timeout the assertion message carries everything the console printed so
                    // far.
                    Assert.True(Wait.Until(() => said("Retrieved AD configuration from Pure Access"), 30), output.ToString());
                    // Checked once and without waiting, so the service must have printed it no
                    // later than the configuration message.
                    Assert.True(said("Service is running"));

                    console.StandardInput.Write("\x03");
                    // Without the flush the buffered interrupt might not reach the console before
                    // the wait below starts.
                    console.StandardInput.Flush();
                    // Allows up to 40 seconds for the shutdown; exiting is not enough, the console
                    // must also have printed its shutdown message.
                    Assert.True(console.WaitForExit(40000), output.ToString());
                    Assert.True(said("Shutting Down"));
                }
            }
        }

        [Fact]
        public void ServiceStartsAndStopsUnderMonoService()
        {
            using (var server = new AccessServer())
            {
                var dir = Paths.CopyProgram("UIService", server.Url);
                var lockFile = Path.Combine(dir, "service.lock");
                // mono-service runs UIService.exe in the background, with -d as its working
                // directory and -l naming the lock file that receives the service's process id.
                var start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + dir + " UIService.exe") { UseShellExecute = false };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // The launcher exits while the service keeps running, so this wait does not wait
                // for the service.
                Process.Start(start).WaitForExit();
                var log = Path.Combine(dir, "logs", "UIService.log");
                // The log may not exist yet while the service starts, hence the existence check
                // before each read.
                Func<string, bool> logged = text => File.Exists(log) && File.ReadAllText(log).Contains(text);
                Assert.True(Wait.Until(() => logged("Retrieved AD configuration from Pure Access"), 30));
                Assert.True(logged("Started..."));

                var pid = File.ReadAllText(lockFile).Trim();
                // kill with no signal option sends SIGTERM, which mono-service turns into a stop
                // of the service.
                Process.Start("kill", pid).WaitForExit();
                Assert.True(Wait.Until(() => logged("Stopped..."), 10));
                // The /proc entry vanishes only after the process has fully exited, so this waits
                // past the Stopped message until the daemon is gone.
                Assert.True(Wait.Until(() => !Directory.Exists("/proc/" + pid), 40));
            }
        }

        [Fact]
        public void LocalConfigurationIsReadDecodedAndTheScheduleWrittenBackEncoded()
        {
            Settings.Write("http://localhost:1");
            var localConfig = new Creator().Create<ILocalConfigDao>();
            // Reading decodes the stored password, so the DAO exposes the plain value that
            // Settings encoded on write.
            Assert.Equal(Settings.ADPassword, localConfig.LocalConfig.ADPassword);
            Assert.Equal("example.test", localConfig.LocalConfig.ADDomain);

            var next = new DateTime(2030, 1, 2, 3, 4, 5);
            localConfig.LocalConfig.NextFullSync = next;
            localConfig.SaveLocalConfig();

            // Saving writes the password back encoded, checked here straight from the settings'
            // ActiveDirectory element.
            Assert.Equal(Settings.Encode(Settings.ADPassword), Settings.ReadActiveDirectory().Attribute("password").Value);
            // A new Creator is used so the schedule comes back from a fresh read of the saved
            // settings, not from the changed object.
            Assert.Equal(next, new Creator().Create<ILocalConfigDao>().LocalConfig.NextFullSync);
        }

        [Fact]
        public void AccessServerOfVersion212IsReachedWithBasicAuthAndGivesTheTenant()
        {
            using (var server = new AccessServer())
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                var facade = creator.Create<IPureAccessFacade>();
                Assert.True(creator.Create<IPureAccessDao>().UseBasicAuth);
                Assert.True(facade.TestConnection().Success);
                // A matching tenant id shows that the authenticated call reached the server.
                Assert.Equal(server.State.TenantId, facade.GetTenantId());
            }
        }

        [Fact]
        public void DirectoryConnectionTestReadsTheSchema()
        {
            Settings.Write("http://localhost:1");
            var result = new Creator().Create<IActiveDirectoryFacade>().TestHostOrIpConnection();
            Assert.True(result.Success, result.Message);
        }

        [Fact]
        public void PollReadsConfigurationAndMappingsAndKeepsTheIntervals()
        {
            // Field and group uploads are off so the poll only reads; the two intervals differ so
            // that mixing them up would show.
            using (var server = new AccessServer(state => { state.PollInterval = 3; state.SynchInterval = 6; state.FieldsUpdate = false; state.GroupsUpdate = false; }))
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                var poll = creator.Create<IPureAccessPollManager>().Run();

                Assert.Equal(6, poll.Configuration.Result.SynchInterval);
                Assert.Contains(poll.FieldMappings.Result.adFieldMapping, m => m.PAField == "lastName" && m.ADField == "sn");
                Assert.NotNull(poll.GroupMappings.Result.AdGroupMapping);
                // The poll stores both intervals in the local configuration, where a newly created
                // DAO reports them.
                Assert.Equal(3, creator.Create<ILocalConfigDao>().LocalConfig.PollInterval);
                Assert.Equal(6, creator.Create<ILocalConfigDao>().LocalConfig.SynchInterval);
            }
        }

        [Fact]
        public void PollUploadsTheUserClassFieldsWhenAsked()
        {
            // Group uploads are off, so only the field upload the server asks for can take place.
            using (var server = new AccessServer(state => state.GroupsUpdate = false))
            {
                Settings.Write(server.Url);
                new Creator().Create<IPureAccessPollManager>().Run();

                // After the upload the request flag is down, and the sent names include the
                // user-class attributes givenName and objectGUID.
                Assert.False(server.State.FieldsUpdate);
                Assert.Contains("givenName", server.State.ADFields);
                Assert.Contains("objectGUID", server.State.ADFields);
            }
        }

        [Fact]
        public void PollUploadsEveryGroupWhenAsked()
        {
            using (var server = new AccessServer(state => state.FieldsUpdate = false))
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                creator.Create<IPureAccessPollManager>().Run();

                var staff = creator.Create<IActiveDirectoryFacade>().GetADGroupsResult(false).Groups.Single(g => g.Name == "Staff");
                Assert.False(server.State.GroupsUpdate);
                // The guid sent for Staff must equal the directory's own GUID for it, in the same
                // string form.
                Assert.Contains(server.State.ADGroups, g => g["name"] == "Staff" && g["guid"] == staff.GUID.ToString());
                Assert.Contains(server.State.ADGroups, g => g["name"] == "Contractors");
            }
        }

        [Fact]
        public void FullSyncSendsTheMappedGroupsUsersAndSchedulesTheNextRun()
        {
            using (var server = new AccessServer(state => { state.FieldsUpdate = false; state.SynchInterval = 6; }))
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                var pollManager = creator.Create<IPureAccessPollManager>();
                pollManager.Run();
                var poll = pollManager.Run();
                var fullSync = creator.Create<IFullSyncManager>();
                fullSync.UserFieldMappings = poll.FieldMappings;
                fullSync.GroupMapping = poll.GroupMappings;
                fullSync.RunInterval = 6;
                // A time one second in the past makes the sync due at once.
                fullSync.NextRunTime = DateTime.Now.AddSeconds(-1);
                fullSync.RunInitial();

                // Keyed by userName, so a user sent twice would make ToDictionary throw.
                var users = server.State.Users.ToDictionary(u => u["userName"]);
                Assert.Equal(new[] { "alice", "bob", "carol", "erin" }, users.Keys.OrderBy(k => k));
                // Each group of a user becomes its own paGroupId key holding the group id: alice
                // has 11 and 12, erin only 12.
                Assert.Equal("11", users["alice"]["paGroupId11"]);
                Assert.Equal("12", users["alice"]["paGroupId12"]);
                Assert.Equal("12", users["erin"]["paGroupId12"]);
                Assert.Equal("1", users["carol"]["disabled"]);
                Assert.False(server.State.ConfigUpdate);
                // nextFullSync is stored in invariant culture and parsed the same way; RunInterval
                // 6 must put it six hours ahead, give or take two minutes.
                var saved = DateTime.Parse(Settings.ReadActiveDirectory().Attribute("nextFullSync").Value, System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(saved, DateTime.Now.AddHours(6).AddMinutes(-2), DateTime.Now.AddHours(6).AddMinutes(2));
            }
        }
    }
}
