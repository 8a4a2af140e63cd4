using System;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// A subclass reports its result through exactly one of OnLoaded, OnFailed or OnFinished;
    /// SetManager must have run before any of them is called.
    /// </summary>
    internal abstract class VideoProvider
    {
        protected VideoManager mManager;
        /// <summary>
        /// Set by DiscardAfterLoad while a load is still running, telling the subclass to drop the
        /// video once it arrives.
        /// </summary>
        protected Boolean bDiscardAfterLoad;
        internal abstract string AdServerId { get; }

        internal abstract void Load();
        internal abstract void Show();
        internal abstract void Close();
        internal abstract bool IsVideoAvailable();
        internal abstract bool IsVideoPlaybackOngoing();

        internal void SetManager(VideoManager manager)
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
