// Stand-in for the Windows platform: the Windows.UI.Xaml element tree, window, timer and layout by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Composition;
using Windows.UI.Core;
using Windows.UI.Xaml.Input;

namespace Windows.UI.Xaml
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void ExceptionRoutedEventHandler(object sender, ExceptionRoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public enum HorizontalAlignment { Stretch }
    public enum VerticalAlignment { Stretch }

    public partial class RoutedEventArgs : EventArgs { }

    public partial class ExceptionRoutedEventArgs(string errorMessage) : RoutedEventArgs
    {
        public string ErrorMessage { get; } = errorMessage;
    }

    public partial class SizeChangedEventArgs(Size newSize) : RoutedEventArgs
    {
        public Size NewSize { get; } = newSize;
    }

    public partial class DependencyObject
    {
        /// <summary>
        /// Every object answers with the window's single dispatcher here. In Windows it is the
        /// dispatcher of the thread that created the object.
        /// </summary>
        public CoreDispatcher Dispatcher => Window.Current.Dispatcher;
    }

    public partial class UIElement : DependencyObject
    {
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        /// <summary>
        /// Never raised by this stub, while Windows raises it when focus is about to move to the
        /// element.
        /// </summary>
        public event TypedEventHandler<UIElement, GettingFocusEventArgs> GettingFocus;

        internal Visual ElementVisual, ChildVisual;
        internal virtual IList<UIElement> VisualChildren => Array.Empty<UIElement>();

        public void Arrange(Rect finalRect)
        {
            // Called off the UI thread, this stub marshals the call and blocks on it, where
            // Windows would throw a wrong-thread error.
            if (Dispatcher.HasThreadAccess)
                ArrangeCore(finalRect);
            else
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => ArrangeCore(finalRect)).Wait();
        }

        /// <summary>
        /// Layout here has no measure pass and no alignment: every element and each of its children
        /// takes the whole rectangle given to Arrange.
        /// </summary>
        internal virtual void ArrangeCore(Rect rect)
        {
            foreach (var child in VisualChildren)
                child.ArrangeCore(rect);
        }
    }

    public partial class FrameworkElement : UIElement
    {
        bool loaded;
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public event SizeChangedEventHandler SizeChanged;
        public event RoutedEventHandler Loaded;

        internal override void ArrangeCore(Rect rect)
        {
            var old = new Size(ActualWidth, ActualHeight);
            var size = new Size(rect.Width, rect.Height);
            ActualWidth = size.Width;
            ActualHeight = size.Height;
            base.ArrangeCore(rect);
            if (old != size)
                SizeChanged?.Invoke(this, new SizeChangedEventArgs(size));
            if (!loaded)
            {
                loaded = true;
                // Loaded comes from the first Arrange here, not from the element joining the live
                // tree as in Windows.
                Loaded?.Invoke(this, new RoutedEventArgs());
            }
        }
    }

    public partial class Window
    {
        static readonly Lazy<Window> current = new Lazy<Window>(() => new Window());
        public static Window Current => current.Value;
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
        public UIElement Content { get; set; }
        public Composition.Compositor Compositor { get; } = new Composition.Compositor();
    }

    public partial class DispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled => timer != null;
        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            var ms = Math.Max(1, (long)Interval.TotalMilliseconds);
            var dispatcher = Window.Current.Dispatcher;
            Timer t = null;
            t = timer = new Timer(_ => dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (timer == t)
                    Tick?.Invoke(this, null);
            }), null, ms, ms);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public partial class GettingFocusEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
        public DependencyObject NewFocusedElement { get; set; }
        public DependencyObject OldFocusedElement { get; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum RequiresPointer { Never }

    public partial class Control : FrameworkElement
    {
        public bool IsTabStop { get; set; } = true;
        public RequiresPointer RequiresPointer { get; set; }
    }

    public partial class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IList<UIElement> VisualChildren => Content is UIElement e ? new[] { e } : Array.Empty<UIElement>();
    }

    public partial class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
        internal override IList<UIElement> VisualChildren => Children;
    }

    public partial class Grid : Panel { }

    public partial class UIElementCollection : List<UIElement> { }

    public partial class Image : FrameworkElement
    {
        public Media.ImageSource Source { get; set; }
        public Media.Stretch Stretch { get; set; }
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum Stretch { Uniform, UniformToFill }

    public partial class ImageSource : DependencyObject { }

    public static partial class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) => reference is UIElement e ? e.VisualChildren.Count : 0;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => ((UIElement)reference).VisualChildren[childIndex];
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public partial class BitmapImage : ImageSource
    {
        Uri uriSource;
        int version;
        public event RoutedEventHandler ImageOpened;
        public event ExceptionRoutedEventHandler ImageFailed;

        public Uri UriSource
        {
            get => uriSource;
            set
            {
                uriSource = value;
                var v = ++version;
                if (value != null)
                    Load(value, v);
            }
        }

        async void Load(Uri uri, int v)
        {
            string error;
            try
            {
                var data = uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath) : await Web.Http.HostMap.GetBytesAsync(uri);
                // Only an empty file or response fails here. Any other bytes open without
                // decoding, where Windows fails data that is not a valid image.
                error = data.Length == 0 ? "The image is empty: " + uri : null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (v == version)
                Raise(error);
        }

        public async Task SetSourceAsync(IRandomAccessStream streamSource)
        {
            var v = ++version;
            uriSource = null;
            var copy = new MemoryStream();
            await streamSource.AsStreamForRead().CopyToAsync(copy);
            if (v != version)
                return;
            var error = copy.Length == 0 ? "The stream holds no image data" : null;
            Raise(error);
            if (error != null)
                throw new InvalidDataException(error);
        }

        void Raise(string error) => Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
        {
            if (error == null)
                ImageOpened?.Invoke(this, new RoutedEventArgs());
            else
                ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs(error));
        });
    }
}

namespace Windows.UI.Xaml.Hosting
{
    public static partial class ElementCompositionPreview
    {
        public static Visual GetElementVisual(UIElement element) =>
            element.ElementVisual ?? (element.ElementVisual = Window.Current.Compositor.CreateVisual());
        public static void SetElementChildVisual(UIElement element, Visual visual) => element.ChildVisual = visual;
        public static Visual GetElementChildVisual(UIElement element) => element.ChildVisual;
    }
}
