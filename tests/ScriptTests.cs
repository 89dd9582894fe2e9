using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaLio.ScriptEngine;
using Xunit;

namespace TelsaLio.Tests
{
    public class ScriptTests
    {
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

        [Fact]
        public async Task ScriptRunsReferencesCallsLoopsAndExit()
        {
            var env = new Env();

            await env.ExecuteConfiguration(
                "a = hello # comment\n" +
                "b = x:{7} y:{8}\n" +
                "c = $Echo($a, $b.y)\n" +
                "body = Label:{top} v:{$Echo(hit)}\n" +
                "loop = data:{2} x:{$Loop(top)}\n" +
                "t = $TLVTag(9F02, 0102)\n" +
                "e = $Exit(done)\n" +
                "never = $Echo(never)");

            Assert.Equal(new[] { "hello|8", "hit", "hit", "hit" }, env.Calls);
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.RunOne());
        }

        [Fact]
        public async Task EvalKeepsObjectsAndBuiltInsWork()
        {
            var env = new Env();

            await env.Eval("h = $Ascii2Hex(AB); s = $Hex2Ascii(414220); g = $LargeThan(9, 10); t = $TLVTag(9F02, 0102)");

            Assert.Equal("4142", env.GetObject("h"));
            Assert.Equal("AB", env.GetObject("s"));
            Assert.Equal("TRUE", env.GetObject("g"));
            Assert.Equal("0102", env.GetObject("t.9F02"));
        }

        [Fact]
        public async Task ScriptErrors()
        {
            var env = new Env();

            await Assert.ThrowsAsync<NotImplementedException>(() => env.Eval("x = $Nothing(1)"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.Eval("x = $Goto(nowhere, TRUE)"));
            await Assert.ThrowsAsync<KeyNotFoundException>(() => env.Eval("x = $missing"));
            await Assert.ThrowsAsync<Exception>(() => env.Eval("x = $Error(TRUE, stop)"));
            await env.Eval("i = $Ignore(TRUE, skipped)");
            Assert.Equal("skipped", env.GetObject("i"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.Run());
        }
    }
}
