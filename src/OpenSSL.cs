using System;
using System.Runtime.InteropServices;
namespace OpenSslWebSocketClientLib
{
    /// <summary>
    /// Thin P/Invoke layer over the libssl and libcrypto DLLs named below. Every entry point uses
    /// the C calling convention, and each returned IntPtr is a native handle that must be released
    /// with the matching *_free call.
    /// </summary>
    public static class OpenSSL
    {
        const string LIBSSL = "libssl-3-x64.dll";
        /// <summary>
        /// SSL_CTRL_SET_TLSEXT_HOSTNAME is the SSL_ctrl command behind OpenSSL's
        /// SSL_set_tlsext_host_name macro. That macro has no exported symbol, so SetSNI reaches it
        /// through SSL_ctrl.
        /// </summary>
        public const int SSL_CTRL_SET_TLSEXT_HOSTNAME = 55;
        public const int SSL_VERIFY_NONE = 0;
        public const int SSL_VERIFY_PEER = 0x01;
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TLS_client_method();
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SSL_CTX_new(IntPtr method);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_CTX_free(IntPtr ctx);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_CTX_set_verify(IntPtr ctx, int mode, IntPtr callback);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_CTX_set_default_verify_paths(IntPtr ctx);

        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SSL_new(IntPtr ctx);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_free(IntPtr ssl);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_set_fd(IntPtr ssl, int fd);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_set1_host(IntPtr ssl, string hostname);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_connect(IntPtr ssl);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_read(IntPtr ssl, byte[] buf, int num);

        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_read(IntPtr ssl, byte[] buf, int offset, int num);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_write(IntPtr ssl, byte[] buf, int num);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_get_error(IntPtr ssl, int retCode);
        [DllImport(LIBSSL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_ctrl(IntPtr ssl, int cmd, long larg, string parg);
        /// <summary>
        /// The ERR_* functions live in libcrypto, not libssl, so they bind to the other DLL.
        /// </summary>
        [DllImport("libcrypto-3-x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ERR_get_error();

        /// <summary>
        /// With a null buffer OpenSSL writes into its own static buffer, so the string must be
        /// copied before the next call.
        /// </summary>
        [DllImport("libcrypto-3-x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ERR_error_string(ulong e, IntPtr buf);

        /// <summary>
        /// Sets the server name sent in the ClientHello; larg is unused for this command.
        /// </summary>
        public static int SetSNI(IntPtr ssl, string hostName)
        {
            return SSL_ctrl(ssl, SSL_CTRL_SET_TLSEXT_HOSTNAME, 0, hostName);
        }
    }
}
