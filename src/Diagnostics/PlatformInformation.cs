using System;
using System.Runtime.InteropServices;

namespace Brimeto.Diagnostics
{
    /// <summary>
    /// Describes the client library and the platform it runs on, for the User-Agent and client headers.
    /// </summary>
    internal static class PlatformInformation
    {
        /// <summary>
        /// The GUID that identifies this client library in the X-BrimetoConnect-Client header.
        /// </summary>
        private const string ApplicationId = "6b1c2f0e-4d8a-4f5e-9a37-2c9e8d41b7a3";

        /// <summary>
        /// Returns the version of the assembly that holds <paramref name="type"/>.
        /// </summary>
        public static string GetClientVersion(Type type)
        {
            return type.Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Returns the description of the running framework, such as ".NET 10.0.0".
        /// </summary>
        public static string GetFrameworkVersion()
        {
            return RuntimeInformation.FrameworkDescription;
        }

        /// <summary>
        /// Returns the name of the operating system: Windows, Linux, OSX or Unknown.
        /// </summary>
        public static string GetOSName()
        {
            // Checked in this order. Any other platform, such as FreeBSD, gives Unknown.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "Linux";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "OSX";
            }
            return "Unknown";
        }

        /// <summary>
        /// Returns the version of the operating system.
        /// </summary>
        public static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Returns the architecture of the running process, such as X64.
        /// </summary>
        public static string GetArch()
        {
            // Describes the process, not the OS: an x86 process on a 64-bit OS gives X86.
            return RuntimeInformation.ProcessArchitecture.ToString();
        }

        /// <summary>
        /// Returns the GUID that identifies this client library.
        /// </summary>
        public static string GetApplicationIdHeader()
        {
            // The same for every installation, unlike the installation ID, which is created and
            // saved per user.
            return ApplicationId;
        }
    }
}
