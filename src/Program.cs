/*
 * Measures how long kernel DPCs, timer DPCs, threaded DPCs and interrupt service routines run,
 * using a real-time kernel ETW session, and attributes each one to the driver module whose address
 * range holds its routine. Main first fills _loadedModules with a snapshot of kernel modules, then
 * subscribes OnImageLoad to keep that table current and OnKernelAll to measure events, and blocks
 * in Process until Ctrl+C or process exit stops the session. Event handlers only update shared
 * concurrent collections and queue log lines. A five-second timer prints those lines and the
 * critical-events table, and PrintFinalStats prints the summary once processing ends.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Concurrent;
using System.Reflection;
using System.Diagnostics;

namespace dpclatency
{
    class Program
    {
        // Thresholds for DPC, TimerDPC, ThreadDPC, and Interrupt events in microseconds
        private const double DPC_WARNING_THRESHOLD = 500;
        /// <summary>
        /// Limits are in microseconds and compared with &gt;=. For example, a 450 µs TimerDPC
        /// reaches its 300 warning limit but not its 600 critical limit, so it is logged as
        /// WARNING; a 450 µs plain DPC stays below 500 and is only counted.
        /// </summary>
        private const double DPC_CRITICAL_THRESHOLD = 1000;
        private const double TIMER_DPC_WARNING_THRESHOLD = 300;
        private const double TIMER_DPC_CRITICAL_THRESHOLD = 600;
        private const double THREAD_DPC_WARNING_THRESHOLD = 500;
        private const double THREAD_DPC_CRITICAL_THRESHOLD = 1000;
        private const double INTERRUPT_WARNING_THRESHOLD = 500;
        private const double INTERRUPT_CRITICAL_THRESHOLD = 1000;

        // Statistics
        private static int _totalEvents = 0;
        /// <summary>
        /// Each event type keeps its own longest duration with the driver, absolute routine and
        /// module offset that produced it. UpdateMaxDuration writes all four together under
        /// _maxLock, so PrintFinalStats never sees a duration paired with another event's driver.
        /// </summary>
        private static double _maxDpcDuration = 0;
        private static string _maxDpcDriver = "None";
        private static ulong _maxDpcRoutine = 0;
        private static ulong _maxDpcOffset = 0;
        private static double _maxTimerDpcDuration = 0;
        private static string _maxTimerDpcDriver = "None";
        private static ulong _maxTimerDpcRoutine = 0;
        private static ulong _maxTimerDpcOffset = 0;
        private static double _maxThreadDpcDuration = 0;
        private static string _maxThreadDpcDriver = "None";
        private static ulong _maxThreadDpcRoutine = 0;
        private static ulong _maxThreadDpcOffset = 0;
        private static double _maxInterruptDuration = 0;
        private static string _maxInterruptDriver = "None";
        private static ulong _maxInterruptRoutine = 0;
        private static ulong _maxInterruptOffset = 0;
        /// <summary>
        /// Also held by PrintStats and PrintFinalStats while they print, so max updates from the
        /// event thread wait until a table has been written.
        /// </summary>
        private static readonly Lock _maxLock = new();

        // Concurrency collections
        internal static readonly ConcurrentQueue<string> _logMessages = [];
        /// <summary>
        /// Maps an absolute routine address to a module name. Entries are checked against
        /// _loadedModules on every hit, and the whole map is cleared on each timer tick, on every
        /// image load and on Ctrl+C.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, string> _routineToDriverCache = [];
        /// <summary>
        /// Holds modules from the startup snapshot and from image-load events. OnImageLoad replaces
        /// any entry with the same name, but startup entries with different names may overlap a
        /// newer range; GetDriverName settles such overlaps.
        /// </summary>
        private static readonly ConcurrentBag<ModuleInfo> _loadedModules = [];
        /// <summary>
        /// Only events at or above their warning limit get an entry here, keyed by driver, event
        /// type and offset, so one routine reached through different modules or types gets separate
        /// rows.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Driver, string EventType, ulong Offset), EventInfo> _thresholdEvents = [];
        /// <summary>
        /// Counts every measured event per key, including those below any limit; both tables take
        /// their Total column from here.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Driver, string EventType, ulong Offset), int> _driverEventCounts = [];
        /// <summary>
        /// Longest duration per key over every event, used by the final table when a key never
        /// reached a warning limit.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Driver, string EventType, ulong Offset), DurationMax> _driverEventDurations = [];

        // Flag set once the trace session is being stopped
        private static volatile bool _shouldStop = false;

        // P/Invoke for loading drivers
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumDeviceDrivers([Out] IntPtr[] imageBases, uint arraySizeBytes, out uint neededBytes);

        [DllImport("psapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetDeviceDriverFileName(IntPtr imageBase, StringBuilder fileName, int size);

        /// <summary>
        /// Returns an NTSTATUS as int; LoadInitialDrivers treats 0 as success and 0xC0000004 as a
        /// request to retry with a larger buffer.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(int SystemInformationClass, IntPtr SystemInformation, uint SystemInformationLength, out uint ReturnLength);

        // Class to store module information
        private class ModuleInfo
        {
            public ulong BaseAddress { get; }
            public ulong Size { get; }
            public string ModuleName { get; }
            public string Version { get; }
            /// <summary>
            /// True for entries created from image-load events; GetDriverName prefers these over
            /// startup entries when both contain an address.
            /// </summary>
            public bool IsFromImageLoad { get; }

            public ModuleInfo(ulong baseAddress, ulong size, string moduleName, string version, bool isFromImageLoad = false)
            {
                BaseAddress = baseAddress;
                Size = size;
                ModuleName = moduleName;
                Version = version;
                IsFromImageLoad = isFromImageLoad;
            }

            /// <summary>
            /// Half-open range: with base 0x1000 and size 0x200, 0x11FF matches and 0x1200 does
            /// not. A size of 0 matches nothing.
            /// </summary>
            public bool ContainsAddress(ulong address) => address >= BaseAddress && address < BaseAddress + Size;
        }

        // Class to store event information including counts
        private class EventInfo
        {
            /// <summary>
            /// Duration is the longest event at warning level or above, while MaxCriticalDuration
            /// only tracks events at critical level; TotalCount here counts only those
            /// threshold-reaching events, not every event for the key.
            /// </summary>
            public double Duration { get; set; }
            public double MaxCriticalDuration { get; set; }
            public string Driver { get; set; }
            public ulong Routine { get; set; }
            public ulong Offset { get; set; }
            public string Version { get; set; }
            public int CriticalCount { get; set; }
            public int TotalCount { get; set; }

            public EventInfo(double duration, string driver, ulong routine, ulong offset, string version, bool isCritical)
            {
                Duration = duration;
                // A first event below critical leaves MaxCriticalDuration at 0, which PrintStats
                // uses to skip keys with no critical hit.
                MaxCriticalDuration = isCritical ? duration : 0;
                Driver = driver;
                Routine = routine;
                Offset = offset;
                Version = version;
                CriticalCount = isCritical ? 1 : 0;
                TotalCount = 1;
            }

            /// <summary>
            /// Example: events of 700, 1200 and 900 µs against a 1000 µs critical limit end with
            /// Duration 1200, MaxCriticalDuration 1200, CriticalCount 1 and TotalCount 3.
            /// </summary>
            public void Update(double duration, bool isCritical)
            {
                Duration = Math.Max(Duration, duration);
                if (isCritical && duration > MaxCriticalDuration)
                {
                    MaxCriticalDuration = duration;
                }
                CriticalCount += isCritical ? 1 : 0;
                TotalCount += 1;
            }
        }

        // Struct for thread-safe max duration updates
        private struct DurationMax
        {
            public double Max;
            /// <summary>
            /// Compare-and-swap loop: it rereads Max and retries only while the new duration is
            /// larger and another writer changed Max in between, so a smaller value never
            /// overwrites a larger one. In OnKernelAll the update factory receives a copy of the
            /// struct, updates it and returns it for AddOrUpdate to store.
            /// </summary>
            public void Update(double duration)
            {
                double initial;
                do
                {
                    initial = Max;
                } while (duration > initial && Interlocked.CompareExchange(ref Max, duration, initial) != initial);
            }
        }

        static void Main()
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            string title = "DPC Latency Checker " + version;
            // A window narrower than the title gets it unpadded.
            int padLeft = Math.Max(0, (Console.WindowWidth - title.Length) / 2);
            Console.WriteLine(new string(' ', padLeft) + title);

            // A kernel ETW session needs administrator rights, so the program stops here before
            // touching any session or driver data.
            if (TraceEventSession.IsElevated() == false)
            {
                Console.WriteLine("Please run this app as Administrator.");
                return;
            }

            // Load initial drivers using NtQuerySystemInformation
            LoadInitialDrivers();

            using TraceEventSession session = new("DpcLatencyMonitor", TraceEventSessionOptions.Create)
            {
                BufferSizeMB = 256, // Increased buffer size for high event rates
                StopOnDispose = true
            };
            // ImageLoad keeps the module table current while DPC and Interrupt deliver the timing
            // events that OnKernelAll measures.
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.ImageLoad | KernelTraceEventParser.Keywords.DeferedProcedureCalls | KernelTraceEventParser.Keywords.Interrupt);

            // Ensure cleanup on exit or Ctrl+C
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                // The Ctrl+C handler sets _shouldStop first, so when the process later exits this
                // handler skips stopping and disposing the session a second time.
                if (!_shouldStop)
                {
                    _shouldStop = true;
                    session.Source.Kernel.ImageLoad -= OnImageLoad;
                    session.Source.Kernel.All -= OnKernelAll;
                    session.Source.StopProcessing();
                    session.Stop();
                    session.Dispose();
                }
            };

            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            ConsoleCancelEventHandler? cancelHandler = null;
            cancelHandler = (sender, e) =>
            {
                Console.WriteLine("\nCtrl+C detected, stopping trace session...");
                _shouldStop = true;
                session.Source.Kernel.ImageLoad -= OnImageLoad;
                session.Source.Kernel.All -= OnKernelAll;
                session.Source.StopProcessing();
                session.Stop();
                session.Dispose();
                _routineToDriverCache.Clear();
                Console.CancelKeyPress -= cancelHandler; // Unsubscribe
                // Cancelling keeps the process alive, so Process returns and the finally block can
                // print the final statistics; after the unsubscribe above, a second Ctrl+C gets
                // the default termination.
                e.Cancel = true;
            };
            Console.CancelKeyPress += cancelHandler;

            // Subscribe to events
            session.Source.Kernel.ImageLoad += OnImageLoad;
            // All receives every kernel event; OnKernelAll filters them down to DPC and ISR
            // records.
            session.Source.Kernel.All += OnKernelAll;

            Console.WriteLine();
            Console.WriteLine("Monitoring DPC/TimerDPC/ThreadDPC/Interrupt latency... Press Ctrl+C to stop.");
            Console.WriteLine($"DPC thresholds: Warning {DPC_WARNING_THRESHOLD} μs, Critical {DPC_CRITICAL_THRESHOLD} μs");
            Console.WriteLine($"TimerDPC thresholds: Warning {TIMER_DPC_WARNING_THRESHOLD} μs, Critical {TIMER_DPC_CRITICAL_THRESHOLD} μs");
            Console.WriteLine($"ThreadDPC thresholds: Warning {THREAD_DPC_WARNING_THRESHOLD} μs, Critical {THREAD_DPC_CRITICAL_THRESHOLD} μs");
            Console.WriteLine($"Interrupt thresholds: Warning {INTERRUPT_WARNING_THRESHOLD} μs, Critical {INTERRUPT_CRITICAL_THRESHOLD} μs");
            Console.WriteLine("----------------------------------------------");

            // Timer that prints queued log messages every 5 seconds and the stats when any were logged
            var loggingTimer = new Timer(_ =>
            {
                // Clearing the cache every period makes each routine be looked up again against
                // the current module table at least once per tick.
                _routineToDriverCache.Clear();
                // This is read before draining, so the stats table prints only when something was
                // queued during the last period. Debug lines, which PrintStats queues itself, don't
                // count, or one unresolved row would reprint the table on every tick.
                bool hadLogs = _logMessages.Any(m => !m.StartsWith("[Debug]"));
                // Lines are coloured by prefix: WARNING and [Debug] in yellow, CRITICAL in red,
                // everything else in the default colour.
                while (_logMessages.TryDequeue(out var msg))
                {
                    if (msg.StartsWith("WARNING:"))
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(msg);
                        Console.ResetColor();
                    }
                    else if (msg.StartsWith("CRITICAL:"))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(msg);
                        Console.ResetColor();
                    }
                    else if (msg.StartsWith("[Debug]"))
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(msg);
                        Console.ResetColor();
                    }
                    else
                    {
                        Console.WriteLine(msg);
                    }
                }
                // With no new WARNING, CRITICAL, ImageLoad or startup lines in the period, the
                // table is not reprinted.
                if (hadLogs)
                {
                    PrintStats();
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            // Process events synchronously
            try
            {
                // Blocks the main thread and delivers events on it until StopProcessing is called
                // from the Ctrl+C or exit handler, or the session fails.
                session.Source.Process();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ETW session error: {ex.Message}");
            }
            finally
            {
                // Disposing the timer first keeps a late tick from printing while the final drain
                // and statistics run.
                loggingTimer.Dispose();
                // Lines queued since the last tick are printed before the final statistics.
                while (_logMessages.TryDequeue(out var msg))
                {
                    Console.WriteLine(msg);
                }
                PrintFinalStats();
            }

            Thread.Sleep(500);
            Console.WriteLine("Press a key to Exit");
            Console.ReadKey();
        }

        // Unified handler for ETW events
        internal static void OnKernelAll(TraceEvent data)
        {
            // Handle DPC events
            if (data is DPCTraceData dpcData && (dpcData.OpcodeName == "DPC" || dpcData.OpcodeName == "TimerDPC" || dpcData.OpcodeName == "ThreadedDPC"))
            {
                // Only these three opcodes are measured; other DPC records fall through and are
                // ignored.
                Interlocked.Increment(ref _totalEvents);
                // ElapsedTimeMSec is in milliseconds; 0.75 ms becomes 750 µs, the unit used by
                // every limit and table.
                double micros = dpcData.ElapsedTimeMSec * 1000.0;
                ulong baseAddress, moduleSize;
                string version;
                string driverName = GetDriverName(dpcData.Routine, out baseAddress, out moduleSize, out version);
                // Any DPC opcode other than TimerDPC or ThreadedDPC is counted as a plain DPC. These
                // strings are the keys shared by every dictionary and the max-duration switch.
                string eventType = dpcData.OpcodeName == "TimerDPC" ? "TimerDPC" : dpcData.OpcodeName == "ThreadedDPC" ? "ThreadDPC" : "DPC";
                // The offset is relative to the module base when one was found; with no module the
                // absolute routine is used, so unresolved routines still group by address under
                // "Unknown".
                ulong offset = baseAddress != 0 ? dpcData.Routine - baseAddress : dpcData.Routine;
                _driverEventCounts.AddOrUpdate((driverName, eventType, offset), 1, (key, count) => count + 1);
                _driverEventDurations.AddOrUpdate((driverName, eventType, offset), new DurationMax { Max = micros }, (key, max) => { max.Update(micros); return max; });
                UpdateMaxDuration(micros, driverName, dpcData.Routine, baseAddress, eventType);

                double warningThreshold = dpcData.OpcodeName == "TimerDPC" ? TIMER_DPC_WARNING_THRESHOLD :
                                         dpcData.OpcodeName == "ThreadedDPC" ? THREAD_DPC_WARNING_THRESHOLD : DPC_WARNING_THRESHOLD;
                double criticalThreshold = dpcData.OpcodeName == "TimerDPC" ? TIMER_DPC_CRITICAL_THRESHOLD :
                                          dpcData.OpcodeName == "ThreadedDPC" ? THREAD_DPC_CRITICAL_THRESHOLD : DPC_CRITICAL_THRESHOLD;
                // Example: a 1200 µs ThreadedDPC is stored as ThreadDPC, reaches both the 500 and
                // 1000 µs limits, is recorded as critical and queued as a CRITICAL line.
                if (micros >= warningThreshold)
                {
                    var key = (driverName, eventType, offset);
                    // A new key gets an EventInfo built from this event; an existing one is
                    // updated in place with this duration and its critical flag.
                    _thresholdEvents.AddOrUpdate(key,
                        new EventInfo(micros, driverName, dpcData.Routine, offset, version, micros >= criticalThreshold),
                        (k, existing) => { existing.Update(micros, micros >= criticalThreshold); return existing; });
                    if (micros >= criticalThreshold)
                    {
                        _logMessages.Enqueue($"CRITICAL: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Long [{eventType}] detected: CPU {dpcData.ProcessorNumber}, Routine: 0x{dpcData.Routine:X}, Offset: 0x{offset:X}, (Driver: {driverName} ({version}), Base: 0x{baseAddress:X}, Size: {moduleSize}, Duration: {micros:F2} μs");
                    }
                    else
                    {
                        _logMessages.Enqueue($"WARNING: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{eventType}] CPU: {dpcData.ProcessorNumber}, Routine: 0x{dpcData.Routine:X}, Offset: 0x{offset:X}, Driver: {driverName} ({version}), Base: 0x{baseAddress:X}, Size: {moduleSize}, Duration: {micros:F2} μs");
                    }
                }
            }
            // Handle Interrupt events
            else if (data is ISRTraceData isrData && isrData.OpcodeName == "ISR")
            {
                // Handles interrupt service routines the same way as DPCs, with the fixed event
                // type "Interrupt" and a single pair of limits.
                Interlocked.Increment(ref _totalEvents);
                double micros = isrData.ElapsedTimeMSec * 1000.0;
                ulong baseAddress, moduleSize;
                string version;
                string driverName = GetDriverName(isrData.Routine, out baseAddress, out moduleSize, out version);
                string eventType = "Interrupt";
                ulong offset = baseAddress != 0 ? isrData.Routine - baseAddress : isrData.Routine;
                _driverEventCounts.AddOrUpdate((driverName, eventType, offset), 1, (key, count) => count + 1);
                _driverEventDurations.AddOrUpdate((driverName, eventType, offset), new DurationMax { Max = micros }, (key, max) => { max.Update(micros); return max; });
                UpdateMaxDuration(micros, driverName, isrData.Routine, baseAddress, eventType);

                double warningThreshold = INTERRUPT_WARNING_THRESHOLD;
                double criticalThreshold = INTERRUPT_CRITICAL_THRESHOLD;
                if (micros >= warningThreshold)
                {
                    var key = (driverName, eventType, offset);
                    _thresholdEvents.AddOrUpdate(key,
                        new EventInfo(micros, driverName, isrData.Routine, offset, version, micros >= criticalThreshold),
                        (k, existing) => { existing.Update(micros, micros >= criticalThreshold); return existing; });
                    if (micros >= criticalThreshold)
                    {
                        _logMessages.Enqueue($"CRITICAL: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Long [{eventType}] detected: CPU {isrData.ProcessorNumber}, Routine: 0x{isrData.Routine:X}, Offset: 0x{offset:X}, (Driver: {driverName} ({version}), Base: 0x{baseAddress:X}, Size: {moduleSize}, Duration: {micros:F2} μs");
                    }
                    else
                    {
                        _logMessages.Enqueue($"WARNING: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{eventType}] CPU: {isrData.ProcessorNumber}, Routine: 0x{isrData.Routine:X}, Offset: 0x{offset:X}, Driver: {driverName} ({version}), Base: 0x{baseAddress:X}, Size: {moduleSize}, Duration: {micros:F2} μs");
                    }
                }
            }
        }

        // Handler for image load events
        internal static void OnImageLoad(ImageLoadTraceData data)
        {
            // A null file name becomes "Unknown", which has none of the accepted extensions, so
            // such loads are dropped.
            string moduleName = data.FileName ?? "Unknown";
            if (!string.IsNullOrEmpty(moduleName))
            {
                if (moduleName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
                    moduleName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    moduleName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    // Images whose base is below this boundary are dropped without being recorded
                    // or logged.
                    if (data.ImageBase >= 0xFFFF800000000000UL)
                    {
                        int lastSlash = moduleName.LastIndexOf('\\');
                        if (lastSlash >= 0) moduleName = moduleName.Substring(lastSlash + 1);

                        // The version is read from the full file name before it was trimmed to the
                        // bare module name.
                        string version = GetFileVersion(data.FileName);
                        var newModule = new ModuleInfo(data.ImageBase, (ulong)data.ImageSize, moduleName, version, isFromImageLoad: true);
                        // Rebuilds the bag without any module of the same name, then adds the new
                        // one, so a reloaded driver keeps one entry at its latest base and size.
                        // The lock serialises rebuilds between image-load events.
                        lock (_loadedModules)
                        {
                            var updatedModules = new ConcurrentBag<ModuleInfo>(_loadedModules.Where(m => m.ModuleName != moduleName));
                            _loadedModules.Clear();
                            foreach (var m in updatedModules)
                            {
                                _loadedModules.Add(m);
                            }
                            _loadedModules.Add(newModule);
                        }
                        // Cached routine-to-name entries may point into the range just replaced,
                        // so all of them are discarded.
                        _routineToDriverCache.Clear();
                        _logMessages.Enqueue($"[ImageLoad] Module: {moduleName} ({version}), Base: 0x{data.ImageBase:X}, Size: {data.ImageSize}");
                    }
                }
            }
        }

        // Load initial drivers using NtQuerySystemInformation
        private static void LoadInitialDrivers()
        {
            // The first attempt uses 1 MB; on a length mismatch the loop frees the buffer and
            // retries with the size the call reported plus 1024 bytes.
            uint bufferSize = 1024 * 1024; // 1MB buffer
            IntPtr buffer = IntPtr.Zero;
            try
            {
                while (true)
                {
                    buffer = Marshal.AllocHGlobal((int)bufferSize);
                    int status = NtQuerySystemInformation(11, buffer, bufferSize, out uint returnLength); // SystemModuleInformation
                    if (status == 0) // STATUS_SUCCESS
                    {
                        var modules = Marshal.PtrToStructure<SYSTEM_MODULE_INFORMATION>(buffer);
                        // Entries begin IntPtr.Size bytes in: the 4-byte count is followed by
                        // padding up to the pointer alignment of the entries, which start with a
                        // pointer-sized Base after four uints.
                        IntPtr moduleEntryPtr = buffer + IntPtr.Size;
                        for (uint i = 0; i < modules.NumberOfModules; i++)
                        {
                            var module = Marshal.PtrToStructure<SYSTEM_MODULE_INFORMATION_ENTRY>(moduleEntryPtr);
                            // ImageName is a fixed 256-byte field; the name is decoded as ASCII
                            // and cut at the first NUL, since bytes after it are not part of the
                            // name.
                            string moduleName = Encoding.ASCII.GetString(module.ImageName).TrimEnd('\0');
                            int nullIndex = moduleName.IndexOf('\0');
                            if (nullIndex >= 0) moduleName = moduleName.Substring(0, nullIndex);
                            if (!string.IsNullOrEmpty(moduleName))
                            {
                                // The version is read through the resolved file path before the
                                // name is trimmed to its last path segment, which becomes
                                // ModuleName.
                                string version = GetFileVersion(ResolveKernelPath(moduleName));
                                int lastSlash = moduleName.LastIndexOf('\\');
                                if (lastSlash >= 0) moduleName = moduleName.Substring(lastSlash + 1);
                                if (moduleName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
                                    moduleName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                    moduleName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                                {
                                    _loadedModules.Add(new ModuleInfo((ulong)module.Base, module.Size, moduleName, version));
                                    _logMessages.Enqueue($"[Initial Driver] Module: {moduleName} ({version}), Base: 0x{(ulong)module.Base:X}, Size: {module.Size}");
                                }
                            }
                            // Entries are walked by their marshalled size rather than through the
                            // Modules array, whose declared length is 1.
                            moduleEntryPtr += Marshal.SizeOf<SYSTEM_MODULE_INFORMATION_ENTRY>();
                        }
                        break;
                    }
                    else if (status == unchecked((int)0xC0000004)) // STATUS_INFO_LENGTH_MISMATCH
                    {
                        Marshal.FreeHGlobal(buffer);
                        bufferSize = returnLength + 1024;
                    }
                    else
                    {
                        _logMessages.Enqueue($"[Error] NtQuerySystemInformation failed: 0x{status:X}");
                        // Any other status switches to the psapi enumeration, which reports bases
                        // but no sizes.
                        LoadInitialDriversFallback(); // Fallback to EnumDeviceDrivers
                        break;
                    }
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        // Fallback to EnumDeviceDrivers
        private static void LoadInitialDriversFallback()
        {
            try
            {
                // Room for 1024 bases; unused slots stay zero and are skipped below.
                IntPtr[] drivers = new IntPtr[1024];
                if (EnumDeviceDrivers(drivers, (uint)(drivers.Length * IntPtr.Size), out _))
                {
                    StringBuilder fileName = new(260);
                    foreach (var driver in drivers)
                    {
                        if (driver != IntPtr.Zero)
                        {
                            fileName.Clear();
                            if (GetDeviceDriverFileName(driver, fileName, fileName.Capacity) > 0)
                            {
                                string driverName = fileName.ToString();
                                string version = GetFileVersion(ResolveKernelPath(driverName));
                                int lastSlash = driverName.LastIndexOf('\\');
                                if (lastSlash >= 0) driverName = driverName.Substring(lastSlash + 1);
                                if (driverName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
                                    driverName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                    driverName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                                {
                                    // psapi gives no module size, so every fallback module gets a
                                    // fixed 0x100000-byte range starting at its base; such ranges
                                    // may overlap later image-load entries, which GetDriverName
                                    // then prefers.
                                    _loadedModules.Add(new ModuleInfo((ulong)driver, 0x100000, driverName, version));
                                    _logMessages.Enqueue($"[Initial Driver Fallback] Module: {driverName} ({version}), Base: 0x{(ulong)driver:X}, Size: 0x100000");
                                }
                            }
                        }
                    }
                }
                else
                {
                    _logMessages.Enqueue($"[Error] EnumDeviceDrivers failed: {Marshal.GetLastWin32Error()}");
                }
            }
            catch (Exception ex)
            {
                _logMessages.Enqueue($"[Error] LoadInitialDriversFallback failed: {ex.Message}");
            }
        }

        // Resolve kernel path (e.g., \SystemRoot\)
        private static string ResolveKernelPath(string path)
        {
            try
            {
                // Null, empty or whitespace paths are returned unchanged.
                if (string.IsNullOrWhiteSpace(path)) return path;

                // Get the system root directory (e.g., C:\Windows)
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

                // Replace \SystemRoot\ with the actual system root
                if (path.Contains(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: \SystemRoot\system32\drivers\a.sys becomes the Windows directory
                    // followed by system32\drivers\a.sys.
                    path = path.Replace(@"\SystemRoot\", windowsDir + "\\", StringComparison.OrdinalIgnoreCase);
                }

                // Fall back to the system drive when a drive-letter path points to a missing drive
                string drive = Path.GetPathRoot(path);
                // Only paths with a drive letter at index 1 are checked; when that drive root does
                // not exist, the path is rebuilt from the system drive root and the part after the
                // letter and colon.
                if (!string.IsNullOrEmpty(drive) && path.Length >= 2 && path[1] == ':' && !Directory.Exists(drive))
                {
                    path = Path.Combine((Path.GetPathRoot(windowsDir) ?? @"C:\"), path.Substring(2));
                }

                // Ensure the path is fully qualified and normalized
                return Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                // Any exception returns the path as given, so GetFileVersion still gets a string
                // to test.
                _logMessages.Enqueue($"[Debug] Failed to resolve path '{path}': {ex.Message}");
                return path;
            }
        }

        // Get file version
        private static string GetFileVersion(string filePath)
        {
            try
            {
                // Returns "N/A" for an empty path, a missing file, a read exception or a file
                // without a version resource; the first two and exceptions also queue a [Debug]
                // line.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
                    return fvi.FileVersion ?? "N/A";
                }
                else
                {
                    _logMessages.Enqueue($"[Debug] File not found for version: {filePath}");
                }
            }
            catch (Exception ex)
            {
                _logMessages.Enqueue($"[Debug] Error getting version for {filePath}: {ex.Message}");
            }
            return "N/A";
        }

        // Get driver name from routine address
        private static string GetDriverName(ulong routine, out ulong baseAddress, out ulong moduleSize, out string version)
        {
            // The out values stay 0, 0 and "N/A" when no module contains the routine, which
            // callers use to fall back to absolute addresses.
            baseAddress = 0;
            moduleSize = 0;
            version = "N/A";

            // Check cache first
            if (_routineToDriverCache.TryGetValue(routine, out var cachedDriver))
            {
                // A cache hit counts only if a module with the cached name still contains the
                // routine; otherwise the entry is removed and the full search below runs.
                foreach (var module in _loadedModules)
                {
                    if (module.ModuleName == cachedDriver && module.ContainsAddress(routine))
                    {
                        baseAddress = module.BaseAddress;
                        moduleSize = module.Size;
                        version = module.Version;
                        return cachedDriver;
                    }
                }
                // Remove stale cache entry
                _routineToDriverCache.TryRemove(routine, out _);
            }

            // If not cached, search all modules and log conflicts
            ModuleInfo? firstMatch = null;
            // The first containing module wins unless a later one came from an image-load event
            // and the current pick did not, so a live load beats a startup snapshot with an
            // overlapping range.
            foreach (var module in _loadedModules)
            {
                if (module.ContainsAddress(routine))
                {
                    if (firstMatch == null || (module.IsFromImageLoad && !firstMatch.IsFromImageLoad))
                    {
                        firstMatch = module;
                    }
                }
            }

            // Log if multiple modules contain the address
            foreach (var module in _loadedModules)
            {
                // Every other module containing the routine queues a [Debug] line; these do not
                // trigger a table reprint.
                if (module != firstMatch && module.ContainsAddress(routine))
                {
                    _logMessages.Enqueue($"[Debug] Address overlap for Routine: 0x{routine:X}, Matched: {firstMatch?.ModuleName ?? "None"} (Base: 0x{firstMatch?.BaseAddress:X}, Size: {firstMatch?.Size}), Also in: {module.ModuleName} (Base: 0x{module.BaseAddress:X}, Size: {module.Size})");
                }
            }

            if (firstMatch != null)
            {
                _routineToDriverCache[routine] = firstMatch.ModuleName;
                baseAddress = firstMatch.BaseAddress;
                moduleSize = firstMatch.Size;
                version = firstMatch.Version;
                return firstMatch.ModuleName;
            }

            string unknownDriver = "Unknown";
            // No module is named "Unknown", so this cached value never passes the check above; the
            // next call removes it and searches again.
            _routineToDriverCache[routine] = unknownDriver;
            return unknownDriver;
        }

        // Thread-safe update of max duration stats
        private static void UpdateMaxDuration(double duration, string driverName, ulong routine, ulong baseAddress, string eventType)
        {
            // Only the branch matching eventType is considered, and a duration equal to the
            // current maximum does not replace it, so the first event reaching a maximum keeps its
            // driver and routine.
            lock (_maxLock)
            {
                if (eventType == "DPC" && duration > _maxDpcDuration)
                {
                    _maxDpcDuration = duration;
                    _maxDpcDriver = driverName;
                    _maxDpcRoutine = routine;
                    // With no module found baseAddress is 0, so the stored offset equals the
                    // routine, matching the offset OnKernelAll uses for that key.
                    _maxDpcOffset = routine - baseAddress;
                }
                else if (eventType == "TimerDPC" && duration > _maxTimerDpcDuration)
                {
                    _maxTimerDpcDuration = duration;
                    _maxTimerDpcDriver = driverName;
                    _maxTimerDpcRoutine = routine;
                    _maxTimerDpcOffset = routine - baseAddress;
                }
                else if (eventType == "ThreadDPC" && duration > _maxThreadDpcDuration)
                {
                    _maxThreadDpcDuration = duration;
                    _maxThreadDpcDriver = driverName;
                    _maxThreadDpcRoutine = routine;
                    _maxThreadDpcOffset = routine - baseAddress;
                }
                else if (eventType == "Interrupt" && duration > _maxInterruptDuration)
                {
                    _maxInterruptDuration = duration;
                    _maxInterruptDriver = driverName;
                    _maxInterruptRoutine = routine;
                    _maxInterruptOffset = routine - baseAddress;
                }
            }
        }

        internal static void PrintStats()
        {
            // Holding _maxLock makes UpdateMaxDuration calls wait while the table is printed.
            lock (_maxLock)
            {
                // Threshold-exceeding events table
                Console.Write("######################################################################################");
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\nCritical Threshold-Exceeding Events:");
                // Keeps keys with at least one critical event and shows their longest critical
                // duration. Each of these keys was counted in _driverEventCounts before it reached
                // _thresholdEvents, so GetOrAdd returns the existing count. The base comes from a
                // module with the same name containing the routine, else from routine minus
                // offset, which is 0 when the offset was absolute.
                var sortedThresholdEvents = _thresholdEvents
                    .Where(kv => kv.Value.CriticalCount > 0 && kv.Value.MaxCriticalDuration > 0)
                    .Select(kv => new
                    {
                        Driver = kv.Value.Driver,
                        EventType = kv.Key.EventType,
                        Offset = kv.Value.Offset,
                        Duration = kv.Value.MaxCriticalDuration,
                        Routine = kv.Value.Routine,
                        Version = kv.Value.Version,
                        CriticalCount = kv.Value.CriticalCount,
                        TotalCount = _driverEventCounts.GetOrAdd((kv.Value.Driver, kv.Key.EventType, kv.Value.Offset), 0),
                        BaseAddress = _loadedModules.FirstOrDefault(m => m.ModuleName == kv.Value.Driver && m.ContainsAddress(kv.Value.Routine))?.BaseAddress ?? (kv.Value.Routine != 0 ? kv.Value.Routine - kv.Value.Offset : 0UL)
                    })
                    .OrderBy(e => e.Driver)
                    .ThenBy(e => e.Offset)
                    .ToList();

                if (sortedThresholdEvents.Any())
                {
                    // Table header
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                    Console.WriteLine($"| {"Driver",-15} | {"Event Type",-11} | {"Offset",-8} | {"Max Duration",-12} | {"Routine",-18} | {"Base Address",-18} | {"Version",-16} | {"Critical Count",-14} | {"Total",-6} |");
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                    // Table rows
                    foreach (var e in sortedThresholdEvents)
                    {
                        // Longer names are cut to 12 characters plus "...", so every driver cell
                        // is 15 wide.
                        string driver = e.Driver.Length > 15 ? e.Driver.Substring(0, 12) + "..." : e.Driver;
                        string offset = $"0x{e.Offset:X}".PadRight(8);
                        string duration = $"{e.Duration:F2} µs".PadRight(12);
                        string routine = e.Routine != 0 ? $"0x{e.Routine:X}" : "N/A";
                        string baseAddress = e.BaseAddress != 0 ? $"0x{e.BaseAddress:X}" : "N/A";
                        string version = e.Version;
                        // Keeps the version up to the first space or parenthesis; "1.2.3 (build)"
                        // shows as "1.2.3".
                        int numEndVersion = version.IndexOfAny([' ', '(']);
                        if (numEndVersion >= 0) version = version.Substring(0, numEndVersion);

                        // Resolve the module again when the routine is known but the base address is not
                        if (e.Routine != 0 && e.BaseAddress == 0)
                        {
                            // GetDriverName may resolve the routine again once a matching module
                            // is known; its own debug lines are queued too.
                            _logMessages.Enqueue($"[Debug] No module found for Routine: 0x{e.Routine:X}, Driver: {e.Driver}, EventType: {e.EventType}, Offset: 0x{e.Offset:X}");
                            ulong newBaseAddress, newSize;
                            string newVersion;
                            if (GetDriverName(e.Routine, out newBaseAddress, out newSize, out newVersion) != "Unknown")
                            {
                                routine = $"0x{e.Routine:X}";
                                baseAddress = $"0x{newBaseAddress:X}";
                                version = newVersion;
                                int versionNumEnd = version.IndexOfAny([' ', '(']);
                                if (versionNumEnd >= 0) version = version.Substring(0, versionNumEnd);
                                _logMessages.Enqueue($"[Debug] Reconstructed module data: Routine=0x{e.Routine:X}, Base=0x{newBaseAddress:X}, Version={version}");
                            }
                        }

                        // These debug lines are printed on the next tick but do not by themselves
                        // make the table print again.
                        if (routine == "N/A" || baseAddress == "N/A" || version == "N/A")
                        {
                            _logMessages.Enqueue($"[Debug] Displaying N/A for event: Driver={e.Driver}, EventType={e.EventType}, Offset=0x{e.Offset:X}, Routine={routine}, Base={baseAddress}, Version={version}");
                        }
                        Console.WriteLine($"| {driver.PadRight(15)} | {e.EventType.PadRight(11)} | {offset} | {duration} | {routine.PadRight(18)} | {baseAddress.PadRight(18)} | {version.PadRight(16)} | {e.CriticalCount.ToString().PadRight(14)} | {e.TotalCount.ToString().PadRight(6)} |");
                    }
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                }
                else
                {
                    Console.WriteLine("No critical events recorded.");
                }
                Console.ResetColor();
                Console.WriteLine("######################################################################################");
            }
        }

        /// <summary>
        /// Runs once after processing stops, holding _maxLock while it reads the maxima and builds
        /// the table.
        /// </summary>
        internal static void PrintFinalStats()
        {
            lock (_maxLock)
            {
                string dpcVersion = "N/A", timerDpcVersion = "N/A", threadDpcVersion = "N/A", interruptVersion = "N/A";
                // When several modules share a name, the last one enumerated supplies the version.
                foreach (var module in _loadedModules)
                {
                    if (module.ModuleName == _maxDpcDriver) dpcVersion = module.Version;
                    if (module.ModuleName == _maxTimerDpcDriver) timerDpcVersion = module.Version;
                    if (module.ModuleName == _maxThreadDpcDriver) threadDpcVersion = module.Version;
                    if (module.ModuleName == _maxInterruptDriver) interruptVersion = module.Version;
                }
                Console.WriteLine("\n===== FINAL STATISTICS =====");
                Console.WriteLine($"Total DPCs/TimerDPCs/ThreadDPCs/Interrupts: {_totalEvents}");
                Console.WriteLine($"DPC Max:       {_maxDpcDuration:F2} μs (Driver: {_maxDpcDriver} ({dpcVersion}), Routine: 0x{_maxDpcRoutine:X}, Offset: 0x{_maxDpcOffset:X})");
                Console.WriteLine($"TimerDPC Max:  {_maxTimerDpcDuration:F2} μs (Driver: {_maxTimerDpcDriver} ({timerDpcVersion}), Routine: 0x{_maxTimerDpcRoutine:X}, Offset: 0x{_maxTimerDpcOffset:X})");
                Console.WriteLine($"ThreadDPC Max: {_maxThreadDpcDuration:F2} μs (Driver: {_maxThreadDpcDriver} ({threadDpcVersion}), Routine: 0x{_maxThreadDpcRoutine:X}, Offset: 0x{_maxThreadDpcOffset:X})");
                Console.WriteLine($"Interrupt Max: {_maxInterruptDuration:F2} μs (Driver: {_maxInterruptDriver} ({interruptVersion}), Routine: 0x{_maxInterruptRoutine:X}, Offset: 0x{_maxInterruptOffset:X})");

                // Final stats table
                Console.WriteLine("\nAll DPC/TimerDPC/ThreadDPC/Interrupt Events:");
                // Lists every counted key. Duration is the longest critical event if any, else the
                // longest warning-level event, else the overall maximum from
                // _driverEventDurations. Keys that never reached a warning limit have no routine
                // or version, and their base is taken from the first module with that driver name.
                var sortedEvents = _driverEventCounts
                    .Select(kv => new
                    {
                        Driver = kv.Key.Driver,
                        EventType = kv.Key.EventType,
                        Offset = kv.Key.Offset,
                        TotalCount = kv.Value,
                        EventInfo = _thresholdEvents.TryGetValue((kv.Key.Driver, kv.Key.EventType, kv.Key.Offset), out var info) ? info : null,
                        MaxDuration = _driverEventDurations.TryGetValue((kv.Key.Driver, kv.Key.EventType, kv.Key.Offset), out var max) ? max.Max : 0
                    })
                    .Select(e => new
                    {
                        Driver = e.Driver,
                        EventType = e.EventType,
                        Offset = e.Offset,
                        Duration = e.EventInfo != null && e.EventInfo.CriticalCount > 0 ? e.EventInfo.MaxCriticalDuration : e.EventInfo?.Duration ?? e.MaxDuration,
                        Routine = e.EventInfo?.Routine ?? 0,
                        Version = e.EventInfo?.Version ?? "N/A",
                        CriticalCount = e.EventInfo?.CriticalCount ?? 0,
                        TotalCount = e.TotalCount,
                        BaseAddress = e.EventInfo != null ? _loadedModules.FirstOrDefault(m => m.ModuleName == e.Driver && m.ContainsAddress(e.EventInfo.Routine))?.BaseAddress ?? (e.EventInfo.Routine != 0 ? e.EventInfo.Routine - e.EventInfo.Offset : 0UL) : _loadedModules.FirstOrDefault(m => m.ModuleName == e.Driver)?.BaseAddress ?? 0
                    })
                    .OrderBy(e => e.Driver)
                    .ThenBy(e => e.Offset)
                    .ToList();

                if (sortedEvents.Any())
                {
                    // Table header
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                    Console.WriteLine($"| {"Driver",-15} | {"Event Type",-11} | {"Offset",-8} | {"Max Duration",-12} | {"Routine",-18} | {"Base Address",-18} | {"Version",-16} | {"Critical Count",-14} | {"Total",-6} |");
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                    // Table rows
                    foreach (var e in sortedEvents)
                    {
                        string driver = e.Driver.Length > 15 ? e.Driver.Substring(0, 12) + "..." : e.Driver;
                        string offset = $"0x{e.Offset:X}".PadRight(8);
                        string duration = $"{e.Duration:F2} µs".PadRight(12);
                        string routine = e.Routine != 0 ? $"0x{e.Routine:X}" : "N/A";
                        string baseAddress = e.BaseAddress != 0 ? $"0x{e.BaseAddress:X}" : "N/A";
                        string version = e.Version;
                        int numEndVersion = version.IndexOfAny([' ', '(']);
                        if (numEndVersion >= 0) version = version.Substring(0, numEndVersion);

                        // Rebuild routine, baseAddress, and version if any is N/A
                        if (e.Routine == 0 || e.BaseAddress == 0 || version == "N/A")
                        {
                            // Rebuilds a routine from base plus offset: base 0xFFFFF80010000000
                            // with offset 0x1A40 gives 0xFFFFF80010001A40, which GetDriverName
                            // resolves for base and version. An "Unknown" driver has no base, so
                            // its cells stay N/A.
                            ulong fallbackRoutine = e.BaseAddress != 0 ? e.BaseAddress + e.Offset : 0UL;
                            if (fallbackRoutine != 0)
                            {
                                ulong newBaseAddress, newSize;
                                string newVersion;
                                string newDriver = GetDriverName(fallbackRoutine, out newBaseAddress, out newSize, out newVersion);
                                if (newDriver != "Unknown")
                                {
                                    routine = $"0x{fallbackRoutine:X}";
                                    baseAddress = $"0x{newBaseAddress:X}";
                                    version = newVersion;
                                    int versionNumEnd = version.IndexOfAny([' ', '(']);
                                    if (versionNumEnd >= 0) version = version.Substring(0, versionNumEnd);
                                    _logMessages.Enqueue($"[Debug] Reconstructed module data for {e.Driver} {e.EventType} Offset=0x{e.Offset:X}: Routine={routine}, Base={baseAddress}, Version={version}");
                                }
                            }
                        }

                        if (routine == "N/A" || baseAddress == "N/A" || version == "N/A")
                        {
                            _logMessages.Enqueue($"[Debug] Displaying N/A for event: Driver={e.Driver}, EventType={e.EventType}, Offset=0x{e.Offset:X}, Routine={routine}, Base={baseAddress}, Version={version}");
                        }
                        Console.WriteLine($"| {driver.PadRight(15)} | {e.EventType.PadRight(11)} | {offset} | {duration} | {routine.PadRight(18)} | {baseAddress.PadRight(18)} | {version.PadRight(16)} | {e.CriticalCount.ToString().PadRight(14)} | {e.TotalCount.ToString().PadRight(6)} |");
                    }
                    Console.WriteLine($"+{new string('-', 17)}+{new string('-', 13)}+{new string('-', 10)}+{new string('-', 14)}+{new string('-', 20)}+{new string('-', 20)}+{new string('-', 18)}+{new string('-', 16)}+{new string('-', 8)}+");
                }
                else
                {
                    Console.WriteLine("No events recorded.");
                }
                // Counts every entry in the bag, startup and image-load entries alike.
                Console.WriteLine($"Total Modules Loaded: {_loadedModules.Count}");
            }
        }

        // NtQuerySystemInformation structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SYSTEM_MODULE_INFORMATION
        {
            /// <summary>
            /// Matches the fixed header NtQuerySystemInformation writes; LoadInitialDrivers only
            /// reads NumberOfModules from it.
            /// </summary>
            public uint NumberOfModules;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public SYSTEM_MODULE_INFORMATION_ENTRY[] Modules;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SYSTEM_MODULE_INFORMATION_ENTRY
        {
            /// <summary>
            /// Sequential layout must match the native entry exactly, since LoadInitialDrivers
            /// steps through the buffer by this struct's marshalled size.
            /// </summary>
            public uint Reserved1;
            public uint Reserved2;
            public uint Reserved3;
            public uint Reserved4;
            public IntPtr Base;
            public uint Size;
            public uint Flags;
            public ushort Index;
            public ushort NameLength;
            public ushort LoadCount;
            public ushort ModuleNameOffset;
            /// <summary>
            /// Holds the module path as ANSI bytes padded with NULs up to 256.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ImageName;
        }
    }
}
