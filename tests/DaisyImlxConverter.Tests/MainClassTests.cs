/*
 * Provides the Run helper used by the end-to-end tests and checks the command line's help, version
 * and unknown-input exits.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaisyImlxConverter.Tests
{
    /// <summary>
    /// Run swaps the process-wide Console.Out and resets static settings, which is why the assembly
    /// disables parallel tests.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the converter as a new process of the command line does and returns its exit code and console text.
        /// </summary>
        public static int Run(out string output, params string[] args)
        {
            // Settings such as debug or logging, set by an earlier run's flags, would otherwise
            // carry into this one.
            Config.debug = false;
            Config.logging = false;
            Logger.logfilePath = null;
            EpubParagraphParser.parsedXpath.Clear();
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return MainClass.Main(args);
            }
            finally
            {
                // The console is restored and the captured text handed back even when Main throws.
                Console.SetOut(console);
                output = writer.ToString();
            }
        }
    }

    public class MainClassTests
    {
        [Theory]
        [InlineData()]
        [InlineData("-h")]
        public void HelpIsPrintedAndReturnsZero(params string[] args)
        {
            // With no arguments, Main prints the same help as -h.
            Assert.Equal(0, Program.Run(out var output, args));
            Assert.Contains("DaisyImlxConverter, Version 1.1.0.0", output);
            Assert.Contains("使い方", output);
        }

        [Fact]
        public void VersionReturnsZeroWithoutHelp()
        {
            Assert.Equal(0, Program.Run(out var output, "-v"));
            Assert.Contains("Version 1.1.0.0", output);
            Assert.DoesNotContain("使い方", output);
        }

        [Fact]
        public void UnknownInputReturnsOne()
        {
            // An empty folder is neither DAISY nor EPUB, so Main exits with 1.
            Assert.Equal(1, Program.Run(out var output, Books.NewFolder()));
            Assert.Contains("file type unknown", output);
        }
    }
}
