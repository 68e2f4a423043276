// Stand-in for Crestron's SIMPL# runtime on the control processor (no registry serves
// Crestron's SDK): only the members this library calls, doing their work over .NET's own.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class CCriticalSection
    {
        private readonly object _lock = new object();

        public void Enter()
        {
            Monitor.Enter(_lock);
        }

        public void Leave()
        {
            Monitor.Exit(_lock);
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer
    {
        private readonly Timer _timer;
        private readonly long _repeatPeriod;

        public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
            : this(callbackFunction, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callbackFunction, object userSpecific, long dueTime, long repeatPeriod)
        {
            _repeatPeriod = repeatPeriod;
            _timer = new Timer(state => callbackFunction(state), userSpecific, dueTime, repeatPeriod);
        }

        /// <summary>Fires again after dueTime ms, keeping the repeat period.</summary>
        public void Reset(long dueTime)
        {
            _timer.Change(dueTime, _repeatPeriod);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>The processor's error log: written to standard error here.</summary>
    public static class ErrorLog
    {
        public static void Notice(string message, params object[] args)
        {
            Write("Notice", message, args);
        }

        public static void Warn(string message, params object[] args)
        {
            Write("Warning", message, args);
        }

        public static void Error(string message, params object[] args)
        {
            Write("Error", message, args);
        }

        private static void Write(string level, string message, object[] args)
        {
            Console.Error.WriteLine("{0}: {1}", level, string.Format(message, args));
        }
    }

    public static class CrestronConsole
    {
        /// <summary>There is no processor console here, so no command is answered.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            return false;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>The MAC address of this machine's network adapter number adapterId, loopback left out.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ElementAt(adapterId);
            return string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
