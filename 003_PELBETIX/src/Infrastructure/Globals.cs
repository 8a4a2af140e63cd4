/*
 * Holds process-wide static values shared by the SDK: device details, the user agent, the client
 * version string and a hex device ID. InitializeGlobals fills them from the assembly name and
 * Windows device APIs, and it must run before DataAccess or ErrorLog reads them. Dispose then
 * closes the Settings that InitializeGlobals created.
 */
namespace PELBETIX.Infrastructure
{
    using System;
    using System.Reflection;
    using Windows.Security.ExchangeActiveSyncProvisioning;
    using Windows.Security.Cryptography;
    using Windows.Storage.Streams;
    using Windows.System.Profile;
    using System.Runtime.InteropServices.WindowsRuntime;

    internal class Globals
    {

        public static string HttpUrl = "http://adserver.example/oapi/reqAd.jsp";
        public static string appPath = "GARDELOR";
        public static int adImageCount = 0;
        public static int htmlFileCount = 0;


        public static string MyFullName;
        internal static Settings mySettings;

        public static string DeviceManufacturer;
        public static string DeviceName;
        public static string DeviceFirmwareVersion;
        public static string DeviceHardwareVersion;
        public static string AnonymousUserId;
        public static string DeviceFriendlyName;
        public static string OperatingSystem;
        public static string DeviceIDhexString;
        public static string userAgent;
        public static string client;
        public static string version;

        public static void InitializeGlobals(GardelorAd gardelorAd)
        {
          // Settings is built before MyFullName is set, so any error it logs here prints an empty
          // assembly name.
          mySettings = new Settings(gardelorAd);
          var assembly = typeof(GardelorAd).GetTypeInfo().Assembly;

          MyFullName = assembly.FullName;
          int startPos = MyFullName.IndexOf("Version");
          version = MyFullName.Substring(startPos + 8, 1) + MyFullName.Substring(startPos + 10, 1) + MyFullName.Substring(startPos + 12, 1);
          EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
          DeviceManufacturer = deviceInfo.SystemManufacturer;
          DeviceName = deviceInfo.SystemProductName;
          DeviceFirmwareVersion = deviceInfo.SystemFirmwareVersion;
          DeviceHardwareVersion = deviceInfo.SystemHardwareVersion;
          DeviceFriendlyName = deviceInfo.FriendlyName;
          OperatingSystem = deviceInfo.OperatingSystem;
          // Combines a Windows Phone Internet Explorer signature with the device maker and model;
          // DataAccess sends it on every request.
          userAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone OS 8.0; Trident/6.0; IEMobile/10.0; ARM; Touch; " + DeviceManufacturer + "; " + DeviceName + ")";
          // For example, version "123" gives "sdkwp81-123".
          client = "sdkwp81-" + version;

          // Gets a hardware token specific to this app package; passing null supplies no nonce.
          var packageSpecificToken = HardwareIdentification.GetPackageSpecificToken(null);
          var hardwareId = packageSpecificToken.Id;
          var hardwareIdBytes = hardwareId.ToArray();
          // BitConverter.ToString gives uppercase hex pairs joined by hyphens, so bytes 0x0A and
          // 0xFF become "0A-FF".
          DeviceIDhexString = BitConverter.ToString(hardwareIdBytes);
          
          ErrorLog.Initialize();

          return;
        }


        public static void Dispose()
        {

          
          // mySettings is assigned only in InitializeGlobals, so Dispose must be called after it.
          mySettings.Close();
        	
          return;
        }




    }

}
