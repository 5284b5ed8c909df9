/*
 * Starts the WebSocketsCmd executable under mono once for the ServerTests class and talks to it on
 * port 4433 over TLS, both as a WebSocket client and as a raw HTTP client. RunningServer blocks
 * until the port accepts connections and kills the process on disposal. Test parallelization is
 * off for the assembly, so facts never share the port at the same time. Client performs the
 * upgrade handshake by hand, sends masked text frames and reads single unmasked replies. Call
 * wraps requests as FUNC_ID/FUNC_ARGS/FUNC_CALLBACK JSON whose answers end in # plus the callback
 * name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using PrivoRio.Tests;
using WebSocketsCmd.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebSocketsCmd.Tests
{
    /// <summary>
    /// WebSocketsCmd.exe started as the README says, for the tests of one class.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        private readonly Process process;

        public RunningServer()
        {
            // The exe is located relative to the test certificate folder, in the Debug net48 build
            // output, so that project must be built first.
            var exe = Path.Combine(TestCerts.Folder, "..", "..", "003_WebSocketsCmd", "bin", "Debug", "net48", "WebSocketsCmd.exe");
            // The working directory is the exe's folder, so relative paths resolve there.
            // MONO_IOMAP=all asks mono to map Windows-style path separators and case.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" noUI") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
            // Polls up to 100 times, 200 ms apart (about 20 seconds). A refused connect throws
            // SocketException and is retried; after the last try a TimeoutException is thrown.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 4433).Close();
                    return;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            throw new TimeoutException("WebSocketsCmd did not listen on 4433");
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    /// <summary>
    /// A WebSocket client over TLS, written by hand so that Origin and User-Agent are the test's.
    /// </summary>
    internal class Client : IDisposable
    {
        private readonly TcpClient tcp = new TcpClient("127.0.0.1", 4433);
        private readonly SslStream ssl;

        public Client(string origin = "https://shop.example", bool userAgent = true)
        {
            // A 10-second receive timeout makes a missing reply fail the test instead of hanging
            // it.
            tcp.ReceiveTimeout = 10000;
            // The server certificate is accepted only when its hash equals that of localhost.cer,
            // not through chain validation.
            ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => c.GetCertHashString() == TestCerts.Load("localhost.cer").GetCertHashString());
            ssl.AuthenticateAsClient("localhost");
            // The key is 16 random GUID bytes in Base64, as the WebSocket handshake requires.
            // Origin is the value the licence tests vary, and User-Agent can be left out.
            var request = "GET /connect HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\n"
                + "Sec-WebSocket-Key: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\nOrigin: " + origin + "\r\n"
                + (userAgent ? "User-Agent: test\r\n" : "") + "\r\n";
            Write(Encoding.ASCII.GetBytes(request));
            // The status line must contain 101 (Switching Protocols) before any frame is sent.
            Assert.Contains(" 101 ", ReadHeader(ssl));
        }

        /// <summary>
        /// Reads one byte at a time until the blank line that ends the headers, so no frame bytes
        /// after them are consumed.
        /// </summary>
        public static string ReadHeader(Stream stream)
        {
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)stream.ReadByte());
            return sb.ToString();
        }

        private void Write(byte[] bytes) => ssl.Write(bytes, 0, bytes.Length);

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            // A stream read may return fewer bytes than asked, so this loops until count bytes
            // have arrived.
            for (int read = 0; read < count;) read += ssl.Read(buffer, read, count - read);
            return buffer;
        }

        /// <summary>
        /// Sends the text as one final text frame (0x81) with the mask bit set, as a client must.
        /// Under 126 bytes the length fits in the second byte; longer payloads use the 126 marker
        /// and a 16-bit big-endian length, so 300 bytes gives 0xFE, 0x01, 0x2C. Payload byte i is
        /// XORed with mask[i % 4].
        /// </summary>
        public string Ask(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            var mask = new byte[] { 1, 2, 3, 4 };
            var frame = new MemoryStream();
            frame.WriteByte(0x81);
            if (data.Length < 126) frame.WriteByte((byte)(0x80 | data.Length));
            else { frame.WriteByte(0x80 | 126); frame.WriteByte((byte)(data.Length >> 8)); frame.WriteByte((byte)data.Length); }
            frame.Write(mask, 0, 4);
            frame.Write(data.Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray(), 0, data.Length);
            Write(frame.ToArray());

            // The reply is read as one frame with its opcode and fin bits ignored. In the low 7
            // bits of the second byte, 126 means a 16-bit length follows and 127 a 64-bit one,
            // both big-endian.
            var head = Read(2);
            long length = head[1] & 0x7F;
            if (length == 126) { var l = Read(2); length = (l[0] << 8) | l[1]; }
            else if (length == 127) length = Read(8).Aggregate(0L, (a, b) => (a << 8) | b);
            return Encoding.UTF8.GetString(Read((int)length));
        }

        public string Call(int id, params string[] args)
        {
            // The answer must end with #cb, and those three characters are cut off before the
            // result is returned.
            var answer = Ask(JsonConvert.SerializeObject(new { FUNC_ID = id, FUNC_ARGS = args, FUNC_CALLBACK = "cb" }));
            Assert.EndsWith("#cb", answer);
            return answer.Substring(0, answer.Length - 3);
        }

        public void Dispose()
        {
            ssl.Dispose();
            tcp.Close();
        }
    }

    public class ServerTests : IClassFixture<RunningServer>
    {
        [Fact]
        public void PingGetsPong()
        {
            using (var client = new Client())
            {
                Assert.Equal("pong", client.Ask("ping"));
            }
        }

        [Fact]
        public void CheckPluginAndVersionAnswer()
        {
            using (var client = new Client())
            {
                // Function 7 answers the signer's STRING_KEY_DA_DUOC_KICHHOAT constant, and
                // function 11 answers the version string.
                Assert.Equal(DocumentSigner.STRING_KEY_DA_DUOC_KICHHOAT, client.Call(7));
                Assert.Equal("1.0.2", client.Call(11));
            }
        }

        [Fact]
        public void LicenceNotSignedByExpectedCertificateIsRefused()
        {
            // A licence for any domain is signed with the test signer instead of the certificate
            // the server expects.
            var licence = Encoding.UTF8.GetBytes("<license><domain>*</domain><validFrom>01/01/2020</validFrom><validTo>01/01/2099</validTo></license>");
            Assert.Equal(0, new Xml(licence).Sign(out var signed, TestCerts.Signer(), null));
            using (var client = new Client())
            {
                // Installing it through function 6 answers code -1, and a later PDF signing
                // through function 2 is still refused with the domain message.
                Assert.Equal(-1, (int)JObject.Parse(client.Call(6, Convert.ToBase64String(signed)))["code"]);
                Assert.Contains("Domain chua được cấp phép", client.Call(2, TestFiles.B64(TestFiles.Pdf(1))));
            }
        }

        [Fact]
        public void SigningFromOriginWithoutLicenceIsRefused()
        {
            using (var client = new Client("https://nolicence.example"))
            {
                // From an origin without a licence, signing answers code -1 and a desc that ends
                // with that origin.
                var answer = JObject.Parse(client.Call(2, TestFiles.B64(TestFiles.Pdf(1))));
                Assert.Equal(-1, (int)answer["code"]);
                Assert.Equal("Domain chua được cấp phép https://nolicence.example", (string)answer["desc"]);
            }
        }

        [Fact]
        public void SignMessageAnswersWithAndWithoutUserAgent()
        {
            using (var client = new Client())
            {
                // The signature after the signedmessage: prefix is checked against the original
                // text, including its non-ASCII characters.
                var answer = client.Call(13, "xin chào");
                Assert.StartsWith("signedmessage:", answer);
                TestFiles.SignedMessage(answer.Substring("signedmessage:".Length), "xin chào");
            }
            // A handshake without a User-Agent header still gets a signed answer.
            using (var client = new Client(userAgent: false))
            {
                Assert.StartsWith("signedmessage:3082", client.Call(13, "hello"));
            }
        }

        [Fact]
        public void InvalidJsonGetsInvalidInput()
        {
            using (var client = new Client())
            {
                // Text that is not JSON is answered with an error text over the same connection.
                Assert.Contains("Invalid input format", client.Ask("{not json"));
            }
        }

        [Fact]
        public void RequestThatFailsIsStillAnswered()
        {
            using (var client = new Client())
            {
                // An object where a string argument is expected makes function 13 fail, yet the
                // reply still ends in #cb and carries code -1.
                var answer = client.Ask("{\"FUNC_ID\":13,\"FUNC_ARGS\":[{\"text\":\"hello\"}],\"FUNC_CALLBACK\":\"cb\"}");
                Assert.EndsWith("#cb", answer);
                Assert.Equal(-1, (int)JObject.Parse(answer.Substring(0, answer.Length - 3))["code"]);
            }
        }

        /// <summary>
        /// Sends one raw request over TLS, accepting any server certificate, and reads until the
        /// server closes the connection.
        /// </summary>
        private static string Http(string request)
        {
            using (var tcp = new TcpClient("127.0.0.1", 4433))
            using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
            {
                ssl.AuthenticateAsClient("localhost");
                var bytes = Encoding.ASCII.GetBytes(request);
                ssl.Write(bytes, 0, bytes.Length);
                return new StreamReader(ssl).ReadToEnd();
            }
        }

        [Fact]
        public void HttpGetServesFileAndOtherRequestGets400()
        {
            // A GET for the exe's config file answers 200, and the body is recognised by its
            // CHANNEL_TYPE entry. A POST to /connect answers 400.
            var page = Http("GET /WebSocketsCmd.exe.config HTTP/1.1\r\nHost: localhost\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", page);
            Assert.Contains("CHANNEL_TYPE", page);
            Assert.StartsWith("HTTP/1.1 400", Http("POST /connect HTTP/1.1\r\nHost: localhost\r\n\r\n"));
        }
    }
}
