/*
 * Base class for interstitial ad sources. Subclasses implement Load, Show and Close, and report
 * outcomes through the protected OnLoaded, OnFailed and OnFinished helpers. Those helpers forward
 * to the InterstitialManager given by SetManager, which AddProvider calls before any load.
 * bDiscardAfterLoad is set when the manager hides during a load; nothing here clears it, so
 * subclasses decide how to honour it.
 */
using System;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace Valrerex.AdSdk
{
    internal abstract class InterstitialProvider
    {
        protected InterstitialManager mManager;
        protected Boolean bDiscardAfterLoad;
        internal abstract string AdServerId { get; }

        internal abstract void Load();
        internal abstract void Show();
        internal abstract void Close();

        internal void SetManager(InterstitialManager manager)
        {
            mManager = manager;
        }

        protected void OnLoaded()
        {
            mManager.OnLoaded(this);
        }

        protected void OnFailed()
        {
            mManager.OnFailed(this);
        }

        protected void OnFinished(bool cancelled)
        {
            mManager.OnFinished(this, cancelled);
        }

        internal void DiscardAfterLoad()
        {
            bDiscardAfterLoad = true;
        }
    }
}
