// Stand-in for the Windows Phone 8.1 runtime: the XAML UI core (Window, Application, elements and
// their events). Nothing is rendered: elements keep their properties and children, and raise
// Loaded when they join the window's content or an open popup and Unloaded when they leave.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace Windows.ApplicationModel
{
    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs()
        {
        }
    }
}

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum TextWrapping
    {
        NoWrap = 1,
        Wrap = 2
    }

    public class RoutedEventArgs
    {
    }

    public sealed class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs()
        {
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public delegate void ExceptionRoutedEventHandler(object sender, ExceptionRoutedEventArgs e);

    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public delegate void WindowSizeChangedEventHandler(object sender, WindowSizeChangedEventArgs e);

    public delegate void WindowVisibilityChangedEventHandler(object sender, VisibilityChangedEventArgs e);

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class DependencyObject
    {
        public CoreDispatcher Dispatcher
        {
            get { return CoreApplication.MainView.CoreWindow.Dispatcher; }
        }
    }

    public class UIElement : DependencyObject
    {
        internal bool IsLive;

        public Visibility Visibility { get; set; }

        public event TappedEventHandler Tapped;

        /// <summary>The user taps the element (host side).</summary>
        public void Tap()
        {
            Tapped?.Invoke(this, new TappedRoutedEventArgs());
        }

        internal virtual IEnumerable<UIElement> LogicalChildren
        {
            get { return Enumerable.Empty<UIElement>(); }
        }

        internal void SetLive(bool live)
        {
            if (IsLive == live)
            {
                return;
            }
            IsLive = live;
            foreach (var child in LogicalChildren.ToList())
            {
                child.SetLive(live);
            }
            OnLiveChanged();
        }

        internal virtual void OnLiveChanged()
        {
        }

        /// <summary>Makes child the element's child: sets its parent and its Loaded state.</summary>
        internal void Adopt(UIElement child)
        {
            if (child is FrameworkElement element)
            {
                element.Parent = this;
            }
            child.SetLive(IsLive);
        }

        /// <summary>Puts value in the child slot in place of what it held.</summary>
        internal void SetChild(ref UIElement child, UIElement value)
        {
            if (child != null)
            {
                Release(child);
            }
            child = value;
            if (child != null)
            {
                Adopt(child);
            }
        }

        internal static void Release(UIElement child)
        {
            if (child is FrameworkElement element)
            {
                element.Parent = null;
            }
            child.SetLive(false);
        }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        public double ActualWidth
        {
            // Taken from Width here, 0 when unset; on the platform it is the size computed by
            // layout.
            get { return double.IsNaN(Width) ? 0 : Width; }
        }

        public double ActualHeight
        {
            get { return double.IsNaN(Height) ? 0 : Height; }
        }

        public string Name { get; set; }

        public DependencyObject Parent { get; internal set; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public object FindName(string name)
        {
            for (DependencyObject scope = this; scope is FrameworkElement element; scope = element.Parent)
            {
                if (element.NameScope != null)
                {
                    return element.NameScope.TryGetValue(name, out var found) ? found : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Raised at once when the element joins or leaves; the platform raises Loaded after a
        /// layout pass, not synchronously.
        /// </summary>
        internal override void OnLiveChanged()
        {
            (IsLive ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());
        }
    }

    public sealed class Window
    {
        private UIElement content;

        private Window()
        {
        }

        public static Window Current { get; } = new Window();

        /// <summary>
        /// Fixed at 480 by 800 until the host resizes it; the platform reports the screen's actual
        /// size.
        /// </summary>
        public Rect Bounds { get; private set; } = new Rect(0, 0, 480, 800);

        public CoreDispatcher Dispatcher
        {
            get { return CoreApplication.MainView.CoreWindow.Dispatcher; }
        }

        public UIElement Content
        {
            get { return content; }
            set
            {
                if (content != null)
                {
                    UIElement.Release(content);
                }
                content = value;
                if (content != null)
                {
                    content.SetLive(true);
                }
            }
        }

        public event WindowSizeChangedEventHandler SizeChanged;

        public event WindowVisibilityChangedEventHandler VisibilityChanged;

        /// <summary>The window is resized, as on rotation (host side).</summary>
        public void Resize(double width, double height)
        {
            Bounds = new Rect(0, 0, width, height);
            SizeChanged?.Invoke(this, new WindowSizeChangedEventArgs(new Size(width, height)));
        }

        /// <summary>The window is hidden or shown again (host side).</summary>
        public void SetVisible(bool visible)
        {
            VisibilityChanged?.Invoke(this, new VisibilityChangedEventArgs(visible));
        }
    }

    public class Application
    {
        private Application()
        {
            Resources["PhoneBackgroundBrush"] = new SolidColorBrush("Black");
        }

        public static Application Current { get; } = new Application();

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event SuspendingEventHandler Suspending;

        public event EventHandler<object> Resuming;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>The user leaves the app (host side).</summary>
        public void Suspend()
        {
            // The args carry no SuspendingOperation here, so there is no deadline or deferral as
            // on the platform.
            Suspending?.Invoke(this, new SuspendingEventArgs());
        }

        /// <summary>The user comes back to the app (host side).</summary>
        public void Resume()
        {
            Resuming?.Invoke(this, null);
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
}
