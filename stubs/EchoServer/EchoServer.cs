// Stand-in for the wss:// server that a user of OpenSslWebSocketClientLib connects to: Kestrel with a
// self-signed certificate made at start, on 127.0.0.1, echoing each WebSocket message at /ws.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace EchoServer
{
    public static class EchoServer
    {
        public static readonly X509Certificate2 Certificate = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        public static void Main(string[] args)
        {
            // Clients trust the certificate through OpenSSL's SSL_CERT_FILE
            var certFile = Path.Combine(Path.GetTempPath(), "EchoServer.pem");
            File.WriteAllText(certFile, Certificate.ExportCertificatePem());
            Console.WriteLine("SSL_CERT_FILE=" + certFile);
            Start(int.Parse(args[0]), TimeSpan.FromSeconds(10)).WaitForShutdown();
        }

        public static WebApplication Start(int port, TimeSpan keepAlive)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(Certificate)));
            var app = builder.Build();

            // Ping each client; one that does not answer with the ping's data within the timeout is dropped
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = keepAlive, KeepAliveTimeout = keepAlive });
            app.Map("/ws", async context =>
            {
                var protocols = context.WebSockets.WebSocketRequestedProtocols;
                using var socket = await context.WebSockets.AcceptWebSocketAsync(protocols.Count > 0 ? protocols[0] : null);
                var buffer = new byte[1 << 20];
                while (true)
                {
                    // Echo each frame with its type and fragmentation; answer a close with a close
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }
                    await socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                }
            });
            app.Start();
            return app;
        }
    }
}
