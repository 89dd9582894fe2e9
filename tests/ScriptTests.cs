/*
 * Tests the configuration script engine through Env, a CfgEnv that adds a recording Echo method.
 * Scripts run through Eval, as statements separated by semicolons, or through
 * ExecuteConfiguration, one statement per line. Results are read back with GetObject. The web
 * service test starts a local SOAP endpoint with Serve; the other tests cover references, labels
 * and loops, numbered ordering, built-in functions and errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelsaLio.ScriptEngine;
using Xunit;

namespace TelsaLio.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// Each Echo call records its parameters joined with | in Calls, which the tests compare
        /// afterwards.
        /// </summary>
        class Env : CfgEnv
        {
            public List<string> Calls = new List<string>();

            [ScriptMethod]
            protected Task<string> Echo(Dictionary<string, string> options, params string[] parameter)
            {
                Calls.Add(string.Join("|", parameter));
                return Task.FromResult("ok");
            }
        }

        /// <summary>
        /// Count is private and has no ScriptMethod attribute, yet the script still calls it once
        /// the object is stored with SetObject.
        /// </summary>
        class Counter
        {
            Task<int> Count(Dictionary<string, string> options, string[] parameter) => Task.FromResult(parameter.Length);
        }

        // A SOAP service on this machine: GET gives its WSDL, POST runs Echo, which answers in capitals.
        static string Serve()
        {
            // Binding port 0 lets the system pick a free port, and the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/echo.asmx";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // Serves requests in a loop with no exit condition on a background task.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // GET answers with the WSDL file, its {url} placeholder set to this address.
                    // POST answers with the <text> element of the request in capitals.
                    var body = context.Request.HttpMethod == "GET" ? File.ReadAllText("data/echo.wsdl").Replace("{url}", url)
                        : "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><EchoResponse xmlns=\"urn:echo\"><EchoResult>"
                            + Regex.Match(new StreamReader(context.Request.InputStream).ReadToEnd(), "<text>(.*)</text>").Groups[1].Value.ToUpper() + "</EchoResult></EchoResponse></soap:Body></soap:Envelope>";
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return url;
        }

        [Fact]
        public async Task WebServiceAndFilesOverHttp()
        {
            var env = new Env();
            var url = Serve();

            await env.Eval("w = $WebService(echo, " + url + "); r = $echo.Echo(hi)");
            // The SOAP result comes back as JSON under an empty key, with hi turned into HI.
            Assert.Equal("{\"\":\"HI\"}", env.GetObject("r"));
            await env.Eval("f = $LoadFile(" + url + "?wsdl)");
            // LoadFile gives the file's content as hex.
            Assert.StartsWith(utils.ASCIIStringToHex("<?xml"), env.GetObject("f"));
            // a password goes over https only
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.Eval("p = $LoadFile(" + url + ", user:password)"));
        }

        [Fact]
        public async Task ScriptRunsReferencesCallsLoopsAndExit()
        {
            var env = new Env();

            // Comments after # are dropped, and b holds a structure whose y is read as $b.y, so c
            // calls Echo with hello and 8.
            await env.ExecuteConfiguration(
                "a = hello # comment\n" +
                "b = x:{7} y:{8}\n" +
                "c = $Echo($a, $b.y)\n" +
                "body = Label:{top} v:{$Echo(hit)}\n" +
                "loop = data:{2} x:{$Loop(top)}\n" +
                "t = $TLVTag(9F02, 0102)\n" +
                "e = $Exit(done)\n" +
                "never = $Echo(never)");

            // Echo(hit) runs three times: once on the pass through body, then twice more as data 2
            // sends $Loop back to top. $Exit stops the script before the never line.
            Assert.Equal(new[] { "hello|8", "hit", "hit", "hit" }, env.Calls);
            // After Exit nothing is left to run, so RunOne throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.RunOne());
            Assert.Equal("Exit", await env.ExecuteFunction("Exit", new Dictionary<string, string>()));
        }

        [Fact]
        public async Task NumberedLinesRunInNumberOrder()
        {
            var env = new Env();

            // Lines with SeqNo run by their number, so nine runs before ten even though it is
            // written after it.
            await env.ExecuteConfiguration("ten = SeqNo:{10} v:{$Echo(10)}\nnine = SeqNo:{9} v:{$Echo(9)}");

            Assert.Equal(new[] { "9", "10" }, env.Calls);
        }

        [Fact]
        public async Task EvalKeepsObjectsAndBuiltInsWork()
        {
            var env = new Env();

            // Hex2Ascii of 414220 gives AB with the trailing space dropped, and TLVTag stores its
            // value so that t.9F02 reads it.
            await env.Eval("h = $Ascii2Hex(AB); s = $Hex2Ascii(414220); g = $LargeThan(9, 10); t = $TLVTag(9F02, 0102)");

            Assert.Equal("4142", env.GetObject("h"));
            Assert.Equal("AB", env.GetObject("s"));
            Assert.Equal("TRUE", env.GetObject("g"));
            Assert.Equal("0102", env.GetObject("t.9F02"));
            // An object stored from C# becomes callable by its name in the script.
            env.SetObject("n", new Counter());
            await env.Eval("x = $n.Count(a, b)");
            Assert.Equal("2", env.GetObject("x"));
        }

        [Fact]
        public async Task ScriptErrors()
        {
            var env = new Env();

            await Assert.ThrowsAsync<NotImplementedException>(() => env.Eval("x = $Nothing(1)"));
            // A Goto to a label that does not exist throws, and so does a reference to an unset
            // name.
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.Eval("x = $Goto(nowhere, TRUE)"));
            await Assert.ThrowsAsync<KeyNotFoundException>(() => env.Eval("x = $missing"));
            await Assert.ThrowsAsync<Exception>(() => env.Eval("x = $Error(TRUE, stop)"));
            // Ignore with TRUE stores its message instead of throwing.
            await env.Eval("i = $Ignore(TRUE, skipped)");
            Assert.Equal("skipped", env.GetObject("i"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.Run());

            // a delayed line that fails is reported, not stored
            var delayed = new TaskCompletionSource<string>();
            // The handler matches on the leading d, the name of the delayed line.
            env.onUpdated += (s, e) => { if (e.StartsWith("d")) delayed.TrySetResult(e); };
            await env.Eval("d <- v:{$Error(TRUE, boom)}");
            Assert.Equal("d failed - boom", await V5FlowTests.Within(delayed.Task));
        }
    }
}
