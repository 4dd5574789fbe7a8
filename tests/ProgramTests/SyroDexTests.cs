/*
 * Runs the program built beside the tests as a child process and checks the files and the log it
 * leaves in its folder. The layout test reads the tab-separated features and summary written to
 * temp/, and the error test checks the exit status and the error log after a run with no argument
 * and a run with a missing file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ProgramTests
{
    // both tests use the program's folder (its temp/ and its error log), so they run one after the other
    public class SyroDexTests
    {
        // the build copies SyroDex and its stylesheets beside the tests
        static readonly string ProgramFolder = AppContext.BaseDirectory;

        static int Run(params string[] args)
        {
            // dotnet exec runs the built DLL directly, and ArgumentList passes each argument on
            // its own, so paths with spaces need no quoting.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(ProgramFolder, "SyroDex.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // Waiting for exit means the output files and the log are complete before they are
            // read.
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void WritesTheFeaturesAndTheGridOfALayout()
        {
            Assert.Equal(0, Run(Path.Combine(ProgramFolder, "sample.xml")));

            // Each line holds the feature number, its row, its column and its name; the six
            // features of a 2 by 3 layout are numbered row by row.
            Assert.Equal(new[]
            {
                "1\t1\t1\tGE_BrightCorner",
                "2\t1\t2\tA_23_P100001",
                "3\t1\t3\tDarkCorner",
                "4\t2\t1\tA_23_P100011",
                "5\t2\t2\tNegativeControl",
                "6\t2\t3\tGE_BrightCorner",
            }, File.ReadAllLines(Path.Combine(ProgramFolder, "temp", "feats.blk")));
            Assert.Equal(new[] { "Name\tdemo", "Rows\t2", "Columns\t3", "Features\t6" },
                File.ReadAllLines(Path.Combine(ProgramFolder, "temp", "feats.txt")));
        }

        [Fact]
        public void LogsTheErrorAndExitsWithMinusOne()
        {
            string log = Path.Combine(ProgramFolder, "appErrorLog.txt");

            // A run with no arguments; 255 is -1 as an 8-bit exit status, as Unix-like systems
            // report it.
            Assert.Equal(255, Run());
            Assert.Contains("outside the bounds", File.ReadAllText(log));

            Assert.Equal(255, Run(Path.Combine(ProgramFolder, "missing.xml")));
            // The log names the file that could not be read.
            Assert.Contains("missing.xml", File.ReadAllText(log));
        }
    }
}
