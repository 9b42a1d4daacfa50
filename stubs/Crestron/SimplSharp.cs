// Stand-in for the Crestron SDK's Crestron.SimplSharp core types: only the members the library
// calls, each handing on to .NET's own address, thread, timer and console classes.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// An IPv4 or IPv6 address; Parse throws on text that is no address.
    /// </summary>
    public sealed class IPAddress
    {
        public static readonly IPAddress None = new IPAddress(System.Net.IPAddress.None);
        public static readonly IPAddress Any = new IPAddress(System.Net.IPAddress.Any);

        internal readonly System.Net.IPAddress Address;

        internal IPAddress(System.Net.IPAddress address)
        {
            Address = address;
        }

        public static IPAddress Parse(string text)
        {
            return new IPAddress(System.Net.IPAddress.Parse(text));
        }

        public override string ToString() { return Address.ToString(); }

        public override bool Equals(object obj)
        {
            IPAddress other = obj as IPAddress;
            return other != null && Address.Equals(other.Address);
        }

        public override int GetHashCode() { return Address.GetHashCode(); }
    }

    public sealed class IPEndPoint
    {
        internal readonly System.Net.IPEndPoint EndPoint;

        public IPEndPoint(IPAddress address, int port)
        {
            EndPoint = new System.Net.IPEndPoint(address.Address, port);
        }
    }

    public sealed class SimplSharpString
    {
        private readonly string value;

        public SimplSharpString(string value)
        {
            this.value = value;
        }

        public override string ToString() { return value; }
    }

    /// <summary>
    /// A lock that the thread holding it may enter again.
    /// </summary>
    public sealed class CCriticalSection
    {
        private readonly object gate = new object();

        public void Enter() { Monitor.Enter(gate); }

        public void Leave() { Monitor.Exit(gate); }
    }

    public sealed class CEvent
    {
        private readonly EventWaitHandle handle;

        public CEvent(bool autoReset, bool initialState)
        {
            handle = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset);
        }

        public bool Wait() { return handle.WaitOne(); }

        public bool Set() { return handle.Set(); }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// Times are in milliseconds; -1 leaves the timer stopped, or fires only once when given as the repeat.
    /// </summary>
    public sealed class CTimer : IDisposable
    {
        private readonly Timer timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime) : this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userObject, long dueTime, long repeatPeriod)
        {
            timer = new Timer(delegate { callback(userObject); }, null, dueTime, repeatPeriod);
        }

        public void Reset(long dueTime) { timer.Change(dueTime, Timeout.Infinite); }

        public void Reset(long dueTime, long repeatPeriod) { timer.Change(dueTime, repeatPeriod); }

        public void Stop() { timer.Change(Timeout.Infinite, Timeout.Infinite); }

        public void Dispose() { timer.Dispose(); }
    }

    public delegate void CrestronSharpHelperDelegate(object userObj);

    public static class CrestronInvoke
    {
        /// <summary>
        /// Runs the work on a thread of its own, since callers may block there for good; an exception
        /// it throws goes to the error log.
        /// </summary>
        public static void BeginInvoke(CrestronSharpHelperDelegate work)
        {
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    work(null);
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("Unhandled exception in a thread: {0}", ex);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }

    public static class CrestronEnvironment
    {
        public static int TickCount { get { return Environment.TickCount; } }

        public static OperatingSystem OSVersion { get { return Environment.OSVersion; } }

        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>
    /// The processor's error log, written here to standard error.
    /// </summary>
    public static class ErrorLog
    {
        public static void Error(string format, params object[] args) { Write("Error", format, args); }

        public static void Warn(string format, params object[] args) { Write("Warning", format, args); }

        public static void Notice(string format, params object[] args) { Write("Notice", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            Console.Error.WriteLine(level + ": " + (args.Length == 0 ? format : string.Format(format, args)));
        }
    }

    /// <summary>
    /// Adapter settings come from the environment (BLUOS_ADAPTER_ADDRESS, BLUOS_ADAPTER_MASK), by
    /// default this machine's loopback, so that a directed broadcast stays on this machine.
    /// </summary>
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            ETHERNET_GET_IP_ADDRESS,
            ETHERNET_GET_SUBNET_MASK
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            if (parameter == ETHERNET_PARAMETER_TO_GET.ETHERNET_GET_IP_ADDRESS)
            {
                return Environment.GetEnvironmentVariable("BLUOS_ADAPTER_ADDRESS") ?? "127.0.0.1";
            }
            return Environment.GetEnvironmentVariable("BLUOS_ADAPTER_MASK") ?? "255.0.0.0";
        }
    }
}

namespace Crestron.SimplSharp.Reflection
{
    using System.Runtime.CompilerServices;

    public static class Assembly
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Reflection.Assembly GetExecutingAssembly()
        {
            return System.Reflection.Assembly.GetCallingAssembly();
        }
    }
}
