// Stand-in for CyreTro.Xen's platform services: system, network and runtime information, exception
// formatting, hashing, an HTTP utility, the app's assembly details and environment paths, backed by
// System.Environment, System.Net and System.Security.Cryptography. The start hands them in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CyreTro.Xen
{
    public enum EPlatform
    {
        Desktop,
        Mono,
        WinRT,
        Android,
        Ios
    }

    public enum EReleaseQuality
    {
        eDevelop,
        eBeta,
        eRelease,
        eProduction
    }

    public interface ISystemInfo
    {
        EPlatform Platform { get; }
        string ComputerName { get; }
        string VersionString { get; }
        string ServicePack { get; }
    }

    public interface INetworkInfoModel
    {
        string Name { get; }
        string IPAddress { get; }
        string MacAddress { get; }
        string SubnetMask { get; }
    }

    public interface INetworkInfo
    {
        IEnumerable<INetworkInfoModel> GetAllNetworkInterfaces();
        INetworkInfoModel Current { get; }
    }

    public interface IExceptionFormatter
    {
        IEnumerable<string> GetInvariantStackTrace(Exception aException, bool aIncludeLineNumbers);
        string GetSourceFile(Exception aException);
        uint GetFileLineNumber(Exception aException);
    }

    public interface ICryptographyUtilities
    {
        string CalculateHash(string aValue);
    }

    public interface IFrameworkRuntime
    {
        string VersionString { get; }
    }

    public interface IHttpUtility
    {
        string UrlEncode(string aValue);
        Task<string> GetStringAsync(Uri aUri);
    }

    public interface IAssemblyInfo
    {
        Version Version { get; }
        string Product { get; }
        EReleaseQuality ReleaseQuality { get; }
    }

    public interface IEnvironment
    {
        string UserDataPath { get; }
        string AppPath { get; }
    }

    public class SystemInfo : ISystemInfo
    {
        public SystemInfo(EPlatform aPlatform)
        {
            Platform = aPlatform;
        }

        public EPlatform Platform { get; }
        public string ComputerName { get { return System.Environment.MachineName; } }
        public string VersionString { get { return RuntimeInformation.OSDescription; } }
        public string ServicePack { get { return string.Empty; } }
    }

    public class NetworkInfoModel : INetworkInfoModel
    {
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string SubnetMask { get; set; }
    }

    public class NetworkInfo : INetworkInfo
    {
        public IEnumerable<INetworkInfoModel> GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Select(Model).ToList<INetworkInfoModel>();
        }

        // The first adapter that is up, is not the loopback and has an IPv4 address.
        public INetworkInfoModel Current
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(Model).FirstOrDefault(m => m.IPAddress != null);
            }
        }

        private static NetworkInfoModel Model(NetworkInterface aAdapter)
        {
            var address = aAdapter.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return new NetworkInfoModel
            {
                Name = aAdapter.Name,
                IPAddress = address?.Address.ToString(),
                SubnetMask = address?.IPv4Mask.ToString(),
                MacAddress = aAdapter.GetPhysicalAddress().ToString(),
            };
        }
    }

    public class ExceptionFormatter : IExceptionFormatter
    {
        // One line a frame, "Namespace.Type.Method", without the localised message text.
        public IEnumerable<string> GetInvariantStackTrace(Exception aException, bool aIncludeLineNumbers)
        {
            var lines = new List<string>();
            foreach (var frame in new StackTrace(aException, true).GetFrames())
            {
                var method = frame.GetMethod();
                if (method == null)
                {
                    continue;
                }
                var line = string.Format("{0}.{1}", method.DeclaringType?.FullName, method.Name);
                if (aIncludeLineNumbers && frame.GetFileLineNumber() > 0)
                {
                    line += string.Format(":{0}", frame.GetFileLineNumber());
                }
                lines.Add(line);
            }
            return lines;
        }

        public string GetSourceFile(Exception aException)
        {
            return FirstFrameWithFile(aException)?.GetFileName();
        }

        public uint GetFileLineNumber(Exception aException)
        {
            var frame = FirstFrameWithFile(aException);
            return frame == null ? 0 : (uint)frame.GetFileLineNumber();
        }

        private static StackFrame FirstFrameWithFile(Exception aException)
        {
            return new StackTrace(aException, true).GetFrames().FirstOrDefault(f => f.GetFileName() != null);
        }
    }

    public class CryptographyUtilities : ICryptographyUtilities
    {
        // Lower-case hex SHA-256 of the UTF-8 text.
        public string CalculateHash(string aValue)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(aValue ?? string.Empty))).ToLowerInvariant();
        }
    }

    public class FrameworkRuntime : IFrameworkRuntime
    {
        public string VersionString { get { return RuntimeInformation.FrameworkDescription; } }
    }

    public class HttpUtility : IHttpUtility
    {
        private static readonly HttpClient iClient = new HttpClient();

        public string UrlEncode(string aValue)
        {
            return WebUtility.UrlEncode(aValue);
        }

        public Task<string> GetStringAsync(Uri aUri)
        {
            return iClient.GetStringAsync(aUri);
        }
    }

    public class AssemblyInfo : IAssemblyInfo
    {
        public AssemblyInfo(Version aVersion, string aProduct, EReleaseQuality aReleaseQuality)
        {
            Version = aVersion;
            Product = aProduct;
            ReleaseQuality = aReleaseQuality;
        }

        public Version Version { get; }
        public string Product { get; }
        public EReleaseQuality ReleaseQuality { get; }
    }

    public class AppEnvironment : IEnvironment
    {
        public AppEnvironment(string aUserDataPath, string aAppPath)
        {
            UserDataPath = aUserDataPath;
            AppPath = aAppPath;
        }

        public string UserDataPath { get; }
        public string AppPath { get; }
    }
}
