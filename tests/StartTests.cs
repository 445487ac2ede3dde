using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Cryo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheExampleHostStartsThePluginAndReadsANewSiteBack()
        {
            var start = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CryoExample.exe") + '"')
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process example = Process.Start(start))
            {
                example.StandardInput.Write("context SiteHereCommand 0.001;0.002\nsite\n");
                example.StandardInput.Close();
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();

                Assert.Contains("MappingPosition = X 1 mm, Y 2 mm,", output);
            }
        }
    }
}
