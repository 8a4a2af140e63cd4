// Part of the stand-in for the ad-network SDKs: their events reach the app on the UI thread, some
// time after the call that asked for them, as an answer from the network does.
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace AdNetworks
{
    internal static class UiThread
    {
        internal static void Raise(Action raise)
        {
            CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => raise())
                .ContinueWith(t => Console.Error.WriteLine("Unhandled exception on the UI thread: " + t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        internal static void RaiseAfter(TimeSpan delay, Action raise)
        {
            Task.Delay(delay).ContinueWith(_ => Raise(raise));
        }
    }
}
