// Stand-in for the .NET Framework 4.5.1 offline installer
// (NDP451-KB2858728-x86-x64-AllOS-ENU.exe). Arguments (/q /norestart) are ignored.
// Writes "Microsoft .NET Framework 4.5.1 Setup_<yyyyMMdd_HHmmss>.html" into the temp
// folder, sets HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full Release=378758
// (Mono's own registry; MONO_REGISTRY_PATH moves it) and exits 0.
using System;
using System.IO;
using Microsoft.Win32;

static class DotNetSetup
{
    static int Main(string[] args)
    {
        try
        {
            DateTime now = DateTime.Now;
            string log = Path.Combine(Path.GetTempPath(),
                "Microsoft .NET Framework 4.5.1 Setup_" + now.ToString("yyyyMMdd_HHmmss") + ".html");
            File.WriteAllText(log,
                "<html><head><title>Microsoft .NET Framework 4.5.1 Setup</title></head><body>\n" +
                "<p>" + now.ToString("yyyy-MM-dd HH:mm:ss") + " Setup started, arguments: " + string.Join(" ", args) + "</p>\n" +
                "<p>Final Result: Installation succeeded with result 0 (stand-in).</p>\n" +
                "</body></html>\n");

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                key.SetValue("Release", 378758, RegistryValueKind.DWord);
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("DotNetSetup stand-in failed: " + e);
            return 1603;
        }
    }
}
