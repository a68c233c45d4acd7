/*
 * Tests the rules the sync jobs rest on: password encoding, chunked uploads, user translation, the
 * gates before a full sync, the sign-in choice, failures at start and the ways the directory is
 * searched. Tests that need only the directory write settings with a port-1 URL and build parts
 * through Creator; those that talk to the access server start an AccessServer and set its State
 * first. RecordingDao captures each chunk PureAccessService sends instead of making HTTP calls,
 * and FailingDirectory wraps the real directory facade and throws on one chosen user query. The
 * helpers GroupGuid, UserName and Mapping keep lookups and field mappings short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;
using Newtonsoft.Json;
using RestSharp;
using Xunit;

namespace ADPod.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        private static Guid GroupGuid(Creator creator, string name)
        {
            // false takes the searcher path; Single throws unless exactly one group has this name.
            return creator.Create<IActiveDirectoryFacade>().GetADGroupsResult(false).Groups.Single(g => g.Name == name).GUID;
        }

        private static string UserName(SynchUser user)
        {
            // The first sAMAccountName value serves as the key for comparing and sorting users.
            return user.BaseUser.Properties["sAMAccountName"][0].ToString();
        }

        [Fact]
        public void PasswordsRoundTripAndPlainTextIsLeftAsItIs()
        {
            var security = new Util.Security.Security(new System.Security.Cryptography.RijndaelManaged());
            // The non-ASCII character checks that the round trip keeps text beyond ASCII.
            var encoded = security.Encode("Secret pässword");
            Assert.NotEqual("Secret pässword", encoded);
            Assert.Equal("Secret pässword", security.Decode(encoded));
            // Input not in encoded form is handed back unchanged, so a plain-text password still
            // works.
            Assert.Equal("not encoded", security.Decode("not encoded"));
        }

        [Fact]
        public void GroupsGoInChunksOf400WithOnlyTheFirstFlagged()
        {
            var dao = new RecordingDao();
            // 802 groups with index 5 unnamed: the unnamed one is dropped, leaving 801, which
            // splits as 400, 400 and 1.
            var groups = Enumerable.Range(0, 802).Select(i => new ADGroup { Name = i == 5 ? "" : "group" + i, GUID = Guid.NewGuid() }).ToList();
            new PureAccessService(dao).SaveAdGroups(new ADGroupsResult { Groups = groups }, 7);

            Assert.Equal(new[] { 400, 400, 1 }, dao.Calls.Select(c => c.Count));
            Assert.Equal(new[] { true, false, false }, dao.Calls.Select(c => c.Flag));
            Assert.DoesNotContain(dao.Calls.SelectMany(c => c.Items), g => g["name"] == "");
            // A null result returns null and sends nothing, so the call count stays at three.
            Assert.Null(new PureAccessService(dao).SaveAdGroups(null, 7));
            Assert.Equal(3, dao.Calls.Count);
        }

        [Fact]
        public void UsersGoInChunksOf400AndTheLastCompletesTheSync()
        {
            Settings.Write("http://localhost:1");
            var creator = new Creator();
            var alice = creator.Create<IActiveDirectoryFacade>().GetUsersFromGroup(GroupGuid(creator, "Door Users").ToString(), false).Single(u => UserName(u) == "alice");
            // One group id is added so that the translation has a group to key.
            alice.Groups.Add("11", "Front Door");
            var mapping = Mapping(new[] { "firstName", "givenName" }, new[] { "lastName", "sn" });
            var dao = new RecordingDao();
            // 401 copies of one user split as 400 and 1; the flag here marks completion, so only
            // the last chunk carries it, the reverse of the groups.
            new PureAccessService(dao).SendUsersInitialFullSync(Enumerable.Repeat(alice, 401).ToList(), mapping, 7);

            Assert.Equal(new[] { 400, 1 }, dao.Calls.Select(c => c.Count));
            Assert.Equal(new[] { false, true }, dao.Calls.Select(c => c.Flag));
        }

        [Fact]
        public void UserTranslationFlagsDisabledUsersKeysEachGroupAndLeavesOutUsersWithoutNames()
        {
            Settings.Write("http://localhost:1");
            var creator = new Creator();
            var facade = creator.Create<IActiveDirectoryFacade>();
            var users = facade.GetUsersFromGroup(GroupGuid(creator, "Door Users").ToString(), false).ToList();
            // The Administrator account is added as a user without the mapped names, and it must
            // not come out of the translation.
            users.Add(new SynchUser { BaseUser = facade.ExecuteLDAPQuery("(sAMAccountName=Administrator)").Single() });
            users.Single(u => UserName(u) == "alice").Groups = new Dictionary<string, string> { { "11", "Front Door" }, { "12", "Office" } };

            // ToDictionary on firstName would throw on a repeated or null name, so this also
            // checks that the translated users have distinct first names.
            var translated = MappingTranslationService.TranslateUsers(users, Mapping(new[] { "firstName", "givenName" }, new[] { "lastName", "sn" }))
                .ToDictionary(u => u["firstName"]);

            Assert.Equal(new[] { "Alice", "Carol" }, translated.Keys.OrderBy(k => k));
            // disabled is the string 0 or 1; Carol's account is the disabled one.
            Assert.Equal("0", translated["Alice"]["disabled"]);
            Assert.Equal("1", translated["Carol"]["disabled"]);
            Assert.Equal("11", translated["Alice"]["paGroupId11"]);
            Assert.Equal("12", translated["Alice"]["paGroupId12"]);
            // The GUID must come out as 16 uppercase hex pairs joined by dashes.
            Assert.Matches("^([0-9A-F]{2}-){15}[0-9A-F]{2}$", translated["Alice"]["adGUID"]);
        }

        [Fact]
        public void FullSyncWaitsForNamesGroupMappingsItsTimeAndAWorkingDirectory()
        {
            using (var server = new AccessServer(state => state.FieldsUpdate = false))
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                var pollManager = creator.Create<IPureAccessPollManager>();
                pollManager.Run();
                var poll = pollManager.Run();
                var fullSync = creator.Create<IFullSyncManager>();
                // Each action closes one gate: a field mapping with surname instead of lastName,
                // an empty group mapping, or a run time a minute ahead.
                var cases = new Action[]
                {
                    () => fullSync.UserFieldMappings = Mapping(new[] { "firstName", "givenName" }, new[] { "surname", "sn" }),
                    () => fullSync.GroupMapping = new ADGroupMapping { Result = new ADGroupMapping.Root { AdGroupMapping = new List<ADGroupMapping.GroupMapping>() } },
                    () => fullSync.NextRunTime = DateTime.Now.AddMinutes(1)
                };
                foreach (var gate in cases)
                {
                    // Every pass restores the working inputs before closing one gate, so each case
                    // tests a single gate.
                    fullSync.UserFieldMappings = poll.FieldMappings;
                    fullSync.GroupMapping = poll.GroupMappings;
                    fullSync.NextRunTime = DateTime.Now.AddSeconds(-1);
                    gate();
                    fullSync.RunInitial();
                    Assert.Empty(server.State.Users);
                }

                var due = DateTime.Now.AddSeconds(-1);
                // 1: the users of all mapped groups; 3: the second mapped group, once the first is done.
                foreach (var failingQuery in new[] { 1, 3 })
                {
                    // A fresh wrapper for each case, since its query counter keeps running.
                    var directory = new FailingDirectory(creator.Create<IActiveDirectoryFacade>(), failingQuery);
                    var failingSync = new FullSyncManager(creator.Create<IPureAccessFacade>(), directory, creator.Create<ILocalConfigDao>())
                    {
                        UserFieldMappings = poll.FieldMappings, GroupMapping = poll.GroupMappings, NextRunTime = due
                    };
                    failingSync.RunInitial();
                    // After a failed query the schedule is left as it was, so the sync stays due,
                    // and no users are sent, not even those of a group read before the failure.
                    Assert.Equal(due, failingSync.NextRunTime);
                    Assert.Empty(server.State.Users);
                }
            }
        }

        [Fact]
        public void UpdateFromTheAccessServerForcesAFullSyncBeforeItsSavedTime()
        {
            Settings.Write("http://localhost:1");
            var groups = new Creator().Create<IActiveDirectoryFacade>().GetADGroupsResult(false).Groups
                .Select(g => new Dictionary<string, string> { { "guid", g.GUID.ToString() }, { "name", g.Name } }).ToList();
            // The server starts out holding the directory's groups as guid and name strings, with
            // field and group uploads off.
            using (var server = new AccessServer(state => { state.FieldsUpdate = false; state.GroupsUpdate = false; state.ADGroups = groups; }))
            {
                // The saved next full sync is far ahead, so any sync that takes place must come
                // from the server's request, not the schedule.
                Settings.Write(server.Url, (pureAccess, activeDirectory) =>
                    activeDirectory.SetAttributeValue("nextFullSync", new DateTime(2099, 1, 1).ToString(CultureInfo.InvariantCulture)));
                var service = new MainService();
                // StartInThread returns while the service runs, so the test can watch the server;
                // the finally block stops it even when the wait fails.
                service.StartInThread();
                try
                {
                    Assert.True(Wait.Until(() => server.State.Users.Count > 0, 40));
                    // The server's config-update request is down by the time users have arrived.
                    Assert.False(server.State.ConfigUpdate);
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Theory]
        [InlineData("3.1", true)]
        [InlineData("2.11", false)]
        public void VersionChoosesBasicAuthOrTheCookieSignIn(string version, bool basicAuth)
        {
            using (var server = new AccessServer(state => state.Version = version))
            {
                Settings.Write(server.Url);
                var creator = new Creator();
                var facade = creator.Create<IPureAccessFacade>();
                // 3.1 takes basic auth and 2.11 the cookie sign-in; either way the tenant id comes
                // back in the AD configuration.
                Assert.Equal(basicAuth, creator.Create<IPureAccessDao>().UseBasicAuth);
                Assert.Equal(server.State.TenantId, facade.GetADConfiguration().Result.TenantId);
            }
        }

        [Theory]
        [InlineData("2.12")]
        [InlineData("2.11")]
        public void RejectedSignInStopsTheService(string version)
        {
            using (var server = new AccessServer(state => state.Version = version))
            {
                // Only the access password is wrong, stored encoded like a real one.
                Settings.Write(server.Url, (pureAccess, activeDirectory) => pureAccess.SetAttributeValue("password", Settings.Encode("wrong")));
                Log.Clear();
                // Start returns after the failed initialization, leaving its messages in the log.
                new MainService().Start();
                Assert.True(Log.Has("Error initializing service"));
                // The server's JSON refusal is logged as it came.
                Assert.True(Log.Has("\"success\":false"));
            }
        }

        [Fact]
        public void AnErrorStatusFailsTheCallWhateverItsBody()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the HttpListener.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url + "/");
            server.Start();
            // A background thread cannot keep the test process alive; it answers one request at a
            // time.
            new Thread(() =>
            {
                while (true)
                {
                    var context = server.GetContext();
                    // The request body is drained before the answer is written.
                    context.Request.InputStream.CopyTo(Stream.Null);
                    // Only the version page succeeds, so the DAO still settles on basic auth for
                    // 2.12, while every other path gets 500 with an HTML body.
                    var version = context.Request.Url.AbsolutePath == "/version.jsp";
                    context.Response.StatusCode = version ? 200 : 500;
                    var body = Encoding.UTF8.GetBytes(version ? "<p>Version: 2.12</p>" : "<html>Internal Server Error</html>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                Settings.Write(url);
                var dao = new Creator().Create<IPureAccessDao>();
                Assert.True(dao.UseBasicAuth);
                // Assert.Throws matches the exact type, so the DAO must throw a plain Exception on
                // the 500, whatever the body holds.
                Assert.Throws<Exception>(() => dao.GetTenant());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void IncompleteLocalConfigurationOrAFailedDirectoryTestStopsTheService()
        {
            using (var server = new AccessServer())
            {
                // An empty directory user name makes the local configuration invalid.
                Settings.Write(server.Url, (pureAccess, activeDirectory) => activeDirectory.SetAttributeValue("username", ""));
                Log.Clear();
                new MainService().Start();
                Assert.True(Log.Has("Local Configuration: INVALID"));

                // Same server, now with a wrong directory password: the directory check fails and
                // start stops before asking the access server for configuration.
                Settings.Write(server.Url, (pureAccess, activeDirectory) => activeDirectory.SetAttributeValue("password", Settings.Encode("wrong")));
                Log.Clear();
                new MainService().Start();
                Assert.True(Log.Has("Active Directory Connection: INVALID"));
                Assert.False(Log.Has("Retrieved AD configuration"));
            }
        }

        [Fact]
        public void DirectoryServerIsTakenFromTheIpAddressOrTheHostnameBeforeTheDomain()
        {
            Action<string, string> passes = (attribute, value) =>
            {
                Settings.Write("http://localhost:1", (pureAccess, activeDirectory) =>
                {
                    // The .invalid top-level name is reserved and never resolves, so success shows
                    // that the other attribute was used instead of the domain.
                    activeDirectory.SetAttributeValue("domain", "unknown.invalid");
                    activeDirectory.SetAttributeValue(attribute, value);
                });
                var result = new Creator().Create<IActiveDirectoryFacade>().TestHostOrIpConnection();
                Assert.True(result.Success, attribute + ": " + result.Message);
            };
            passes("ipAddress", "127.0.0.1");
            passes("hostname", "example.test");
        }

        [Fact]
        public void GroupUsersAreFoundByGuidDirectlyOrThroughNestedGroups()
        {
            Settings.Write("http://localhost:1");
            var creator = new Creator();
            var service = creator.Create<IActiveDirectoryService>();
            var staff = GroupGuid(creator, "Staff").ToString();

            // Without subgroups only the direct members alice and bob; with them erin joins
            // through a nested group.
            Assert.Equal(new[] { "alice", "bob" }, service.GetUsersFromGroup(staff, false).Select(UserName).OrderBy(n => n));
            Assert.Equal(new[] { "alice", "bob", "erin" }, service.GetUsersFromGroup(staff, true).Select(UserName).OrderBy(n => n));
            // An unknown GUID gives null, not an empty list.
            Assert.Null(service.GetUsersFromGroup(Guid.NewGuid().ToString(), false));
            // The DAO returns raw search results, likewise holding only the direct members.
            var searched = creator.Create<IActiveDirectoryDao>().GetUsersFromGroup(staff).Cast<System.DirectoryServices.SearchResult>();
            Assert.Equal(new[] { "alice", "bob" }, searched.Select(r => r.Properties["sAMAccountName"][0].ToString()).OrderBy(n => n));
        }

        [Fact]
        public void GroupsComeAlikeThroughTheSearcherAndThePrincipalContextAndTheQueryNarrowsThem()
        {
            Settings.Write("http://localhost:1");
            var service = new Creator().Create<IActiveDirectoryService>();
            // GUID and name together, sorted, so both paths compare as sets regardless of order.
            Func<ADGroupsResult, IEnumerable<string>> keys = result => result.Groups.Select(g => g.GUID + " " + g.Name).OrderBy(k => k);

            var searched = service.GetAllGroups(false);
            Assert.True(searched.Success, searched.Message);
            Assert.Contains(searched.Groups, g => g.Name == "Contractors");
            // true takes the principal-context path, which must give the same groups as the
            // searcher.
            Assert.Equal(keys(searched), keys(service.GetAllGroups(true)));

            // allGroupsQuery replaces the LDAP filter, so narrowing it to cn=Staff leaves a single
            // group.
            Settings.Write("http://localhost:1", (pureAccess, activeDirectory) => activeDirectory.SetAttributeValue("allGroupsQuery", "(&(objectCategory=group)(cn=Staff))"));
            Assert.Equal(new[] { "Staff" }, new Creator().Create<IActiveDirectoryService>().GetAllGroups(false).Groups.Select(g => g.Name));
        }

        private static ADFieldMapping Mapping(params string[][] pairs)
        {
            // Each pair is the PA field followed by the AD field, so { "firstName", "givenName" }
            // maps firstName to givenName.
            return new ADFieldMapping
            {
                Result = new ADFieldMapping.Root
                {
                    adFieldMapping = pairs.Select(p => new ADFieldMapping.AdFieldMapping { PAField = p[0], ADField = p[1] }).ToList()
                }
            };
        }

        /// <summary>The directory, with its user query number failAt (counted from 1) failing.</summary>
        private class FailingDirectory : IActiveDirectoryFacade
        {
            private readonly IActiveDirectoryFacade directory;
            private readonly int failAt;
            /// <summary>
            /// One counter for both user queries, so the numbering runs across
            /// GetAllUsersFromMappedGroups and GetUsersFromGroup.
            /// </summary>
            private int queries;

            public FailingDirectory(IActiveDirectoryFacade directory, int failAt)
            {
                this.directory = directory;
                this.failAt = failAt;
            }

            /// <summary>
            /// The pre-increment numbers calls from 1; only the call equal to failAt throws, and
            /// later calls reach the real directory again.
            /// </summary>
            private IList<SynchUser> Query(Func<IList<SynchUser>> query) => ++queries == failAt ? throw new InvalidOperationException("directory unavailable") : query();

            public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups) => Query(() => directory.GetAllUsersFromMappedGroups(mapping, groupMapping, searchSubGroups));
            public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups) => Query(() => directory.GetUsersFromGroup(guid, searchSubGroups));
            /// <summary>
            /// Every other member throws, so the wrapper serves only the two user queries.
            /// </summary>
            public ADConnectionTestResult TestConnection() => throw new NotImplementedException();
            public ADConnectionTestResult TestHostOrIpConnection() => throw new NotImplementedException();
            public ADGroupsResult GetADGroupsResult(bool usePrincipalContext) => throw new NotImplementedException();
            public PartialSynchResults GetChangesFromAD(ADFieldMapping fieldMapping, byte[] deltaSearchToken) => throw new NotImplementedException();
            public IList<string> GetAllGroupSchemaAttributes() => throw new NotImplementedException();
            public IList<string> GetADFields() => throw new NotImplementedException();
            public IList<System.DirectoryServices.SearchResult> GetAllUsersForFullSync() => throw new NotImplementedException();
            public IList<System.DirectoryServices.SearchResult> ExecuteLDAPQuery(string queryText) => throw new NotImplementedException();
        }

        /// <summary>Keeps the chunks sent to it: their items and their first-chunk or completion flag.</summary>
        private class RecordingDao : IPureAccessDao
        {
            /// <summary>
            /// One entry per send: the deserialized items, their count and the flag passed with
            /// them.
            /// </summary>
            public readonly List<(List<Dictionary<string, string>> Items, int Count, bool Flag)> Calls = new List<(List<Dictionary<string, string>>, int, bool)>();

            private IRestResponse Record(string json, bool flag)
            {
                var items = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json);
                Calls.Add((items, items.Count, flag));
                // An empty response is enough for the service to go on to the next chunk, as the
                // recorded chunk counts show.
                return new RestResponse();
            }

            /// <summary>
            /// Groups record the first-chunk flag and users the completion flag in the same slot.
            /// </summary>
            public IRestResponse SaveAdGroups(string groups, long tenantId, bool isFirstGroupChunk) => Record(groups, isFirstGroupChunk);
            public IRestResponse SendUsersInitialFullSync(string userListJson, long tenantId, bool fullSyncComplete) => Record(userListJson, fullSyncComplete);
            public bool UseBasicAuth { get; set; }
            public RestRequest GenerateRequest(string restEndPoint, Dictionary<string, string> parameters, Method method) => throw new NotImplementedException();
            public IRestResponse UpdateGroups() => throw new NotImplementedException();
            public IRestResponse UpdateFields() => throw new NotImplementedException();
            public IRestResponse UpdateConfig() => throw new NotImplementedException();
            public IRestResponse GetTenant() => throw new NotImplementedException();
            public IRestResponse GetADConfiguration(long tenantId) => throw new NotImplementedException();
            public IRestResponse SaveADFields(string fields, long tenantId) => throw new NotImplementedException();
            public IRestResponse SaveADGroupFields(string fields) => throw new NotImplementedException();
            public IRestResponse GetFieldMapping(long tenantId) => throw new NotImplementedException();
            public IRestResponse GetGroupMapping(long tenantId) => throw new NotImplementedException();
            public IRestResponse SendUsersPartialSync(string userListJson, long tenantId) => throw new NotImplementedException();
            public IRestResponse SendMessageToPureAccess(string message) => throw new NotImplementedException();
            public AuthenticationResult SetRequestTokens() => throw new NotImplementedException();
        }
    }
}
