// Stand-in for the Windows kernel's real-time ETW event stream, which these machines lack.
// It builds classic kernel event records in memory and hands them to TraceEvent's own parser and
// dispatch, so the handlers subscribed on Source.Kernel receive real ImageLoadTraceData,
// DPCTraceData and ISRTraceData objects. TraceEvent's internals are reached by reflection.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Diagnostics.Tracing;

namespace dpclatency
{
    internal sealed unsafe class KernelEvents
    {
        // QPC ticks per second, so one tick is 0.1 μs.
        private const long QpcFrequency = 10_000_000;
        private const BindingFlags NonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly Guid PerfInfoTask = new("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");
        private static readonly Guid ImageTask = new("2cb15d1d-5fc1-11d2-abe1-00a0c911f518");
        private static readonly Type RecordPointerType = typeof(TraceEvent).Assembly
            .GetType("Microsoft.Diagnostics.Tracing.TraceEventNativeMethods+EVENT_RECORD", true)!.MakePointerType();
        private static readonly MethodInfo LookupMethod = typeof(TraceEventDispatcher).GetMethod("Lookup", NonPublic)!;
        private static readonly MethodInfo DispatchMethod = typeof(TraceEventDispatcher).GetMethod("Dispatch", NonPublic)!;

        // The clock of the stream, in QPC ticks; each event ends a second after the one before.
        private long _timeStamp = QpcFrequency;

        public ETWTraceEventSource Source { get; }

        public KernelEvents()
        {
            // A source without a session: the dispatcher's own constructor sets up its tables.
            Source = (ETWTraceEventSource)RuntimeHelpers.GetUninitializedObject(typeof(ETWTraceEventSource));
            typeof(TraceEventDispatcher).GetConstructor(NonPublic, Type.EmptyTypes)!.Invoke(Source, null);
            typeof(TraceEventSource).GetField("_QPCFreq", NonPublic)!.SetValue(Source, QpcFrequency);

            // Kernel file names are mapped to drive letters the way Windows would map them.
            object state = Source.Kernel.GetType().GetProperty("State", NonPublic)!.GetValue(Source.Kernel)!;
            object driveMapping = state.GetType().GetField("driveMapping", NonPublic)!.GetValue(state)!;
            var kernelToDriveMap = (List<KeyValuePair<string, string>>)driveMapping.GetType()
                .GetField("kernelToDriveMap", NonPublic)!.GetValue(driveMapping)!;
            kernelToDriveMap.Add(new KeyValuePair<string, string>(@"\SystemRoot\", @"C:\Windows\"));
        }

        // Image Load (opcode 10, version 3) of a module at imageBase with a kernel file name.
        public void ImageLoad(ulong imageBase, ulong imageSize, string fileName)
        {
            byte[] payload = new byte[56 + 2 * (fileName.Length + 1)];
            BitConverter.TryWriteBytes(payload.AsSpan(0), imageBase);
            BitConverter.TryWriteBytes(payload.AsSpan(8), imageSize);
            Encoding.Unicode.GetBytes(fileName).CopyTo(payload, 56);
            Deliver(ImageTask, 3, 10, 0, payload);
        }

        // A DPC of the given TraceEvent opcode (68 DPC, 69 TimerDPC, 66 ThreadedDPC) that ran for
        // micros μs.
        public void Dpc(byte opcode, ulong routine, double micros, byte cpu = 0) => RoutineEvent(opcode, routine, micros, cpu);

        // An interrupt service routine (opcode 67) that ran for micros μs.
        public void Isr(ulong routine, double micros, byte cpu = 0) => RoutineEvent(67, routine, micros, cpu);

        // PerfInfo events carry the start time at 0 and the routine at 8; TraceEvent takes the
        // elapsed time from the event's own time stamp less the start time.
        private void RoutineEvent(byte opcode, ulong routine, double micros, byte cpu)
        {
            _timeStamp += QpcFrequency;
            byte[] payload = new byte[24];
            BitConverter.TryWriteBytes(payload.AsSpan(0), _timeStamp - (long)Math.Round(micros * QpcFrequency / 1_000_000));
            BitConverter.TryWriteBytes(payload.AsSpan(8), routine);
            Deliver(PerfInfoTask, 2, opcode, cpu, payload);
        }

        // Lays out a classic 64-bit EVENT_RECORD with its payload and dispatches it.
        private void Deliver(Guid task, byte version, byte opcode, byte cpu, byte[] payload)
        {
            IntPtr record = Marshal.AllocHGlobal(112 + payload.Length);
            try
            {
                new Span<byte>((void*)record, 112).Clear();
                byte* p = (byte*)record;
                *(ushort*)(p + 4) = 0x0100 | 0x0040;
                *(long*)(p + 16) = _timeStamp;
                *(Guid*)(p + 24) = task;
                p[42] = version;
                p[45] = opcode;
                p[80] = cpu;
                *(ushort*)(p + 86) = (ushort)payload.Length;
                *(IntPtr*)(p + 96) = record + 112;
                Marshal.Copy(payload, 0, record + 112, payload.Length);
                object traceEvent = LookupMethod.Invoke(Source, [Pointer.Box(p, RecordPointerType)])!;
                DispatchMethod.Invoke(Source, [traceEvent]);
            }
            finally
            {
                Marshal.FreeHGlobal(record);
            }
        }
    }
}
