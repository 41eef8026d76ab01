/*
 * Runs the site under test for the "site" collection and stops it at the end. The constructor
 * picks two loopback ports and copies the site's files into a new temporary folder. It starts the
 * StandIn process and waits for its ready line, then runs start.sh and waits for "Site ready".
 * Finally it opens the SQLite database named in Configuration.xml and points the mail settings at
 * an in-process SMTP sink. Tests use the shared Db, Client, AddUser, AddTenant, SignIn and StandIn
 * members against this one site, and Dispose stops both processes and deletes the folder. SmtpSink
 * answers SMTP on a background thread and keeps each mail's text for WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Encryption;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>
    /// Starts the real site as the README does (start.sh) on a copy of src/ with a fresh App_Data, an SMTP sink and the
    /// stand-in server (stubs/StandIn) for the outside servers, which the site's settings point at.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// process runs start.sh under bash; standIn runs StandIn.exe under mono.
        /// </summary>
        private readonly Process process, standIn;

        public SiteFixture()
        {
            // Both ports are chosen before any process starts, because Web.config and the start
            // commands are built with them.
            Port = FreePort();
            StandInPort = FreePort();
            // The "n" format gives 32 hex digits without dashes, so each fixture run gets its own
            // folder.
            SiteDir = Path.Combine(Path.GetTempPath(), "idp-site-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(SiteDir);
            // standin.json has to exist before StandIn starts, since its path is passed on the
            // command line; at this point it holds the three empty lists.
            SaveStandIn();
            // Runs the built StandIn.exe from stubs/StandIn/bin/Debug/net48 with the port and the
            // data file path as arguments.
            standIn = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Paths.Root, "stubs", "StandIn", "bin", "Debug", "net48", "StandIn.exe")}\" {StandInPort} \"{StandInFile}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("Stand-in ready", standIn.StandardOutput.ReadLine());
            var src = Path.Combine(Paths.Root, "src");
            // No database or Configuration.xml is copied into App_Data; ConfigFile is read only
            // after the site reports ready.
            Directory.CreateDirectory(Path.Combine(SiteDir, "App_Data"));
            foreach (var name in new[] { "Views", "content" })
            {
                Copy(Path.Combine(src, name), Path.Combine(SiteDir, name));
            }

            foreach (var name in new[] { "schema.sql", "create-config.sh" })
            {
                File.Copy(Path.Combine(src, "App_Data", name), Path.Combine(SiteDir, "App_Data", name));
            }

            Copy(Path.Combine(src, "App_Data", "EmailTemplates"), Path.Combine(SiteDir, "App_Data", "EmailTemplates"));
            File.Copy(Path.Combine(src, "Global.asax"), Path.Combine(SiteDir, "Global.asax"));
            File.WriteAllText(Path.Combine(SiteDir, "Web.config"), File.ReadAllText(Path.Combine(src, "Web.config")).Replace("127.0.0.1:5080", "127.0.0.1:" + Port).Replace("http://127.0.0.1:5081/", StandInUrl + "/"));
            // bin is linked rather than copied, so the site runs the binaries already in src/bin,
            // and SKIP_BUILD is set below.
            Symlink(Path.Combine(src, "bin"), Path.Combine(SiteDir, "bin"));
            Mail = new SmtpSink();
            // start.sh gets the port as its argument and the site folder, the skip-build flag and
            // the StandIn port through environment variables.
            var start = new ProcessStartInfo("bash", Path.Combine(Paths.Root, "start.sh") + " " + Port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["SITE_DIR"] = SiteDir;
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            start.EnvironmentVariables["STANDIN_PORT"] = StandInPort.ToString();
            process = Process.Start(start);
            // Standard error is drained in the background; without that the child could block once
            // the pipe buffer fills.
            process.BeginErrorReadLine();
            string line;
            // Reads standard output until a line starts with "Site ready"; if the output ends
            // first, line is null and the assertion below fails.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Site ready"))
            {
            }

            Assert.NotNull(line);
            // Further output is copied to Stream.Null without being awaited, so the pipe keeps
            // draining for the rest of the run.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            // The connection string comes from the first ConnectionString element in the
            // Configuration.xml the site wrote.
            var connection = Regex.Match(File.ReadAllText(ConfigFile), "<ConnectionString>(.*)</ConnectionString>").Groups[1].Value;
            Db = new SqliteDataProvider(connection);
            // Mail settings are stored as IdP_SystemSettings rows, with MailPort set to the sink's
            // port.
            SetSetting("MailHost", "127.0.0.1");
            SetSetting("MailPort", Mail.Port.ToString());
            SetSetting("MailSenderAddress", "idp@example.test");
        }

        public int Port { get; }

        public string SiteDir { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        public string ConfigFile => Path.Combine(SiteDir, "App_Data", "Configuration.xml");

        /// <summary>
        /// Opened on the site's own database and shared by all tests.
        /// </summary>
        public SqliteDataProvider Db { get; }

        public int StandInPort { get; }

        /// <summary>The stand-in's address: Web.config's outside URLs (Azure AD sign-in and Graph, cloud home) point under it.</summary>
        public string StandInUrl => "http://127.0.0.1:" + StandInPort;

        /// <summary>The stand-in's data: "users" (id, email, given_name, family_name, password), "clients" (id, secret,
        /// redirect_uris), "directory" (Graph users: objectId, userPrincipalName, givenName, surname, displayName, mail).
        /// After changing it, call SaveStandIn.</summary>
        public JObject StandIn { get; } = new JObject { ["users"] = new JArray(), ["clients"] = new JArray(), ["directory"] = new JArray() };

        /// <summary>
        /// Kept inside SiteDir, so Dispose removes it with the folder.
        /// </summary>
        private string StandInFile => Path.Combine(SiteDir, "standin.json");

        public SmtpSink Mail { get; }

        /// <summary>A browser-like client: its own cookies, no automatic redirects.</summary>
        public HttpClient Client() => new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };

        /// <summary>
        /// Builds an active, activated local user named "Test User" with a hashed password and adds
        /// it through UserManagement; a failed add fails the test with the returned error. Admin
        /// rights are set by a separate UPDATE afterwards.
        /// </summary>
        public User AddUser(string email, string password, bool isActive = true, bool isAdmin = false)
        {
            var user = new User { Email = email, FirstName = "Test", LastName = "User", DisplayName = "Test User", Password = PasswordHash.HashPassword(password), IsActive = isActive, IsActivated = true, DirectoryTypeId = DirectoryType.Local };
            Assert.True(new UserManagement(new SqliteQueryBuilder(), Db).AddUser(user, out _, out var error), error);
            if (isAdmin)
            {
                Db.ExecuteNonQuery(new SqlQuery("UPDATE IdP_User SET IsAdmin = 1 WHERE Id = @p0", user.UserId));
            }

            return user;
        }

        /// <summary>A tenant (client site) at the given address with its own database; the users get access to it. Returns the client id.</summary>
        public Guid AddTenant(string dns, string clientSecret, Guid? owner = null, params Guid[] members)
        {
            Guid tenantId = Guid.NewGuid(), clientId = Guid.NewGuid();
            var tenantDb = "Data Source=" + Path.Combine(SiteDir, "App_Data", "tenant-" + clientId.ToString("n") + ".db");
            Assert.True(Db.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_Tenant (Id, TenantIdentifier, Subdomain, DNS) VALUES (@p0, '', @p1, @p2)", tenantId, new Uri(dns).Host, dns)).Status);
            Assert.True(Db.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_TenantInfo (Id, TenantId, UserId, ClientSecret, ConnectionString, TenantStatus, CreatedDate) VALUES (@p0, @p1, @p2, @p3, @p4, 1, @p5)", clientId, tenantId, owner, clientSecret, tenantDb, DateTime.UtcNow)).Status);
            foreach (var member in members)
            {
                Assert.True(Db.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_TenantUser (Id, UserId, TenantInfoId, IsActive) VALUES (@p0, @p1, @p2, 1)", Guid.NewGuid(), member, clientId)).Status);
            }

            return clientId;
        }

        public System.Data.DataTable Query(string sql, params object[] values)
        {
            // A failed query fails the test, with the exception text as the message.
            var result = Db.ExecuteReaderQuery(new SqlQuery(sql, values));
            Assert.True(result.Status, result.Exception?.ToString());
            return result.DataTable;
        }

        /// <summary>Signs the client in through the login form; returns the response (a redirect when it worked).</summary>
        public System.Threading.Tasks.Task<HttpResponseMessage> SignIn(HttpClient client, string email, string password, string url = "/login")
        {
            // remember is always false; url lets tests post to other login routes.
            return client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { { "email", email }, { "password", password }, { "remember", "false" } }));
        }

        /// <summary>A client signed in through the login form.</summary>
        public async System.Threading.Tasks.Task<HttpClient> SignedIn(string email, string password)
        {
            var client = Client();
            // Only a 302 Found counts as a successful sign-in here.
            Assert.Equal(HttpStatusCode.Found, (await SignIn(client, email, password)).StatusCode);
            return client;
        }

        /// <summary>Form content from name, value, name, value, ...</summary>
        public static FormUrlEncodedContent Form(params string[] pairs)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Pairs are read two at a time; an odd last name has no value and is dropped, e.g.
            // ("a", "1", "b") → a=1 only.
            for (var i = 0; i + 1 < pairs.Length; i += 2)
            {
                fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }

            return new FormUrlEncodedContent(fields);
        }

        public void SetSetting(string key, string value)
        {
            // INSERT OR REPLACE stamps the row with the current UTC time as ModifiedDate.
            Assert.True(Db.ExecuteNonQuery(new SqlQuery("INSERT OR REPLACE INTO IdP_SystemSettings (Key, Value, ModifiedDate) VALUES (@p0, @p1, @p2)", key, value, DateTime.UtcNow)).Status);
        }

        /// <summary>Adds an entry (an object serialized as the stand-in reads it) to one of its lists and saves.</summary>
        public void AddToStandIn(string list, object entry)
        {
            ((JArray)StandIn[list]).Add(JObject.FromObject(entry));
            // The entry is serialized with JObject.FromObject, so its property names are used as
            // declared, and the whole file is rewritten at once.
            SaveStandIn();
        }

        /// <summary>
        /// Overwrites standin.json with the full StandIn object.
        /// </summary>
        public void SaveStandIn() => File.WriteAllText(StandInFile, StandIn.ToString());

        /// <summary>The requests the stand-in received so far: method, url (path and query), body.</summary>
        public JArray StandInReceived() => JArray.Parse(new WebClient().DownloadString(StandInUrl + "/_received"));

        public void Dispose()
        {
            // Sends SIGTERM to the bash process and waits up to 20 s for it. StandIn is then
            // killed and the mail listener stopped, and the folder is deleted last, after the
            // processes using it.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
            standIn.Kill();
            Mail.Dispose();
            Directory.Delete(SiteDir, true);
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose a free port, which is read and released; a
            // port of 60000 or above causes another try.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port < 60000 ? port : FreePort();
        }

        private static void Copy(string from, string to)
        {
            // Copies a tree recursively, keeping each file's path relative to from:
            // "/r/src/Views/Home/a.cshtml" → to + "/Home/a.cshtml". File.Copy does not overwrite,
            // which holds in the fresh folder.
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>
        /// Creates a symbolic link with ln -s and waits for it.
        /// </summary>
        private static void Symlink(string target, string link) => Process.Start("ln", $"-s \"{target}\" \"{link}\"").WaitForExit();
    }

    /// <summary>Receives the site's mails on 127.0.0.1 and keeps each message's text.</summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose the port, which Port reads after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// The listener is started before the thread, so Port is ready when the constructor
        /// returns.
        /// </summary>
        public SmtpSink()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Serve and WaitFor lock on this list for each access.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>The first mail to that address whose text contains the given text, waiting a little for it.</summary>
        public string WaitFor(string to, string contains = "")
        {
            // Polls 100 times, 100 ms apart, about ten seconds in all. The text matches anywhere
            // in the decoded mail, headers included, and the first match in arrival order is
            // returned, so an earlier mail with the same text also matches. The default "" matches
            // any mail to that address; null comes back after the timeout.
            for (var i = 0; i < 100; i++)
            {
                lock (Messages)
                {
                    var found = Messages.Find(m => m.Contains(to) && m.Contains(contains));
                    if (found != null)
                    {
                        return found;
                    }
                }

                Thread.Sleep(100);
            }

            return null;
        }

        public void Dispose() => listener.Stop();

        // Headers as sent, a base64 body decoded.
        private static string Decode(string message)
        {
            // Headers end at the first blank line. Only if they name base64 transfer encoding is
            // the rest trimmed, decoded as UTF-8 and joined back; FromBase64String skips the line
            // breaks inside.
            var split = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0 || !message.Substring(0, split).Contains("Content-Transfer-Encoding: base64"))
            {
                return message;
            }

            return message.Substring(0, split) + "\r\n\r\n" + Encoding.UTF8.GetString(Convert.FromBase64String(message.Substring(split).Trim()));
        }

        /// <summary>
        /// Serves one connection at a time. It greets with 220 and answers DATA with 354, then
        /// stores the lines up to a lone "." as sent. QUIT gets 221 and closes, and every other
        /// command gets 250. Stopping the listener makes AcceptTcpClient throw, and the catches let
        /// the thread end quietly.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.ASCII))
                    using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 sink");
                        var message = new StringBuilder();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Commands are compared in upper case, so "data" or "quit" in lower
                            // case is recognized too.
                            var command = line.ToUpperInvariant();
                            if (command.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go");
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    message.Append(line).Append("\r\n");
                                }

                                lock (Messages)
                                {
                                    Messages.Add(Decode(message.ToString()));
                                }

                                writer.WriteLine("250 ok");
                            }
                            else if (command.StartsWith("QUIT"))
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                            {
                                // EHLO gets a single "250 sink" line, which announces no
                                // extensions.
                                writer.WriteLine(command.StartsWith("EHLO") ? "250 sink" : "250 ok");
                            }
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// xUnit creates one SiteFixture for every class marked [Collection("site")] and runs those
    /// classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
