// Stands in for the Crestron SimplSharp library, which no registry serves: the members that the
// driver calls, handed on to .NET.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class ErrorLog
    {
        /// <summary>
        /// Writes to standard error here; SimplSharp's ErrorLog.Error writes to the control
        /// system's error log.
        /// </summary>
        public static void Error(string message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        // This machine's MAC address: its first network interface that is up and not loopback.
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            // adapterId is ignored here; in SimplSharp it selects the adapter that is read.
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return adapter == null ? "" : adapter.GetPhysicalAddress().ToString();
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
    }

    public static class Path
    {
        public static string Combine(string first, string second) => System.IO.Path.Combine(first, second);
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path) : base(path) { }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append) : base(path, append) { }
    }
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    public static class XDocument
    {
        public static System.Xml.Linq.XDocument Parse(string text) => System.Xml.Linq.XDocument.Parse(text);
    }
}
