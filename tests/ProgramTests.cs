/*
 * Calls Program's private static JoinCommandLineArguments through reflection. The checks expect
 * that empty arguments or arguments containing whitespace or quotes are quoted, and that
 * backslashes before a quote are doubled.
 */
using System;
using System.Reflection;
using Xunit;

namespace EldeTra.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void JoinCommandLineArgumentsQuotesOnlyWhatNeedsIt()
        {
            MethodInfo join = Type.GetType("EldeTra.Program, Program", true)
                .GetMethod("JoinCommandLineArguments", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string[], string> call = args => (string)join.Invoke(null, new object[] { args });

            Assert.Equal("", call(new string[0]));
            Assert.Equal("plain \"\"", call(new[] { "plain", "" }));
            Assert.Equal("\"x\ty\"", call(new[] { "x\ty" }));
            Assert.Equal(@"""a b\\"" ""say \""hi\""""", call(new[] { @"a b\", "say \"hi\"" }));
            // The input has no space but is still quoted because it contains a quote, which also
            // doubles the backslash before it.
            Assert.Equal(@"""a\\\""b""", call(new[] { @"a\""b" }));
        }
    }
}
