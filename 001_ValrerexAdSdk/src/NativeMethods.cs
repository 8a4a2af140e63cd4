/*
 * Lists processor architecture codes; the lookup returns ARM on every call without querying the
 * system.
 */
namespace Valrerex.AdSdk
{
    class NativeMethods
    {
        internal enum ProcessorArchitecture : ushort
        {
            x86 = 0,
            ARM = 5,
            IA64 = 6,
            x64 = 9,
            unkown = 0xFFFF
        }

        internal static ProcessorArchitecture GetProcessorArchitecture()
        {


            return ProcessorArchitecture.ARM;
        }
    }
}
