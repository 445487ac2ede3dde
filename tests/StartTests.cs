/*
 * Starts the CryoExample host under mono with redirected input and output, feeds it a script of
 * commands and dialog answers, and checks what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Cryo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheExampleHostStartsThePluginReadsANewSiteBackAndPressesOnlyEnabledButtons()
        {
            var start = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CryoExample.exe") + '"')
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process example = Process.Start(start))
            {
                // Placing a site at 0.001;0.002 must print a mapping position of X 1 mm, Y 2 mm.
                // The toolbar command must be reported disabled, and the two ok lines answer the
                // GIS dialogs.
                example.StandardInput.Write("context SiteHereCommand 0.001;0.002\nsite\ntoolbar ImportLeicaDataCommand\nmenu GisCommand\nok\nok\n");
                example.StandardInput.Close();
                // Closing stdin ends the script, and output is read to the end before WaitForExit
                // so a full output pipe cannot stall the child.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();

                Assert.Contains("MappingPosition = X 1 mm, Y 2 mm,", output);
                Assert.Contains("ImportLeicaDataCommand is disabled", output);
                Assert.DoesNotContain("LeicaDataImportPrompt", output);
                // The GIS dialogs take their answers from the lines after the command.
                Assert.Contains("needle has been retracted." + Environment.NewLine + "  -> Ok", output);
            }
        }
    }
}
