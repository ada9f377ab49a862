/*
 * Integration tests that run Phoenix against PhoenixServer from stubs. That server checks an HMAC
 * signature for one account and echoes the body back, with its prms as response. Stand starts it
 * once per test process on a background thread. Each test builds its own Phoenix and checks the
 * echoed fields and signature failures. Other tests cover connection release, settings assigned
 * after construction, explicit and default proxies, and the COM attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using com.evroto.stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace com.evroto.Tests
{
    /// <summary>The stand-in server (stubs/PhoenixServer), started once on a free loopback port.</summary>
    public static class Stand
    {
        /// <summary>
        /// This is the only account the server accepts, and it derives its HMAC key from ApiKey
        /// upper-cased.
        /// </summary>
        public const string UserId = "stand.user";
        public const string ApiKey = "Stand-Key-1";
        /// <summary>
        /// Static field initialisers run before the static constructor body, so the server is built
        /// on the same Port that Url names.
        /// </summary>
        public static readonly int Port = FreePort();
        public static readonly string Url = "http://127.0.0.1:" + Port + "/api";

        /// <summary>
        /// Runs once, on first use of any Stand member. The thread is a background one so the
        /// endless Run loop does not keep the test process alive.
        /// </summary>
        static Stand()
        {
            var server = new PhoenixServer(Port, UserId, ApiKey);
            new Thread(server.Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused loopback port; stopping the listener
        /// frees it for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    public class ServerTests
    {
        [Fact]
        public void SendCommandParsesReply()
        {
            var prms = new Dictionary<string, string> { { "a", "1" }, { "b", "it's \"x\" é" } };
            // The server echoes prms back as response, so a correctly signed send gets exactly the
            // sent dictionary back.
            PhoenixResponse rsp = new Phoenix(Stand.UserId, Stand.ApiKey, Stand.Url).send("grp", "cmd", prms);

            Assert.Equal(0, rsp.exitCode);
            Assert.Equal(prms, rsp.response);
            Assert.Equal("grp", rsp.request.cgrp);
            Assert.Equal("cmd", rsp.request.cmnd);
            // RawJSON holds the reply text itself, so its response object must parse to the same
            // dictionary.
            Assert.Equal(prms, JObject.Parse(rsp.RawJSON)["response"].ToObject<Dictionary<string, string>>());
        }

        [Fact]
        public void SendRequestCarriesUserFields()
        {
            // All five optional user fields are set so the echoed request shows that each one
            // reached the body.
            var req = new PhoenixRequest { cgrp = "g", cmnd = "c", uid = "ann", upw = "pw", wgrp = "staff", uip = "127.0.0.1", uag = "agent" };
            PhoenixResponse rsp = new Phoenix(Stand.UserId, Stand.ApiKey, Stand.Url).send(req);

            Assert.Equal(0, rsp.exitCode);
            Assert.Equal(new[] { "ann", "pw", "staff", "127.0.0.1", "agent" },
                         new[] { rsp.request.uid, rsp.request.upw, rsp.request.wgrp, rsp.request.uip, rsp.request.uag });
        }

        [Fact]
        public void WrongKeyGivesErrorResponseAndKeyCaseIsIgnored()
        {
            // A wrong key fails the server's signature check with 401. send turns that into an
            // error entry with exitCode 0 and a null RawJSON instead of throwing.
            PhoenixResponse rsp = new Phoenix(Stand.UserId, "wrong", Stand.Url).send("g", "c", new Dictionary<string, string>());
            Assert.Equal(0, rsp.exitCode);
            Assert.StartsWith("Phoenix.NET Lib Error:", rsp.response["error"]);
            Assert.Null(rsp.RawJSON);

            // Error replies must release their connections, else each send holds one more.
            int before = ClientConnections();
            for (int i = 0; i < 10; i++)
                new Phoenix(Stand.UserId, "wrong", Stand.Url).send("g", "c", new Dictionary<string, string>());
            // Ten leaked sends would add ten established connections, so any increase below ten
            // passes.
            Assert.True(ClientConnections() - before < 10);

            // The lower-cased key succeeds only if the client also signs with the key upper-cased,
            // matching the server.
            rsp = new Phoenix(Stand.UserId, Stand.ApiKey.ToLower(), Stand.Url).send("g", "c", new Dictionary<string, string> { { "k", "v" } });
            Assert.Equal("v", rsp.response["k"]);
        }

        private static int ClientConnections()
        {
            // Counts established TCP connections on the whole machine whose remote port is the
            // server's.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                                     .Count(c => c.RemoteEndPoint.Port == Stand.Port && c.State == TcpState.Established);
        }

        [Fact]
        public void AccountAndServerSetLaterAreUsed()
        {
            // The parameterless constructor leaves account and URL unset, so send must read these
            // fields at call time.
            var api = new Phoenix();
            api.userId = Stand.UserId;
            api.apiKey = Stand.ApiKey;
            api.serverUrl = Stand.Url;

            PhoenixResponse rsp = api.send("g", "c", new Dictionary<string, string> { { "k", "v" } });
            Assert.Equal("v", rsp.response["k"]);
        }

        [Fact]
        public void GivenProxyIsUsed()
        {
            // The target host is reached only through the proxy, which is the server itself. The
            // request line then names the full URL, and the server checks the signature against
            // its path, /api.
            var api = new Phoenix(Stand.UserId, Stand.ApiKey, "http://phoenix.example/api",
                                  new WebProxy("http://127.0.0.1:" + Stand.Port + "/"));

            PhoenixResponse rsp = api.send("g", "c", new Dictionary<string, string> { { "k", "v" } });
            Assert.Equal(0, rsp.exitCode);
            Assert.Equal("v", rsp.response["k"]);
        }

        [Fact]
        public void ComFaceSendsThroughInterfaceAndNamesEventSource()
        {
            // Typing the variable as PhoenixInterface checks that send is callable through the
            // interface.
            PhoenixInterface api = new Phoenix(Stand.UserId, Stand.ApiKey, Stand.Url);
            Assert.Equal("v", api.send("g", "c", new Dictionary<string, string> { { "k", "v" } }).response["k"]);

            // ComSourceInterfacesAttribute stores the event interface's full type name, and the
            // events interface must be IDispatch-based.
            var source = (ComSourceInterfacesAttribute)Attribute.GetCustomAttribute(typeof(Phoenix), typeof(ComSourceInterfacesAttribute));
            Assert.Equal(typeof(PhoenixEvents).FullName, source.Value);
            Assert.Equal(ComInterfaceType.InterfaceIsIDispatch,
                         ((InterfaceTypeAttribute)Attribute.GetCustomAttribute(typeof(PhoenixEvents), typeof(InterfaceTypeAttribute))).Value);
        }

        [Fact]
        public void DefaultProxyTakesAddressFromSetting()
        {
            // Environment variables are process-wide, so the old value is restored in finally;
            // restoring null removes the variable.
            string saved = Environment.GetEnvironmentVariable("PHOENIX_PROXY");
            try
            {
                Environment.SetEnvironmentVariable("PHOENIX_PROXY", "http://127.0.0.1:" + Stand.Port + "/");
                var api = new Phoenix(Stand.UserId, Stand.ApiKey, "http://phoenix.example/api");
                // The variable is set before construction and useDefaultProxy is called
                // afterwards, so the proxy address must come from PHOENIX_PROXY.
                api.useDefaultProxy();

                PhoenixResponse rsp = api.send("g", "c", new Dictionary<string, string> { { "k", "v" } });
                Assert.Equal(0, rsp.exitCode);
                Assert.Equal("v", rsp.response["k"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PHOENIX_PROXY", saved);
            }
        }
    }
}
