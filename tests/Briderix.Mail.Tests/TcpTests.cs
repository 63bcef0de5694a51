/*
 * Exercises the TCP connection class end to end against real local listeners. The accept is
 * started before the client connects, and the accepted socket is then wrapped in a second
 * instance, so both ends are driven from one test thread. The tests cover plain writes and reads
 * with logging and state events, and behaviour after the peer aborts or closes. They also cover
 * connecting through SOCKS and HTTP proxies with and without login, refused proxy logins, and a
 * TLS handshake followed by a TLS shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Briderix.Mail.Tests
{
    public class TcpTests
    {
        /// <summary>
        /// Starts the accept before Connect so the listener is already waiting when the client
        /// dials; reading accepted.Result then blocks until the server-side socket exists. The
        /// proxy is assigned only when one is given.
        /// </summary>
        private static TcpBase Connect(TcpListener listener, Proxy proxy, out TcpBase server)
        {
            TcpSession session = new TcpSession(new IPEndPoint(Servers.Host, Servers.Port(listener)));
            if (proxy != null)
                session.Proxy = proxy;
            TcpBase client = new TcpBase();
            Task<Socket> accepted = listener.AcceptSocketAsync();
            client.Connect(session);
            server = new TcpBase(accepted.Result);
            return client;
        }

        [Fact]
        public void ConnectsWritesReadsLogsAndCloses()
        {
            TcpListener listener = Servers.Listen();
            TcpBase client = new TcpBase();
            List<Data> logged = new List<Data>();
            List<ConnectionState> states = new List<ConnectionState>();
            client.Log += (s, e) => logged.Add(e.Data);
            // Records client.State at each change rather than anything from the event args, so the
            // final assertion checks the exact sequence Connected then Closed.
            client.StateChanged += (s, e) => states.Add(client.State);
            Task<Socket> accepted = listener.AcceptSocketAsync();
            client.Connect(new TcpSession(new IPEndPoint(Servers.Host, Servers.Port(listener))));
            TcpBase server = new TcpBase(accepted.Result);
            List<Data> serverLogged = new List<Data>();
            server.Log += (s, e) => serverLogged.Add(e.Data);
            Assert.Equal(ConnectionState.Connected, client.State);

            // One write is split on the server by two reads: the delimiter read returns
            // "hello\r\n" with the delimiter included, and the count read takes the remaining four
            // bytes, "ABCD".
            client.Write("hello\r\nABCD");
            Assert.Equal("hello\r\n", server.ReadToDelimiter("\r\n").ToString());
            Assert.Equal("ABCD", server.ReadToCount(new byte[4], 0, 4).ToString());

            Data received = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback runs on another thread, so the event is awaited for up to five seconds
            // before the received data is checked.
            server.ReadAsync(new byte[64], 0, 64, (tcp, data, state) => { received = data; done.Set(); }, null);
            client.Write("async");
            Assert.True(done.WaitOne(5000));
            Assert.Equal("async", received.ToString());
            // The server log must hold the incoming "async" exactly once.
            Assert.Single(serverLogged, d => d.ToString() == "async");

            DataEventArgs marshaled = null;
            server.Data += (s, e) => marshaled = e;
            // Marshal must raise the Data event carrying the same Data instance plus the message
            // and state object unchanged.
            server.Marshal(received, "message", 42);
            Assert.Same(received, marshaled.Data);
            Assert.Equal("message", marshaled.Message);
            Assert.Equal(42, marshaled.State);

            server.Write("bye");
            server.Close();
            // The server writes and then closes, so ReadToEnd on the client returns the pending
            // "bye" and leaves the client Closed.
            Assert.Equal("bye", client.ReadToEnd().ToString());
            Assert.Equal(ConnectionState.Closed, client.State);
            Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Closed }, states.ToArray());
            // Log entries carry a direction, so outgoing writes and incoming reads can be told
            // apart in the one list.
            Assert.Contains(logged, d => d.Direction == DataDirection.Out && d.ToString() == "hello\r\nABCD");
            Assert.Contains(logged, d => d.Direction == DataDirection.In && d.ToString() == "bye");
        }

        [Fact]
        public void ReadingPastAnAbortedPeerThrowsDataException()
        {
            TcpBase server;
            TcpBase client = Connect(Servers.Listen(), null, out server);
            client.Write("partial");
            server.Abort();
            Assert.Equal(ConnectionState.Closed, server.State);
            // Nothing was ever sent to the client, so its delimiter read can only end when the
            // aborted connection does. It throws DataException, the client moves to Closed, and a
            // later write fails with SocketException.
            DataException error = Assert.Throws<DataException>(() => client.ReadToDelimiter("\r\n"));
            Assert.Equal(ConnectionState.Closed, client.State);
            Assert.Throws<SocketException>(() => client.Write("more"));

            TcpBase peer;
            TcpBase reader = Connect(Servers.Listen(), null, out peer);
            reader.Log += (s, e) => { };
            // Starts non-null so that the final Assert.Null proves the callback ran and was handed
            // null when the peer closed.
            Data last = new Data(new byte[0], 0, 0);
            ManualResetEvent called = new ManualResetEvent(false);
            reader.ReadAsync(new byte[8], 0, 8, (tcp, data, state) => { last = data; called.Set(); }, null);
            peer.Close();
            Assert.True(called.WaitOne(5000));
            Assert.Null(last);
        }

        /// <summary>
        /// Each row pairs a proxy type with the port of a local proxy; rows with login set also add
        /// credentials.
        /// </summary>
        [Theory]
        [InlineData(ProxyType.Socks4, Servers.Socks, false)]
        [InlineData(ProxyType.Socks5, Servers.Socks, false)]
        [InlineData(ProxyType.Socks5, Servers.SocksLogin, true)]
        [InlineData(ProxyType.Http, Servers.Http, false)]
        [InlineData(ProxyType.Http, Servers.HttpLogin, true)]
        public void ConnectsThroughEachProxy(ProxyType type, int port, bool login)
        {
            Proxy proxy = new Proxy { Type = type, RemoteEndPoint = new IPEndPoint(Servers.Host, port) };
            if (login)
            {
                proxy.Username = Servers.ProxyUser;
                proxy.Password = Servers.ProxyPassword;
            }
            TcpBase server;
            TcpBase client = Connect(Servers.Listen(), proxy, out server);
            // The client reports the proxy's port rather than the listener's, since its socket is
            // connected to the proxy.
            Assert.Equal(port, client.RemoteEndPoint.Port);
            client.Write("through the proxy\r\n");
            Assert.Equal("through the proxy\r\n", server.ReadToDelimiter("\r\n").ToString());
            server.Write("and back\r\n");
            Assert.Equal("and back\r\n", client.ReadToDelimiter("\r\n").ToString());
            client.Close();
        }

        [Theory]
        [InlineData(ProxyType.Socks5, Servers.SocksLogin, "wrong", "SocksException4")]
        [InlineData(ProxyType.Socks5, Servers.SocksLogin, "", "SocksException5")]
        [InlineData(ProxyType.Http, Servers.HttpLogin, "wrong", "SocksException16")]
        public void RefusedProxyLoginThrowsProtocolException(ProxyType type, int port, string password, string key)
        {
            Proxy proxy = new Proxy { Type = type, RemoteEndPoint = new IPEndPoint(Servers.Host, port), Password = password };
            // With an empty password no username is set, so the login-requiring proxy is
            // approached without credentials.
            if (password.Length > 0)
                proxy.Username = Servers.ProxyUser;
            TcpListener listener = Servers.Listen();
            TcpSession session = new TcpSession(new IPEndPoint(Servers.Host, Servers.Port(listener))) { Proxy = proxy };
            ProtocolException error = Assert.Throws<ProtocolException>(() => new TcpBase().Connect(session));
            // The "{0}" placeholder is removed from the localized text, so only the fixed start of
            // the message is compared.
            Assert.StartsWith(ImapCommands.LocalizedStrings.LocalizeString(key).Replace("{0}", ""), error.Message);
        }

        [Fact]
        public void SecuresAndShutsDownTls()
        {
            TcpBase server;
            TcpBase client = Connect(Servers.Listen(), null, out server);
            ServerSecurity serverSecurity = new ServerSecurity { Certificate = Servers.MakeCertificate("/CN=localhost"), Protocols = SslProtocols.Tls12 };
            // The server handshake runs on a worker task because both sides must progress at once
            // for TLS to complete.
            Task serverSide = Task.Run(() => server.AuthenticateAsServer(serverSecurity));
            ClientSecurity clientSecurity = new ClientSecurity { TargetHost = "localhost", Protocols = SslProtocols.Tls12 };
            // Accepts only a certificate whose subject is exactly CN=localhost.
            clientSecurity.ValidationCallback = (sender, certificate, chain, errors) => certificate.Subject == "CN=localhost";
            client.AuthenticateAsClient(clientSecurity);
            serverSide.Wait();
            Assert.Equal(ConnectionState.ConnectedAndSecure, client.State);
            Assert.Equal(ConnectionState.ConnectedAndSecure, server.State);

            client.Write("secret\r\n");
            Assert.Equal("secret\r\n", server.ReadToDelimiter("\r\n").ToString());

            // Shutting TLS down on both sides returns each end to Connected without closing the
            // connection.
            client.ShutdownSsl();
            server.ShutdownSsl();
            Assert.Equal(ConnectionState.Connected, client.State);
            Assert.Equal(ConnectionState.Connected, server.State);
            client.Close();
        }
    }
}
