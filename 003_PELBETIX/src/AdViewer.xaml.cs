using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace PELBETIX
{
    /// <summary>
    /// Shows one ad over the page: the advertiser's page in a web view, the ad image or the ad
    /// text, with a close button when asked. Taps and the end of the page load are handed on
    /// through the events.
    /// </summary>
    public sealed partial class AdViewer : UserControl
    {
        public delegate void OnButtonCloseTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnImageAdImageTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnTextBlockMessageTap(object sender, TappedRoutedEventArgs e);
        public delegate void OnNavigationCompleted(object sender, WebViewNavigationCompletedEventArgs args);
        public event OnButtonCloseTap ButtonCloseTap;
        public event OnImageAdImageTap ImageAdImageTap;
        public event OnTextBlockMessageTap TextBlockMessageTap;
        public event OnNavigationCompleted NavigationCompleted;

        /// <summary>
        /// uri is the page to open when showWebView is set, or the ad image's address when
        /// showImage is set and no image is given.
        /// </summary>
        public AdViewer(bool showWebView, bool showImage, bool showText, bool showCloseButton, string uri, BitmapImage image, string text, Brush background)
        {
            InitializeComponent();
            Background = background;

            if (showWebView)
            {
                webView.Visibility = Visibility.Visible;
                webView.Navigate(new Uri(uri));
            }
            if (showImage)
            {
                imageAdImage.Source = image ?? new BitmapImage(new Uri(uri));
                imageAdImage.Visibility = Visibility.Visible;
            }
            if (showText)
            {
                textBlockMessage.Text = text;
                textBlockMessage.Visibility = Visibility.Visible;
            }
            if (showCloseButton)
            {
                buttonClose.Visibility = Visibility.Visible;
            }
        }

        private void webView_NavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            if (NavigationCompleted != null)
            {
                NavigationCompleted(this, args);
            }
        }

        private void imageAdImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (ImageAdImageTap != null)
            {
                ImageAdImageTap(this, e);
            }
        }

        private void textBlockMessage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (TextBlockMessageTap != null)
            {
                TextBlockMessageTap(this, e);
            }
        }

        private void buttonClose_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (ButtonCloseTap != null)
            {
                ButtonCloseTap(this, e);
            }
        }
    }
}
