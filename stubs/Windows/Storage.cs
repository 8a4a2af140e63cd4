// Stand-in for the Windows Phone 8.1 runtime: Windows.Storage application data. Settings
// containers keep what is stored for the life of the process.
using System.Collections.Generic;
using Windows.Foundation.Collections;

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    public class PropertySet : Dictionary<string, object>, IPropertySet
    {
    }
}

namespace Windows.Storage
{
    public enum ApplicationDataCreateDisposition
    {
        Always,
        Existing
    }

    public sealed class ApplicationDataCompositeValue : PropertySet
    {
    }

    public sealed class ApplicationDataContainer
    {
        private readonly Dictionary<string, ApplicationDataContainer> containers = new Dictionary<string, ApplicationDataContainer>();

        /// <summary>
        /// Any object is stored here; the platform accepts only its runtime types and limits each
        /// value to 8 KB.
        /// </summary>
        public IPropertySet Values { get; } = new PropertySet();

        public ApplicationDataContainer CreateContainer(string name, ApplicationDataCreateDisposition disposition)
        {
            lock (containers)
            {
                if (!containers.TryGetValue(name, out var container) && disposition == ApplicationDataCreateDisposition.Always)
                {
                    container = containers[name] = new ApplicationDataContainer();
                }
                return container;
            }
        }
    }

    public sealed partial class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }
}
