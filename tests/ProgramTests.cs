/*
 * Drives Program's kernel event handlers with synthetic ETW records and checks the log lines and
 * reports they produce. Each test loads driver images through KernelEvents, then delivers DPC or
 * interrupt events whose routine addresses fall inside or outside those images, and asserts the
 * resulting driver name, offset and severity. The reports are read by redirecting Console.Out
 * around PrintStats or PrintFinalStats.
 */
using Xunit;

namespace dpclatency
{
    // Program's state is static and shared, so every test stays in this one class, which xunit
    // runs one test at a time, and each test uses drivers and addresses of its own.
    public class ProgramTests
    {
        private const byte Dpc = 68, TimerDpc = 69, ThreadedDpc = 66;
        /// <summary>
        /// xunit builds a new instance per test, so each test gets a fresh event source while
        /// Program's static state persists.
        /// </summary>
        private readonly KernelEvents _kernel = new();

        public ProgramTests()
        {
            // Subscribed as Main subscribes them to the session's source.
            _kernel.Source.Kernel.ImageLoad += Program.OnImageLoad;
            _kernel.Source.Kernel.All += Program.OnKernelAll;
            // Clearing the shared log keeps one test's messages out of the next test's assertions.
            Program._logMessages.Clear();
        }

        [Fact]
        public void LongEventsQueueWarningAndCriticalLinesPerDriverAndOffset()
        {
            _kernel.ImageLoad(0xFFFFF80012340000, 0x10000, @"\SystemRoot\system32\drivers\x.sys");
            _kernel.Dpc(Dpc, 0xFFFFF80012345678, 750);
            _kernel.Dpc(TimerDpc, 0xFFFFF80012345678, 700);
            _kernel.Dpc(Dpc, 0xFFFFF80012345678, 100);
            _kernel.Isr(0xFFFFF80099990000, 600);

            // Lines starting with '[' are left out so only the event lines are counted; the 100 μs
            // DPC is expected to add none, giving three.
            var lines = Program._logMessages.Where(m => !m.StartsWith('[')).ToList();
            Assert.Equal(3, lines.Count);
            Assert.StartsWith("WARNING:", lines[0]);
            Assert.Contains("[DPC]", lines[0]);
            // The offset is the routine less the image base: 0xFFFFF80012345678 −
            // 0xFFFFF80012340000 = 0x5678.
            Assert.Contains("Offset: 0x5678, Driver: x.sys", lines[0]);
            Assert.StartsWith("CRITICAL:", lines[1]);
            Assert.Contains("[TimerDPC]", lines[1]);
            Assert.Contains("[Interrupt]", lines[2]);
            // The interrupt routine lies outside x.sys's 0x10000-byte range, so the full address
            // is expected in place of an offset.
            Assert.Contains("Offset: 0xFFFFF80099990000, Driver: Unknown", lines[2]);
        }

        [Fact]
        public void LongThreadedDpcIsCriticalAndTheThreadDpcMaximum()
        {
            _kernel.ImageLoad(0xFFFFF80052340000, 0x10000, @"\SystemRoot\system32\drivers\t.sys");
            _kernel.Dpc(ThreadedDpc, 0xFFFFF80052340100, 1200);

            Assert.Contains(Program._logMessages, m => m.StartsWith("CRITICAL:") && m.Contains("[ThreadDPC]") && m.Contains("Driver: t.sys"));
            Assert.Contains("ThreadDPC Max: 1200.00 μs (Driver: t.sys", Capture(Program.PrintFinalStats));
        }

        [Fact]
        public void ImageLoadsTakeKernelModulesAndReloadsMoveThem()
        {
            _kernel.ImageLoad(0x00007FF612340000, 0x10000, @"\SystemRoot\system32\user.dll");
            _kernel.ImageLoad(0xFFFFF80062340000, 0x10000, @"\SystemRoot\system32\drivers\y.sys");
            _kernel.ImageLoad(0xFFFFF80072340000, 0x10000, @"\SystemRoot\system32\drivers\y.sys");
            // The user-mode address must not resolve to user.dll, and y.sys is expected at its
            // second base only: 0x…72340200 gives offset 0x200, while the old base 0x…62340200
            // resolves to nothing.
            _kernel.Dpc(Dpc, 0x00007FF612340100, 600);
            _kernel.Dpc(Dpc, 0xFFFFF80072340200, 600);
            _kernel.Dpc(Dpc, 0xFFFFF80062340200, 600);

            var lines = Program._logMessages.Where(m => m.StartsWith("WARNING:")).ToList();
            Assert.Contains("Driver: Unknown", lines[0]);
            Assert.Contains("Offset: 0x200, Driver: y.sys (N/A), Base: 0xFFFFF80072340000", lines[1]);
            Assert.Contains("Driver: Unknown", lines[2]);
        }

        [Fact]
        public void PeriodicReportListsOnlyDriversWithCriticalEvents()
        {
            _kernel.ImageLoad(0xFFFFF80082340000, 0x10000, @"\SystemRoot\system32\drivers\p.sys");
            _kernel.ImageLoad(0xFFFFF80092340000, 0x10000, @"\SystemRoot\system32\drivers\q.sys");
            _kernel.Dpc(Dpc, 0xFFFFF80082340300, 1500);
            _kernel.Dpc(Dpc, 0xFFFFF80092340310, 600);

            string report = Capture(Program.PrintStats);
            Assert.Contains("| p.sys           | DPC         | 0x300    | 1500.00 µs", report);
            // q.sys's 600 μs DPC is expected only to warn, so it stays out of the periodic report.
            Assert.DoesNotContain("q.sys", report);
        }

        [Fact]
        public void FinalReportShowsTypeMaximumAndEveryEventRow()
        {
            _kernel.ImageLoad(0xFFFFF800A2340000, 0x10000, @"\SystemRoot\system32\drivers\f.sys");
            _kernel.Isr(0xFFFFF800A2340010, 5000);
            _kernel.Isr(0xFFFFF800A2340010, 10);

            string report = Capture(Program.PrintFinalStats);
            Assert.Contains("Interrupt Max: 5000.00 μs (Driver: f.sys (N/A), Routine: 0xFFFFF800A2340010, Offset: 0x10)", report);
            // One interrupt lasts 5000 μs and one 10 μs; the row keeps the 5000 μs maximum, and
            // its last two columns are expected to read 1 and 2.
            Assert.Matches(@"\| f\.sys +\| Interrupt +\| 0x10 +\| 5000\.00 µs .*\| 1 +\| 2 +\|", report);
        }

        [Fact]
        public void DriversSharingAnOffsetKeepRowsOfTheirOwn()
        {
            _kernel.ImageLoad(0xFFFFF800B2340000, 0x10000, @"\SystemRoot\system32\drivers\a.sys");
            _kernel.ImageLoad(0xFFFFF800C2340000, 0x10000, @"\SystemRoot\system32\drivers\b.sys");
            _kernel.Dpc(Dpc, 0xFFFFF800B2345678, 750);
            _kernel.Dpc(Dpc, 0xFFFFF800C2345678, 300);

            // Both drivers have offset 0x5678, yet b.sys keeps its own 300 μs row and routine
            // rather than merging into a.sys's 750 μs.
            Assert.Matches(@"\| b\.sys +\| DPC +\| 0x5678 +\| 300\.00 µs +\| 0xFFFFF800C2345678 ", Capture(Program.PrintFinalStats));
        }

        [Fact]
        public void RowOfWarningsOnlyShowsItsLongestDuration()
        {
            _kernel.ImageLoad(0xFFFFF800D2340000, 0x10000, @"\SystemRoot\system32\drivers\m.sys");
            _kernel.Dpc(Dpc, 0xFFFFF800D2340400, 750);
            _kernel.Dpc(Dpc, 0xFFFFF800D2340400, 600);

            // With 750 μs then 600 μs on one routine, the row must keep the larger value.
            Assert.Matches(@"\| m\.sys +\| DPC +\| 0x400 +\| 750\.00 µs", Capture(Program.PrintFinalStats));
        }

        /// <summary>
        /// Runs a print method and returns what it wrote to the console.
        /// </summary>
        private static string Capture(Action print)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                print();
            }
            finally
            {
                // Restoring in finally keeps the console from staying redirected when print
                // throws.
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
