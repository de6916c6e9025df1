/*
 * Builds, once for the whole test collection, everything the API needs. That means the database
 * server seeded from the src/Database scripts, a Python SMTP server that stores mail as a Maildir,
 * and the API itself in-process through WebApplicationFactory. The constructor's order matters:
 * connection strings and mail settings go into environment variables before the first CreateClient
 * builds the host, because the host reads its configuration from them. The helpers then encrypt
 * passwords and unwrap tokens the way the API's clients do, sign in, parse responses, and pick
 * reset tokens out of mails. Dispose stops the API first, then the SMTP process and the database
 * server.
 */
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (with src/Database), the SMTP server and the API once for all
    /// tests, and calls the API as its clients do: AES passwords, the token reversed into a bearer.
    /// </summary>
    public sealed class ApiFixture : IDisposable
    {
        /// <summary>
        /// Default password of the seeded accounts; Login and the password tests encrypt it before
        /// sending.
        /// </summary>
        public const string Password = "Passw0rd!";
        private readonly SqlServerStandIn.Server _sqlServer;
        private readonly Process _smtpServer;
        private readonly WebApplicationFactory<Program> _factory;
        /// <summary>
        /// A new temporary folder per fixture holds the database files and the mailbox, so runs
        /// never share state.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("gartatra-tests").FullName;

        public HttpClient Client { get; }
        /// <summary>
        /// Maildir root the SMTP handler writes into; delivered mails appear in its "new"
        /// subfolder.
        /// </summary>
        public string MailboxPath => Path.Combine(_folder, "mail.mbox");

        public ApiFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binary folder to the repository root that contains
            // src/GartaTra.csproj. If no ancestor has it, root becomes null and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(root, "src", "GartaTra.csproj")))
            {
                root = Path.GetDirectoryName(root);
            }
            // Scripts are run in file-name order, so a script named 01 runs before 02.
            var scripts = Directory.GetFiles(Path.Combine(root, "src", "Database"), "*.sql").Order();
            // Port 0 is passed and the real port is read back from _sqlServer.Port.
            _sqlServer = SqlServerStandIn.Server.Start(0, Path.Combine(_folder, "sql"), scripts);
            string server = "127.0.0.1," + _sqlServer.Port;
            // ASP.NET Core maps a double underscore to a colon, so this sets
            // ConnectionStrings:Main for the API.
            Environment.SetEnvironmentVariable("ConnectionStrings__Main", ConnectionString(server, "GalmeLin"));
            Environment.SetEnvironmentVariable("ConnectionStrings__DataMigration", ConnectionString(server, "GalmeLinDataMigration"));
            // The client connection names no database, so queries there must use three-part names
            // such as GalmeLinClient.dbo.
            Environment.SetEnvironmentVariable("ConnectionStrings__Client", ConnectionString(server, null));
            // Every MainDbDetail row is pointed at the server started above, and one parameter
            // fills both the Server and the ConnectionString column.
            Execute("UPDATE MainDbDetail SET Server = @Server, ConnectionString = @Server", new SqlParameter("@Server", server));

            int smtpPort = FreePort();
            string cert = Environment.GetEnvironmentVariable("SMTP_CERT_DIR") ?? "/var/lib/gartatra-smtp";
            _smtpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m aiosmtpd -n -l 127.0.0.1:{smtpPort} --tlscert {cert}/cert.pem --tlskey {cert}/key.pem -c aiosmtpd.handlers.Mailbox {MailboxPath}"));
            // Blocks until the SMTP port accepts connections, so mails sent from the first test
            // find a listener.
            WaitForPort(smtpPort);
            // Hands the SMTP port to the API's staging mail settings and turns IsStagingEmail on.
            Environment.SetEnvironmentVariable("EmailSettings__Staging__Port", smtpPort.ToString());
            Environment.SetEnvironmentVariable("IsStagingEmail", "YES");

            // The host is built on the first CreateClient, after every environment variable above
            // is set.
            _factory = new WebApplicationFactory<Program>();
            Client = _factory.CreateClient();
        }

        public static string ConnectionString(string server, string database)
        {
            return $"Server={server};{(database == null ? "" : "Database=" + database + ";")}User Id=sa;Password=StandIn#1;Encrypt=False";
        }

        /// <summary>Runs SQL on the main database, to arrange or read what a test needs.</summary>
        public object Execute(string sql, params SqlParameter[] parameters)
        {
            // Opens a fresh connection on each call from the variable the constructor set, so it
            // only works once the constructor has run.
            using var connection = new SqlConnection(Environment.GetEnvironmentVariable("ConnectionStrings__Main"));
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            // ExecuteScalar returns the first column of the first row: null when there is no row
            // and DBNull when the value is NULL, which is what the tests' Assert.Null and DBNull
            // checks rely on.
            return command.ExecuteScalar();
        }

        public string Setting(string key)
        {
            // Reads the API host's own configuration, so key and IV values are the ones the API
            // uses; touching Services builds the host if it does not exist yet.
            return ((Microsoft.Extensions.Configuration.IConfiguration)_factory.Services.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration)))[key];
        }

        /// <summary>The password as a client sends it: Base64 of AES-128-CBC with the settings' key and IV.</summary>
        public string EncryptPassword(string password)
        {
            using var aes = Aes.Create();
            // A 16-byte UTF-8 key gives AES-128. EncryptCbc pads with PKCS7, and the IV setting
            // must also be 16 bytes.
            aes.Key = Encoding.UTF8.GetBytes(Setting("KeySettings:AesKey"));
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(Setting("KeySettings:AesIV"))));
        }

        /// <summary>The JWT inside a handed-out token: Base64, then openssl's salted PBKDF2 AES-256-CBC.</summary>
        public string RevealToken(string token)
        {
            // The token is Base64 of a Base64 string. The inner bytes follow openssl's salted
            // layout: an 8-byte header, an 8-byte salt, then the ciphertext.
            byte[] data = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(token)));
            // PBKDF2 with SHA-256 and 10000 iterations yields 48 bytes, split into a 32-byte key
            // and a 16-byte IV.
            byte[] keyAndIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Setting("KeySettings:Pass")), data[8..16], 10000, HashAlgorithmName.SHA256, 48);
            using var aes = Aes.Create();
            aes.Key = keyAndIv[..32];
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], keyAndIv[32..]));
        }

        public async Task<(HttpStatusCode Status, JObject Body)> Login(string email, string password = Password, bool reset = false)
        {
            var response = await Client.PostAsJsonAsync("api/Account/Login", new { Email = email, Password = EncryptPassword(password), Reset = reset });
            // The body is parsed as a JSON object, so an empty or non-object answer throws here.
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>Signs in and answers a client whose requests carry the token as bearer.</summary>
        public async Task<HttpClient> SignedIn(string email)
        {
            var (status, body) = await Login(email);
            // The response body becomes the assertion message, so a failed sign-in shows the API's
            // reason.
            Assert.True(status == HttpStatusCode.OK, body.ToString());
            return Bearer((string)body["DataModel"]["token"]);
        }

        public HttpClient Bearer(string token)
        {
            var client = _factory.CreateClient();
            // The bearer is the revealed JWT, not the token as handed out.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", RevealToken(token));
            return client;
        }

        public static async Task<(HttpStatusCode Status, JToken Body)> Read(Task<HttpResponseMessage> request)
        {
            var response = await request;
            string text = await response.Content.ReadAsStringAsync();
            // An empty body yields a null Body, and callers that index it then throw.
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>The token of the newest reset link mailed to emailTo, or null.</summary>
        public string ResetToken(string emailTo)
        {
            string folder = Path.Combine(MailboxPath, "new");
            // Mails are ordered by write time so LastOrDefault picks the newest match.
            // Quoted-printable soft breaks are removed and =3D turned back into = so the link
            // reads as one piece; only mails with both the To header and "Reset Password" count.
            var mail = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText)
                .Select(text => text.Replace("=\r\n", "").Replace("=\n", "").Replace("=3D", "="))
                .Where(text => text.Contains("To: " + emailTo) && text.Contains("Reset Password"))
                .LastOrDefault() : null;
            // The token is the text between "?token=" and "&&emailTo"; with no matching mail the
            // result is null.
            return mail?.Split("?token=")[1].Split("&&emailTo")[0];
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is released again by
            // Stop.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // 100 tries 100 ms apart give the SMTP server about ten seconds to start.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect means the port is listening, and the client is closed
                    // at once.
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The SMTP server did not start on port " + port);
        }

        public void Dispose()
        {
            // The API goes first so that it stops before the servers it talks to.
            _factory.Dispose();
            _smtpServer.Kill();
            _sqlServer.Dispose();
        }
    }

    /// <summary>
    /// Every class marked Collection("api") receives this one ApiFixture instance. Their tests run
    /// one after another, and the fixture is disposed after the last of them.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
