using System;
using System.Threading;
using OpenSslWebSocketClientLib;

// Connects to wss://HOST:PORT/PATH, prints each message received and sends each line typed as a text message
var client = new OpenSslWebSocketClient(args[0], int.Parse(args[1]), args[2]);
client.OnMessage(Console.WriteLine);
client.OnError(ex =>
{
    Console.Error.WriteLine(ex.Message);
    Environment.Exit(1);
});
try
{
    client.Connect();
}
catch (Exception ex)
{
    // Connect throws on handshake failure.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

string line;
while ((line = Console.ReadLine()) != null)
    client.SendText(line);

// Give the replies a moment, then close
Thread.Sleep(1000);
client.Close();
return 0;
