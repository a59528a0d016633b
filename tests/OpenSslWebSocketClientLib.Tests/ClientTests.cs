using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenSslWebSocketClientLib;
using Xunit;

namespace OpenSslWebSocketClientLib.Tests
{
    public class ClientTests
    {
        private static readonly string CertFile = TrustServerCertificate();
        /// <summary>
        /// Keep-alive of one second: the server pings every second and drops a client that has not
        /// answered within another second.
        /// </summary>
        private static readonly int Port = StartServer(TimeSpan.FromSeconds(1));
        /// <summary>
        /// Ten minutes: no ping reaches this server's clients during a test.
        /// </summary>
        private static readonly int QuietPort = StartServer(TimeSpan.FromMinutes(10));
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private readonly BlockingCollection<object> _received = new BlockingCollection<object>();
        private readonly BlockingCollection<Exception> _errors = new BlockingCollection<Exception>();
        private readonly SemaphoreSlim _closed = new SemaphoreSlim(0);

        /// <summary>
        /// Binds to glibc by name, so these tests only run on Linux.
        /// </summary>
        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        private static string TrustServerCertificate()
        {
            // OpenSSL reads SSL_CERT_FILE from the native environment
            var certFile = Path.GetTempFileName();
            File.WriteAllText(certFile, EchoServer.EchoServer.Certificate.ExportCertificatePem());
            setenv("SSL_CERT_FILE", certFile, 1);
            return certFile;
        }

        private static int StartServer(TimeSpan keepAlive)
        {
            // Take a free port, then serve on it
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is free only until the server binds it; another process could take it in
            // between.
            listener.Stop();
            EchoServer.EchoServer.Start(port, keepAlive);
            return port;
        }

        private OpenSslWebSocketClient Client(string path = "/ws", int port = 0, string host = "localhost")
        {
            var client = new OpenSslWebSocketClient(host, port == 0 ? Port : port, path);
            // Text and binary both go into one queue, so Next returns either a string or a byte
            // array.
            client.OnMessage(_received.Add);
            client.OnBinary(_received.Add);
            client.OnError(_errors.Add);
            client.OnClose(() => _closed.Release());
            return client;
        }

        private object Next()
        {
            Assert.True(_received.TryTake(out var item, Wait), "no message came back");
            return item;
        }

        [Fact]
        public void ConnectSendsAddedHeadersOrCustomRequest()
        {
            using var client = Client();
            client.AddHeader("Sec-WebSocket-Protocol", "first");
            client.AddHeader("Sec-WebSocket-Protocol", "chat");
            client.Connect();
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols", client.customRes);
            Assert.Contains("Sec-WebSocket-Protocol: chat\r\n", client.customRes);

            using var custom = Client();
            // customReq is sent as the whole upgrade request, so the protocol the server answers
            // with can only come from this text.
            custom.customReq = "GET /ws HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Protocol: custom\r\n\r\n";
            custom.Connect();
            Assert.Contains("Sec-WebSocket-Protocol: custom\r\n", custom.customRes);
        }

        [Fact]
        public void ConnectFailuresThrowWithOpenSSLReason()
        {
            // A peer that does not speak TLS
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using var peer = listener.AcceptTcpClient();
                peer.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\n\r\n"));
            });
            var plain = Client(port: ((IPEndPoint)listener.LocalEndpoint).Port);
            // No OpenSSL error is reported before any connect has failed.
            Assert.Null(plain.GetOpenSSLError());
            // The peer answers in plain HTTP, so the TLS handshake cannot succeed.
            Assert.Equal("TLS handshake failed", Assert.Throws<Exception>(plain.Connect).Message);
            Assert.Contains("SSL routines", plain.GetOpenSSLError());
            listener.Stop();

            // A name the server's certificate does not hold
            var wrongName = Client(host: "127.0.0.1");
            Assert.Equal("TLS handshake failed", Assert.Throws<Exception>(wrongName.Connect).Message);
            Assert.Contains("certificate verify failed", wrongName.GetOpenSSLError());

            // A path the server does not serve
            var ex = Assert.Throws<Exception>(Client("/nope").Connect);
            Assert.StartsWith("Handshake failed: HTTP/1.1 404", ex.Message);
        }

        [Fact]
        public void SendTextEchoesInOrder()
        {
            using var client = Client();
            client.Connect();
            client.SendText("one");
            client.SendText("two");
            client.SendText("three");
            Assert.Equal(new object[] { "one", "two", "three" }, new[] { Next(), Next(), Next() });
        }

        [Fact]
        public void SendBinaryAtEachLengthForm()
        {
            using var client = Client();
            client.Connect();
            // 125 is the largest 7-bit length, 126 the smallest with a 16-bit length, 65535 the
            // largest 16-bit one, and 70000 needs the 64-bit form.
            foreach (var length in new[] { 125, 126, 65535, 70000 })
            {
                var data = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
                client.SendBinary(data);
                Assert.Equal(data, Next());
            }
        }

        [Fact]
        public void SendArrayFragmentsComeBackAsOneMessage()
        {
            using var client = Client();
            client.Connect();

            // A text message in two fragments, masked with a zero key
            client.SendArray(new byte[] { 0x01, 0x83, 0, 0, 0, 0, (byte)'H', (byte)'e', (byte)'l' }, 9);
            client.SendArray(new byte[] { 0x80, 0x82, 0, 0, 0, 0, (byte)'l', (byte)'o' }, 8);
            Assert.Equal("Hello", Next());
        }

        [Fact]
        public void PingPongAndServerPingsKeepTheConnection()
        {
            using var client = Client();
            client.Connect();
            client.SendPing();
            client.SendPong();

            // Idle past the server's keep-alive interval and timeout
            Thread.Sleep(3000);
            client.SendText("still here");
            Assert.Equal("still here", Next());
            Assert.Empty(_errors);
        }

        [Fact]
        public void ServerCloseFrameClosesTheClient()
        {
            var client = Client();
            client.Connect();

            // The server answers this close frame with its own
            client.SendArray(new byte[] { 0x88, 0x80, 0, 0, 0, 0 }, 6);
            Assert.True(_closed.Wait(Wait));
            Assert.Empty(_errors);

            // The connection is gone, so a later send goes nowhere
            client.SendText("after close");
        }

        [Fact]
        public void FailureInTheReceiveLoopReportsThenCloses()
        {
            var client = Client();
            client.OnMessage(m => throw new InvalidOperationException(m));
            client.Connect();
            client.SendText("boom");
            // The handler's exception must reach OnError unchanged, and then OnClose must fire.
            Assert.True(_closed.Wait(Wait));
            Assert.Equal("boom", Assert.IsType<InvalidOperationException>(Assert.Single(_errors)).Message);
        }

        [Fact]
        public async Task CloseReturnsPromptlyAndFiresOnClose()
        {
            // A server whose keep-alive pings do not wake the receive loop in time
            var client = Client(port: QuietPort);
            client.Connect();
            client.SendText("hello");
            Assert.Equal("hello", Next());
            // Close runs on another thread under a timeout, so a Close that blocks fails the test
            // instead of hanging it.
            await Task.Run(client.Close).WaitAsync(Wait);
            client.Dispose();
            // A count of one means OnClose fired exactly once across both Close and Dispose.
            Assert.Equal(1, _closed.CurrentCount);
            Assert.Empty(_errors);
        }
    }
}
