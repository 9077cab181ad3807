/*
 * Checks Program's start-up helpers and OpenGL version parsing. A private check is reached through
 * reflection. The HAXM cases write a shell script in place of haxm_check.exe and mark it
 * executable with chmod.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Downloader.Helpers;
using Downloader.OpenGL;
using Xunit;

namespace Downloader.Tests
{
    [Collection("statistics")]
    public class StartupTests
    {
        [Fact]
        public void EmptyPingServersSkipTheConnectionCheck()
        {
            // The method is private static, so it is fetched by reflection and invoked with a null
            // target.
            var check = typeof(Program).GetMethod("NetworkConnectionCheck", BindingFlags.NonPublic | BindingFlags.Static);
            // "".Split(',') gives an array holding one empty string, not an empty array; the check
            // must still return true.
            Assert.True((bool)check.Invoke(null, new object[] { "".Split(',') }));
        }

        [Fact]
        public void SiteConnectionCheckerAnswersFalseForAnAddressThatDoesNotResolve()
        {
            Assert.False(new SiteConnectionChecker(new[] { "no-such-host.invalid" }).IsAnyResponse());
        }

        [Theory]
        [InlineData("yes", "yes", true)]
        [InlineData("yes", "no", false)]
        [InlineData("no", "yes", false)]
        public void HaxmIsInstalledOnlyWhenVtAndNxSayYes(string vt, string nx, bool expected)
        {
            string tool = Path.Combine(Application.StartupPath, "haxm_check.exe");
            System.IO.File.WriteAllText(tool, $"#!/bin/sh\necho 'VT support -- {vt}'\necho 'NX support -- {nx}'\n");
            try
            {
                Process.Start("chmod", $"+x \"{tool}\"").WaitForExit();
                Assert.Equal(expected, Program.IsHaxmInstalled());
            }
            finally
            {
                System.IO.File.Delete(tool);
            }
        }

        [Theory]
        [InlineData("4.6.0 vendor text", "4.6.0")]
        [InlineData("3.3 core", "3.3.0")]
        [InlineData("", "0.0.0")]
        [InlineData("OpenGL ES", "0.0.0")]
        [InlineData("99999999999.1", "0.0.0")]
        public void OpenGLVersionIsParsedFromTheLeadingNumbers(string version, string expected)
        {
            // The result always prints three parts, so "3.3" becomes "3.3.0".
            Assert.Equal(expected, new OpenGLData { Version = version }.GetVersion().ToString());
        }
    }
}
