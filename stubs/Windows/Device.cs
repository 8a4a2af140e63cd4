// Stand-in for the Windows Phone 8.1 runtime: the device and the system around the app (hardware
// back button, rotation, device information, identifiers, location, network, the app's package,
// launching URIs). The host-side members let a host act as the phone or the user.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        internal BackPressedEventArgs()
        {
        }

        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        /// <summary>The user presses back (host side); true when the app handled it.</summary>
        public static bool PressBack()
        {
            var args = new BackPressedEventArgs();
            BackPressed?.Invoke(null, args);
            return args.Handled;
        }
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
        Landscape = 1,
        Portrait = 2,
        LandscapeFlipped = 4,
        PortraitFlipped = 8
    }

    public sealed class DisplayInformation
    {
        private DisplayInformation()
        {
        }

        public static DisplayOrientations AutoRotationPreferences { get; set; }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public string SystemManufacturer
        {
            // Fixed values here; on a phone these read the device's own manufacturer, model,
            // firmware and hardware versions.
            get { return "Stand-in"; }
        }

        public string SystemProductName
        {
            get { return "Phone"; }
        }

        public string SystemFirmwareVersion
        {
            get { return "1.0"; }
        }

        public string SystemHardwareVersion
        {
            get { return "1.0"; }
        }

        public string FriendlyName
        {
            get { return Environment.MachineName; }
        }

        public string OperatingSystem
        {
            get { return "WindowsPhone"; }
        }
    }
}

namespace Windows.System.Profile
{
    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class HardwareIdentification
    {
        /// <summary>An id of this device for this app: the same on every call.</summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            // The nonce is ignored here and the id is a hash of the machine and package names; the
            // platform's token Id instead describes the device's hardware components.
            var id = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Windows.ApplicationModel.Package.Current.Id.Name));
            return new HardwareToken(new Windows.Storage.Streams.Buffer(id));
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        /// <summary>
        /// A new id each process here; the platform's id stays the same for the user across runs
        /// and is empty when the user has turned it off.
        /// </summary>
        private static readonly string advertisingId = Guid.NewGuid().ToString();

        public static string AdvertisingId
        {
            get { return advertisingId; }
        }
    }

    public static class GlobalizationPreferences
    {
        public static string HomeGeographicRegion
        {
            get { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        private static readonly List<Uri> launched = new List<Uri>();

        /// <summary>The URIs the app asked the phone to open, in order (host side).</summary>
        public static IReadOnlyList<Uri> LaunchedUris
        {
            get { lock (launched) { return launched.ToArray(); } }
        }

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            lock (launched)
            {
                launched.Add(uri);
            }
            // Always reports success without opening anything; the platform's call gives false
            // when the URI could not be launched.
            return Task.FromResult(true);
        }
    }
}

namespace Windows.Devices.Geolocation
{
    public sealed class Geocoordinate
    {
        internal Geocoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public sealed class Geoposition
    {
        internal Geoposition(Geocoordinate coordinate)
        {
            Coordinate = coordinate;
        }

        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        private static Geocoordinate position;

        private static bool noFix;

        public uint? DesiredAccuracyInMeters { get; set; }

        /// <summary>The user allows location and the device has a fix (host side).</summary>
        public static void SetPosition(double latitude, double longitude)
        {
            position = new Geocoordinate(latitude, longitude);
        }

        /// <summary>The device gets no fix within the timeout (host side).</summary>
        public static void SetNoFix(bool value)
        {
            noFix = value;
        }

        /// <summary>
        /// DesiredAccuracyInMeters, maximumAge and timeout are all ignored here, and the position
        /// is only what the host last set; the platform uses them when it gets a fix.
        /// </summary>
        public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            if (noFix)
            {
                throw new TimeoutException("This operation returned because the timeout period expired.");
            }
            if (position == null)
            {
                throw new UnauthorizedAccessException("Access to location is denied.");
            }
            return Task.FromResult(new Geoposition(position));
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3
    }

    public sealed class ConnectionProfile
    {
        internal ConnectionProfile()
        {
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            // Always full internet access while a profile is given; the platform reports the
            // connection's actual level.
            return NetworkConnectivityLevel.InternetAccess;
        }
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public static class NetworkInformation
    {
        private static readonly ConnectionProfile profile = new ConnectionProfile();
        private static bool connected = true;

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return connected ? profile : null;
        }

        /// <summary>The network goes off or comes back (host side).</summary>
        public static void SetConnected(bool on)
        {
            connected = on;
            NetworkStatusChanged?.Invoke(null);
        }
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId()
        {
            var name = (Assembly.GetEntryAssembly() ?? typeof(PackageId).Assembly).GetName();
            Name = name.Name;
            var version = name.Version ?? new Version(1, 0, 0, 0);
            Version = new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)Math.Max(version.Build, 0),
                Revision = (ushort)Math.Max(version.Revision, 0)
            };
        }

        public string Name { get; }

        public PackageVersion Version { get; }
    }

    public sealed class Package
    {
        private Package()
        {
        }

        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8 = 0,
        Utf16LE = 1,
        Utf16BE = 2
    }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            var text = encoding == BinaryStringEncoding.Utf8 ? Encoding.UTF8 : encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode : Encoding.BigEndianUnicode;
            return new Windows.Storage.Streams.Buffer(text.GetBytes(value));
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            return Convert.ToBase64String(((Windows.Storage.Streams.Buffer)buffer).Bytes);
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Sha256
        {
            get { return "SHA256"; }
        }
    }

    public sealed class HashAlgorithmProvider
    {
        private readonly string algorithm;

        private HashAlgorithmProvider(string algorithm)
        {
            this.algorithm = algorithm;
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // The platform's provider also opens MD5, SHA1, SHA384 and SHA512.
            if (algorithm != HashAlgorithmNames.Sha256)
            {
                throw new ArgumentException("The stand-in has SHA256 only.", nameof(algorithm));
            }
            return new HashAlgorithmProvider(algorithm);
        }

        public IBuffer HashData(IBuffer data)
        {
            return new Windows.Storage.Streams.Buffer(SHA256.HashData(((Windows.Storage.Streams.Buffer)data).Bytes));
        }
    }
}
