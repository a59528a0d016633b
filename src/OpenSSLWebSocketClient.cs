using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace OpenSslWebSocketClientLib
{
    /// <summary>
    /// WebSocket client that runs TLS through OpenSSL directly on a TcpClient socket handle. One
    /// background thread reads frames and raises the callbacks, so handlers run on that thread.
    /// Sends from any thread are serialized by _sendLock.
    /// </summary>
    public class OpenSslWebSocketClient : IDisposable
    {
        private TcpClient _tcpClient;
        private IntPtr _ctx;
        private IntPtr _ssl;
        private string _host;
        private int _port;
        private string _path;
        private Thread _recvThread;
        private volatile bool _running;
        private Action<string> _onMessage;
        private Action<byte[]> _onBinary;
        private Action<Exception> _onError;
        private Action _onClose;
        private MemoryStream _fragmentBuffer;
        private int _fragmentOpcode;
        private bool IsConnected;

        public string customReq { get; set; }
        public string customRes { get; set; }

        /// <summary>
        /// Guards _ssl for every SSL_write and for the SSL_free in Close, so a write never runs on
        /// a freed handle.
        /// </summary>
        private readonly object _sendLock = new object();
        private Dictionary<string, string> _customHeaders = new Dictionary<string, string>();

        public OpenSslWebSocketClient(string host, int port = 443, string path = "/ws")
        {
            _host = host;
            _port = port;
            _path = path;
        }

        public void OnMessage(Action<string> handler) => _onMessage = handler;
        public void OnBinary(Action<byte[]> handler) => _onBinary = handler;
        public void OnError(Action<Exception> handler) => _onError = handler;
        public void OnClose(Action handler) => _onClose = handler;

        /// <summary>
        /// Later calls with the same key overwrite the value. Keys compare case-sensitively, so
        /// "Foo" and "foo" are both sent.
        /// </summary>
        public void AddHeader(string key, string value)
        {
            if (_customHeaders.ContainsKey(key))
                _customHeaders[key] = value;
            else
                _customHeaders.Add(key, value);
        }

        /// <summary>
        /// Pops the oldest entry from OpenSSL's per-thread error queue; returns null when the queue
        /// is empty.
        /// </summary>
        public string GetOpenSSLError()
        {
            ulong err = OpenSSL.ERR_get_error();
            if (err == 0) return null;
            IntPtr strPtr = OpenSSL.ERR_error_string(err, IntPtr.Zero);
            return Marshal.PtrToStringAnsi(strPtr);
        }
        public void Connect()
        {
            _tcpClient = new TcpClient(_host, _port);

            // Init SSL
            var method = OpenSSL.TLS_client_method();
            _ctx = OpenSSL.SSL_CTX_new(method);
            // With a null callback, OpenSSL's own chain check decides, and a failed check makes
            // SSL_connect fail.
            OpenSSL.SSL_CTX_set_verify(_ctx, OpenSSL.SSL_VERIFY_PEER, IntPtr.Zero);
            OpenSSL.SSL_CTX_set_default_verify_paths(_ctx);
            _ssl = OpenSSL.SSL_new(_ctx);

            // Attach FD
            int fd = (int)_tcpClient.Client.Handle;
            OpenSSL.SSL_set_fd(_ssl, fd);

            // Set SNI hostname, and the name the server's certificate must hold
            OpenSSL.SetSNI(_ssl, _host);
            // SNI only tells the server which name is wanted; SSL_set1_host makes verification
            // reject a certificate that doesn't match it.
            OpenSSL.SSL_set1_host(_ssl, _host);

            // TLS handshake
            if (OpenSSL.SSL_connect(_ssl) != 1)
                throw new Exception("TLS handshake failed");

            // WebSocket handshake
            PerformWebSocketHandshake();

            Thread.Sleep(500);

            // Start receive loop
            _running = true;
            // The receive thread starts only after the handshake, so ReadUntilDoubleCRLF and the
            // frame loop never read at the same time.
            _recvThread = new Thread(ReceiveLoop) { IsBackground = true };
            _recvThread.Start();

            IsConnected = true;
        }

        private void PerformWebSocketHandshake()
        {
            // A GUID supplies the 16 bytes the key needs; base64 turns them into 24 characters.
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            var sb = new StringBuilder();
            // AppendLine uses Environment.NewLine, which is CRLF on Windows, the line ending HTTP
            // requires.
            sb.AppendLine("GET " + _path + " HTTP/1.1");
            sb.AppendLine("Host: " + _host);
            sb.AppendLine("Upgrade: websocket");
            sb.AppendLine("Connection: Upgrade");
            sb.AppendLine("Sec-WebSocket-Key: " + key);
            sb.AppendLine("Sec-WebSocket-Version: 13");
            // Add the extra headers lines
            foreach (var h in _customHeaders)
            {
                sb.AppendLine(h.Key + ": " + h.Value);
            }
            // The empty line ends the header block.
            sb.AppendLine();

            // A non-empty customReq replaces the whole built request, including the key and the
            // custom headers.
            byte[] reqBytes = Encoding.UTF8.GetBytes(String.IsNullOrEmpty(customReq) ? sb.ToString() : customReq);
            OpenSSL.SSL_write(_ssl, reqBytes, reqBytes.Length);

            string response = ReadUntilDoubleCRLF();
            // Only the status text is checked. On success customRes keeps the raw response headers
            // for callers.
            if (!response.Contains("101 Switching Protocols"))
                throw new Exception("Handshake failed: " + response);
            customRes = response;
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the blank line is consumed; those bytes belong
        /// to the first frame and would otherwise never reach the receive loop. Each byte maps
        /// straight to one char.
        /// </summary>
        private string ReadUntilDoubleCRLF()
        {
            StringBuilder sb = new StringBuilder();
            byte[] oneByte = new byte[1];
            const int MAX_HEADER_LENGTH = 132756; // Hard limit

            // Use the limit in the loop guard
            for (int i = 0; i < MAX_HEADER_LENGTH; i++)
            {
                // Read one byte
                if (OpenSSL.SSL_read(_ssl, oneByte, 1) == 0)
                {
                    // Connection closed or error
                    break;
                }

                sb.Append((char)oneByte[0]);

                // Check for the double CRLF marker at the end of the header
                if (sb.Length >= 4 &&
                    sb[sb.Length - 4] == '\r' &&
                    sb[sb.Length - 3] == '\n' &&
                    sb[sb.Length - 2] == '\r' &&
                    sb[sb.Length - 1] == '\n')
                {
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns SSL_read's raw result. When positive it is the byte count, copied into buffer at
        /// offset; zero or negative is left for the caller to pass to SSL_get_error.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            byte[] tmp = new byte[count];
            GCHandle pinned = GCHandle.Alloc(tmp, GCHandleType.Pinned);
            try
            {
                int sslRet = OpenSSL.SSL_read(_ssl, tmp, count);
                if (sslRet > 0)
                {
                    Array.Copy(tmp, 0, buffer, offset, sslRet);
                }

                return sslRet;
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Loops because SSL_read may return fewer bytes than asked. Any non-positive result,
        /// including a clean close, throws, and that ends the receive loop.
        /// </summary>
        private byte[] ReadExactBytes(int length)
        {
            byte[] buffer = new byte[length];
            int totalRead = 0;
            while (totalRead < length)
            {
                int bytesRead = Read(buffer, totalRead, length - totalRead);
                if (bytesRead > 0)
                {
                    totalRead += bytesRead;
                }
                else
                {
                    // Handle 0 or -1 explicitly
                    int err = OpenSSL.SSL_get_error(_ssl, bytesRead);
                    throw new IOException("SSL_read failed: error code " + err + " " + GetOpenSSLError());
                }
            }
            return buffer;
        }

        /// <summary>
        /// Frame header: byte 0 holds FIN (0x80) and the opcode (low 4 bits); byte 1 holds a 7-bit
        /// length, where 126 means a 2-byte length follows and 127 an 8-byte one, both big-endian.
        /// For example, 0x81 0x05 is a final text frame of 5 bytes.
        /// </summary>
        private void ReceiveLoop()
        {
            try
            {
                while (_running)
                {
                    byte[] header = ReadExactBytes(2);

                    bool fin = (header[0] & 0x80) != 0;
                    int opcode = header[0] & 0x0F;
                    int len = header[1] & 0x7F;

                    if (len == 126)
                    {
                        byte[] lenBytes = ReadExactBytes(2);
                        // For example, 0x01 0x2C gives 300.
                        len = (lenBytes[0] << 8) | lenBytes[1];
                    }
                    else if (len == 127)
                    {
                        byte[] lenBytes = ReadExactBytes(8);
                        // The wire order is big-endian, so the bytes are reversed on little-endian
                        // hosts before BitConverter reads them.
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(lenBytes);
                        }
                        len = (int)BitConverter.ToInt64(lenBytes, 0);
                    }

                    // ReadExactBytes handles the SSL_read call for the full payload of 'len'
                    byte[] payload = ReadExactBytes(len);

                    // Continuation Frame OR Non-FIN Data Frame (First Fragment)
                    if (opcode == 0 || !fin)
                    {
                        if (_fragmentBuffer == null)
                        {
                            // Initializing a new sequence (first fragment)
                            _fragmentBuffer = new MemoryStream();

                            // Track the opcode of the first fragment.
                            _fragmentOpcode = opcode == 0 ? _fragmentOpcode : opcode;
                        }

                        // Append the payload of the current fragment
                        _fragmentBuffer.Write(payload, 0, payload.Length);

                        // If the FIN bit is NOT set, it means more fragments are coming
                        if (!fin)
                        {
                            // Dispatch waits until the fragment with FIN set arrives.
                            continue;
                        }

                        // --- Reassembly is complete if fin == true ---
                        payload = _fragmentBuffer.ToArray();
                        opcode = _fragmentOpcode; // Use the opcode from the first frame (Text: 1, Binary: 2)

                        _fragmentBuffer.Dispose();
                        _fragmentBuffer = null;
                    }

                    // Handle 'payload' (whether it's a single message or the reassembled fragmented one)
                    switch (opcode)
                    {
                        case 1:
                            _onMessage?.Invoke(Encoding.UTF8.GetString(payload));
                            break;
                        case 2:
                            _onBinary?.Invoke(payload);
                            break;
                        // When this runs on the receive thread, Close skips sending its own close
                        // frame and the join.
                        case 8:
                            Close();
                            break;
                        // Answers with a pong (0x8A = FIN + opcode 10) that echoes the ping
                        // payload.
                        case 9:
                            SendFrame(0x8A, payload);
                            break;
                        case 10:
                            break; // Pong
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read, parse or handler failure ends up here: the error callback runs first,
                // then Close, which stops the loop.
                _onError?.Invoke(ex);
                Close();
            }
        }

        public void SendText(string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            // 0x81 = FIN + opcode 1: the message goes out as one unfragmented text frame.
            SendFrame(0x81, data);
        }

        public void SendBinary(byte[] data)
        {
            SendFrame(0x82, data);
        }
        /// <summary>
        /// Writes the bytes straight to TLS with no WebSocket framing, so the caller must supply
        /// complete frames.
        /// </summary>
        public void SendArray(byte[] data, int len)
        {
            lock (_sendLock)
            {
                if (_ssl != IntPtr.Zero) OpenSSL.SSL_write(_ssl, data, len);
            }
        }

        public void SendPing() => SendFrame(0x89, new byte[0]);
        public void SendPong() => SendFrame(0x8A, new byte[0]);

        /// <summary>
        /// opcodeByte is the whole first header byte, FIN bit included.
        /// </summary>
        private void SendFrame(byte opcodeByte, byte[] payload)
        {
            var ms = new MemoryStream();
            ms.WriteByte(opcodeByte);
            WriteLength(ms, payload.Length);

            // Client frames are masked with a fresh 4-byte key
            byte[] mask = Guid.NewGuid().ToByteArray();
            // Only the first 4 GUID bytes are used. Payload byte i is XORed with mask[i % 4].
            ms.Write(mask, 0, 4);
            for (int i = 0; i < payload.Length; i++)
                ms.WriteByte((byte)(payload[i] ^ mask[i % 4]));

            // The frame is built outside the lock and written in a single SSL_write under it, so
            // frames from different threads never interleave.
            lock (_sendLock)
            {
                if (_ssl != IntPtr.Zero) OpenSSL.SSL_write(_ssl, ms.ToArray(), (int)ms.Length);
            }
        }

        private void WriteLength(Stream stream, int length)
        {
            // Every length form sets 0x80, the mask bit that client frames carry. For example, 300
            // becomes 0xFE 0x01 0x2C.
            if (length <= 125)
                stream.WriteByte((byte)(length | 0x80));
            else if (length <= 65535)
            {
                stream.WriteByte(126 | 0x80);
                stream.WriteByte((byte)(length >> 8));
                stream.WriteByte((byte)(length & 0xFF));
            }
            else
            {
                stream.WriteByte(127 | 0x80);
                byte[] bytes = BitConverter.GetBytes((long)length);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                stream.Write(bytes, 0, 8);
            }
        }

        public void Close()
        {
            // Returns early if the client is already closed or never connected, so repeated calls,
            // including the one from Dispose, do nothing.
            if (!_running) return;
            _running = false;
            // On the receive thread, joining would wait on itself, so the close frame and the join
            // happen only from other threads.
            if (_recvThread != Thread.CurrentThread) SendFrame(0x88, new byte[0]);
            if (_recvThread != Thread.CurrentThread) _recvThread?.Join();
            lock (_sendLock)
            {
                // Sends after this find no handle and write nothing
                if (_ssl != IntPtr.Zero) OpenSSL.SSL_free(_ssl);
                _ssl = IntPtr.Zero;
            }
            // Freed after the SSL object that was created from it.
            if (_ctx != IntPtr.Zero) OpenSSL.SSL_CTX_free(_ctx);
            _tcpClient?.Close();
            // Runs on whichever thread called Close, which may be the receive thread.
            _onClose?.Invoke();
        }

        public void Dispose() => Close();
    }
}
