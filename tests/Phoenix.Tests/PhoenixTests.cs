/*
 * Unit tests for the JSON body that PhoenixRequest builds and for how Phoenix.send reports a
 * failed connection. The body test parses getRawJSON with Newtonsoft. It checks that quotes,
 * apostrophes and non-ASCII text survive, and that the five user fields appear only once set. The
 * failure test needs a port with nothing listening and gets it from Stand.FreePort.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace com.evroto.Tests
{
    public class RequestBodyTests
    {
        [Fact]
        public void RawJsonReadsBackWholeAndOptionalFieldsOnlyWhenSet()
        {
            // Apostrophes and double quotes in names and values show whether the body is escaped
            // as JSON rather than pasted in as raw text.
            var req = new PhoenixRequest { cgrp = "grp'1", cmnd = "cmd\"2" };
            req.prms.Add("a", "it's \"quoted\" café");
            req.prms.Add("b'", "");

            JObject body = JObject.Parse(req.getRawJSON());
            Assert.Equal("grp'1", (string)body["cgrp"]);
            Assert.Equal("cmd\"2", (string)body["cmnd"]);
            Assert.Equal(req.prms, body["prms"].ToObject<Dictionary<string, string>>());
            // Unset user fields are left out of the body, so indexing the JObject gives null for
            // each.
            foreach (string f in new[] { "uid", "upw", "wgrp", "uip", "uag" })
                Assert.Null(body[f]);

            req.uid = "u'1"; req.upw = "p\"w"; req.wgrp = "g"; req.uip = "127.0.0.1"; req.uag = "agént";
            body = JObject.Parse(req.getRawJSON());
            Assert.Equal("u'1", (string)body["uid"]);
            Assert.Equal("p\"w", (string)body["upw"]);
            Assert.Equal("g", (string)body["wgrp"]);
            Assert.Equal("127.0.0.1", (string)body["uip"]);
            Assert.Equal("agént", (string)body["uag"]);
        }
    }

    public class SendFailureTests
    {
        [Fact]
        public void ClosedPortGivesErrorResponseNotThrow()
        {
            // FreePort binds a port and releases it at once, so nothing should be listening there
            // and the connection fails.
            var api = new Phoenix("u", "k", "http://127.0.0.1:" + Stand.FreePort() + "/api");
            PhoenixResponse rsp = api.send("g", "c", new Dictionary<string, string>());

            // A transport failure leaves exitCode at 0 and puts a prefixed message under
            // response["error"] instead of throwing.
            Assert.Equal(0, rsp.exitCode);
            Assert.StartsWith("Phoenix.NET Lib Error:", rsp.response["error"]);
        }
    }
}
