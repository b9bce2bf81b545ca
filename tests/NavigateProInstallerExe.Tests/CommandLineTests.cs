/*
 * Runs short sh -c scripts through CommandLine and checks when its events fire. Output and error
 * lines go into concurrent queues, and the Exited handler records how many output lines had
 * arrived by then. The process stream events and the Exited event are raised on threads other than
 * the test's, so the queues, Interlocked and the reset event are used to share the results.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NavigateProInstallerExe.Utils;
using Xunit;

namespace NavigateProInstallerExe.Tests
{
    public class CommandLineTests
    {
        private sealed class Run
        {
            public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
            public readonly ManualResetEventSlim Exited = new ManualResetEventSlim(false);
            public int ExitedCount;
            /// <summary>
            /// -1 stays only if Exited never ran.
            /// </summary>
            public int OutputCountAtExit = -1;
        }

        private static Run Start(string script)
        {
            Run run = new Run();
            // The script is wrapped in double quotes so sh gets it as one -c argument, so a script
            // must not contain double quotes itself.
            CommandLine commandPrompt = new CommandLine("sh", "-c \"" + script + "\"", Path.GetTempPath());
            commandPrompt.OutputDataReceived += (sender, e) => run.Output.Enqueue(e.Data);
            commandPrompt.ErrorDataReceived += (sender, e) => run.Errors.Enqueue(e.Data);
            commandPrompt.Exited += (sender, e) =>
            {
                run.OutputCountAtExit = run.Output.Count;
                Interlocked.Increment(ref run.ExitedCount);
                run.Exited.Set();
            };
            commandPrompt.BeginRun();
            return run;
        }

        [Fact]
        public void OutputAndErrorLinesArriveBeforeExitedFiresOnce()
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The sleep keeps the program running for at least 0.3 s, so BeginRun has returned
            // long before it ends.
            Run run = Start("echo one; echo oops 1>&2; sleep 0.3; echo two");

            // BeginRun returns while the program is still running.
            Assert.False(run.Exited.IsSet);
            // Wait returns false if 20 s pass without Exited, which fails the test.
            Assert.True(run.Exited.Wait(TimeSpan.FromSeconds(20)));
            Assert.True(clock.ElapsedMilliseconds >= 300);

            Assert.Equal(new[] { "one", "two" }, run.Output.ToArray());
            Assert.Equal(new[] { "oops" }, run.Errors.ToArray());
            // 2 proves both output lines were queued before Exited ran.
            Assert.Equal(2, run.OutputCountAtExit);
            // Gives a second Exited time to show up.
            Thread.Sleep(200);
            Assert.Equal(1, run.ExitedCount);
        }

        [Fact]
        public void ExitedFiresForAProgramThatFails()
        {
            Run run = Start("exit 3");

            Assert.True(run.Exited.Wait(TimeSpan.FromSeconds(20)));
            Assert.Empty(run.Output);
        }

        [Fact]
        public void BeginRunThrowsForAMissingProgram()
        {
            CommandLine commandPrompt = new CommandLine("no-such-program-here", "", Path.GetTempPath());

            // ThrowsAny also accepts a subclass of Exception, such as the one Process.Start throws
            // when the file is not found.
            Assert.ThrowsAny<Exception>(() => commandPrompt.BeginRun());
        }
    }
}
