// Stand-in for the Windows Phone 8.1 runtime: the XAML controls, shapes, brushes, text and
// popups that the parts use. Nothing is rendered; a WebView keeps what it was given and reports
// the navigation completed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.Web;

namespace Windows.UI.Xaml.Controls
{
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            UIElement.Release(this[index]);
            base.SetItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            UIElement.Release(item);
        }

        protected override void ClearItems()
        {
            var items = this.ToList();
            base.ClearItems();
            items.ForEach(UIElement.Release);
        }
    }

    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class Button : ContentControl
    {
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set { SetChild(ref content, value); }
        }

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return content == null ? Enumerable.Empty<UIElement>() : new[] { content }; }
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class Grid : Panel
    {
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }

        /// <summary>
        /// This stub never raises the event because no image is ever loaded, unlike the real Image,
        /// which raises it when its source fails to load or decode.
        /// </summary>
        public event ExceptionRoutedEventHandler ImageFailed;
    }

    public sealed class TextBlock : FrameworkElement
    {
        public InlineCollection Inlines { get; } = new InlineCollection();

        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;

        /// <summary>The text of all the runs; setting it replaces them with one run.</summary>
        public string Text
        {
            get { return string.Concat(Inlines.OfType<Run>().Select(r => r.Text)); }
            set
            {
                Inlines.Clear();
                Inlines.Add(new Run { Text = value });
            }
        }
    }

    public sealed class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs()
        {
        }

        /// <summary>
        /// This is always true in this stub, unlike a real WebView, which reports false with a
        /// WebErrorStatus when navigation fails.
        /// </summary>
        public bool IsSuccess
        {
            get { return true; }
        }

        public WebErrorStatus WebErrorStatus
        {
            get { return WebErrorStatus.Unknown; }
        }
    }

    public sealed class NotifyEventArgs
    {
        internal NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);

    public sealed class WebView : FrameworkElement
    {
        public Uri Source { get; set; }

        /// <summary>The html given to NavigateToString, or null after Navigate (host side).</summary>
        public string Html { get; private set; }

        public event Windows.Foundation.TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;

        public event NotifyEventHandler ScriptNotify;

        public void Navigate(Uri source)
        {
            Source = source;
            Html = null;
            Complete();
        }

        public void NavigateToString(string text)
        {
            Source = null;
            Html = text;
            Complete();
        }

        /// <summary>
        /// In this stub no script runs and the result is always an empty string, unlike a real
        /// WebView, which calls the named function in the page and returns its result.
        /// </summary>
        public Task<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>The page calls window.external.notify(value) (host side).</summary>
        public void Notify(string value)
        {
            ScriptNotify?.Invoke(this, new NotifyEventArgs(value));
        }

        private void Complete()
        {
            // The page "loads" once the UI thread gets to it, as a real navigation completes later.
            Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs()));
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public sealed class Popup : FrameworkElement
    {
        private static readonly List<Popup> open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        public UIElement Child
        {
            get { return child; }
            set { SetChild(ref child, value); }
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                lock (open)
                {
                    if (value) open.Add(this); else open.Remove(this);
                }
                SetLive(value);
                if (!value)
                {
                    Closed?.Invoke(this, null);
                }
            }
        }

        public event EventHandler<object> Closed;

        internal static IReadOnlyList<Popup> Open
        {
            get { lock (open) { return open.ToArray(); } }
        }

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return child == null ? Enumerable.Empty<UIElement>() : new[] { child }; }
        }
    }
}

namespace Windows.UI.Xaml.Shapes
{
    public sealed class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}

namespace Windows.UI.Xaml.Documents
{
    public abstract class Inline
    {
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }

    public sealed class InlineCollection : Collection<Inline>
    {
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        internal SolidColorBrush(string color)
        {
            Color = color;
        }

        public string Color { get; }
    }

    public abstract class ImageSource
    {
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// This stub ignores the window argument and returns every popup whose IsOpen is true,
        /// whereas the real helper returns only the open popups of the given window.
        /// </summary>
        public static IReadOnlyList<Popup> GetOpenPopups(Window window)
        {
            return Popup.Open;
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        /// <summary>Nothing is decoded: the image keeps its 0 x 0 size.</summary>
        public Task SetSourceAsync(IRandomAccessStream streamSource)
        {
            return Task.CompletedTask;
        }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    /// <summary>An animation; with no rendering, beginning it changes nothing on screen.</summary>
    public sealed class Storyboard
    {
        public void Begin()
        {
        }
    }
}
