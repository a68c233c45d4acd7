// Stand-in for the Pure Access server: a small HTTP server on 127.0.0.1 for exactly the endpoints
// the pod's PureAccessDao calls, keeping the tenant's state in a JSON data file that it writes
// back after each change. The data file stands for what an administrator sets on the real server.
// Usage: PureAccessStub.exe PORT DATAFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace PureAccessStub
{
    public class FieldMapping
    {
        public string PAField { get; set; }
        public string ADField { get; set; }
    }

    /// <summary>An access group and the directory group, by name, whose users it takes.</summary>
    public class GroupMapping
    {
        public string PAGroupId { get; set; }
        public string PAName { get; set; }
        public string ADGroup { get; set; }
    }

    public class State
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Version { get; set; }
        public long TenantId { get; set; }
        public string TenantName { get; set; }
        public int PollInterval { get; set; }
        public int SynchInterval { get; set; }
        public bool ConfigUpdate { get; set; }
        public bool FieldsUpdate { get; set; }
        public bool GroupsUpdate { get; set; }
        public List<FieldMapping> FieldMappings { get; set; } = new List<FieldMapping>();
        public List<GroupMapping> GroupMappings { get; set; } = new List<GroupMapping>();
        public List<string> ADFields { get; set; } = new List<string>();
        public List<Dictionary<string, string>> ADGroups { get; set; } = new List<Dictionary<string, string>>();
        public List<string> ADGroupFields { get; set; } = new List<string>();
        public List<Dictionary<string, string>> Users { get; set; } = new List<Dictionary<string, string>>();
        public List<string> Messages { get; set; } = new List<string>();
    }

    public class Program
    {
        private readonly string dataFile;
        private readonly State state;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<Dictionary<string, string>> pendingUsers = new List<Dictionary<string, string>>();

        public Program(string dataFile)
        {
            this.dataFile = dataFile;
            state = JsonConvert.DeserializeObject<State>(File.ReadAllText(dataFile));
        }

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Pure Access stand-in listening on 127.0.0.1:" + args[0]);
            new Program(args[1]).Serve(listener);
        }

        public void Serve(TcpListener listener)
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("request failed: " + e.Message);
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            var requestLine = reader.ReadLine().Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string length;
            var body = new char[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
                read += reader.Read(body, read, body.Length - read);

            var path = requestLine[1].Split('?');
            var parameters = Parse(path.Length > 1 ? path[1] : string.Empty);
            foreach (var pair in Parse(new string(body)))
                parameters[pair.Key] = pair.Value;
            var cookies = new Dictionary<string, string>();
            if (headers.ContainsKey("Cookie"))
                foreach (var cookie in headers["Cookie"].Split(';').Select(c => c.Trim().Split(new[] { '=' }, 2)).Where(c => c.Length == 2))
                    cookies[cookie[0]] = cookie[1];

            var setCookies = new List<string>();
            int status = 200;
            string content;
            lock (state)
            {
                content = Handle(path[0], parameters, headers, cookies, setCookies, ref status);
            }
            Console.WriteLine(requestLine[0] + " " + path[0] + " -> " + status);

            var bytes = Encoding.UTF8.GetBytes(content);
            var response = new StringBuilder();
            response.Append("HTTP/1.1 " + status + (status == 200 ? " OK" : " Unauthorized") + "\r\n");
            response.Append("Content-Type: " + (path[0] == "/version.jsp" ? "text/html" : "application/json") + "; charset=utf-8\r\n");
            foreach (var cookie in setCookies)
                response.Append("Set-Cookie: " + cookie + "\r\n");
            response.Append("Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            var head = Encoding.ASCII.GetBytes(response.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static Dictionary<string, string> Parse(string encoded)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in encoded.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2)))
                values[Decode(pair[0])] = pair.Length > 1 ? Decode(pair[1]) : string.Empty;
            return values;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private bool UsesBasicAuth()
        {
            var parts = state.Version.Split('.');
            int major = int.Parse(parts[0]);
            return major > 2 || (major == 2 && int.Parse(parts[1]) > 11);
        }

        private bool IsSignedIn(Dictionary<string, string> headers, Dictionary<string, string> cookies)
        {
            if (UsesBasicAuth())
            {
                string authorization;
                var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(state.Username + ":" + state.Password));
                return headers.TryGetValue("Authorization", out authorization) && authorization == expected;
            }
            string username, token;
            return cookies.TryGetValue("username", out username) && username == state.Username &&
                   cookies.TryGetValue("utoken", out token) && tokens.Contains(token);
        }

        private static string Failure(string message, ref int status)
        {
            status = 401;
            return JsonConvert.SerializeObject(new { success = false, message });
        }

        private string Handle(string path, Dictionary<string, string> parameters, Dictionary<string, string> headers,
            Dictionary<string, string> cookies, List<string> setCookies, ref int status)
        {
            if (path == "/version.jsp")
                return "<html><body><p>Version: " + state.Version + "</p></body></html>";
            if (path == "/login")
            {
                if (UsesBasicAuth() || parameters.GetValueOrDefault("username") != state.Username || parameters.GetValueOrDefault("pwd") != state.Password)
                    return Failure("bad login", ref status);
                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                setCookies.Add("username=" + state.Username + ";Path=/");
                setCookies.Add("utoken=" + token + ";Path=/");
                return JsonConvert.SerializeObject(new { success = true });
            }
            if (!IsSignedIn(headers, cookies))
                return Failure("not signed in", ref status);
            if (path == "/getTenantForUser")
            {
                if (parameters.GetValueOrDefault("username") != state.Username)
                    return Failure("unknown user", ref status);
                return JsonConvert.SerializeObject(new { Result = new[] { new { Name = state.TenantName, Id = state.TenantId } } });
            }
            if (path == "/saveADGroupFields" || path == "/postADMessage" || path.StartsWith("/update"))
                return Change(path, parameters);
            if (parameters.GetValueOrDefault("tenantId") != state.TenantId.ToString())
                return Failure("unknown tenant", ref status);

            switch (path)
            {
                case "/getADConfigurationByTenantId":
                    return JsonConvert.SerializeObject(new
                    {
                        Result = new
                        {
                            Id = 1,
                            TenantId = state.TenantId,
                            PollInterval = state.PollInterval,
                            SynchInterval = state.SynchInterval,
                            Update = state.ConfigUpdate
                        }
                    });
                case "/getADFieldMapping":
                    // The lists go as JSON text inside a string, as the pod un-escapes them.
                    return JsonConvert.SerializeObject(new
                    {
                        Result = new
                        {
                            adFields = JsonConvert.SerializeObject(state.ADFields),
                            tenantId = state.TenantId,
                            id = 1,
                            adFieldMapping = JsonConvert.SerializeObject(state.FieldMappings),
                            Update = state.FieldsUpdate
                        }
                    });
                case "/getADGroupMapping":
                    // A mapping names its directory group; the pod needs the guid it uploaded for it.
                    var mappings = from mapping in state.GroupMappings
                                   from adGroup in state.ADGroups
                                   where adGroup["name"] == mapping.ADGroup
                                   select new { mapping.PAGroupId, ADGroupGUID = adGroup["guid"], TenantId = state.TenantId, mapping.PAName };
                    return JsonConvert.SerializeObject(new
                    {
                        Result = new
                        {
                            tenantId = state.TenantId,
                            id = 1,
                            AdGroupMapping = JsonConvert.SerializeObject(mappings.ToList()),
                            Update = state.GroupsUpdate
                        }
                    });
                default:
                    return Change(path, parameters);
            }
        }

        private string Change(string path, Dictionary<string, string> parameters)
        {
            switch (path)
            {
                case "/saveADFields":
                    state.ADFields = JsonConvert.DeserializeObject<List<string>>(parameters["fields"]);
                    state.FieldsUpdate = false;
                    break;
                case "/saveADGroups":
                    var groups = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(parameters["groups"]);
                    if (parameters["isFirstGroupChunk"] == "true")
                        state.ADGroups.Clear();
                    state.ADGroups.AddRange(groups);
                    state.GroupsUpdate = false;
                    break;
                case "/doADFullSyncChunk":
                    pendingUsers.AddRange(JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(parameters["users"]));
                    if (parameters["isFullSyncComplete"] != "true")
                        return JsonConvert.SerializeObject(new { success = true });
                    state.Users = pendingUsers.GroupBy(user => user["adGUID"]).Select(same => same.First()).ToList();
                    pendingUsers.Clear();
                    state.ConfigUpdate = false;
                    break;
                case "/doADPartialSync":
                    foreach (var user in JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(parameters["users"]))
                    {
                        state.Users.RemoveAll(known => known["adGUID"] == user["adGUID"]);
                        state.Users.Add(user);
                    }
                    break;
                case "/saveADGroupFields":
                    state.ADGroupFields = JsonConvert.DeserializeObject<List<string>>(parameters["fields"]);
                    break;
                case "/postADMessage":
                    Console.WriteLine("message: " + parameters["message"]);
                    state.Messages.Add(parameters["message"]);
                    break;
                case "/updateADConfig":
                    state.ConfigUpdate = true;
                    break;
                case "/updateADFields":
                    state.FieldsUpdate = true;
                    break;
                case "/updateADGroups":
                    state.GroupsUpdate = true;
                    break;
            }
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(state, Formatting.Indented));
            return JsonConvert.SerializeObject(new { success = true });
        }
    }

    internal static class DictionaryExtensions
    {
        public static string GetValueOrDefault(this Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }
}
