/*
 * Holds the cross promotions received from the server, picks one to show for a placement, and
 * remembers across runs which promotions were disabled and when timed ones were last shown.
 * Disabled guids are stored as a Guid array, and last-shown times as a composite value of DateTime
 * binaries, both in the AdManager's container. The timestamps are also cached in a dictionary
 * filled in the constructor. ShowPromotion filters by placement, disabled state and reshow
 * interval, takes the lowest position, wraps a CrossPromotionDialog in a full-window Grid, records
 * the show time and opens it as a popup. The dialog calls back into ClosePromotion,
 * RemovePromotion and DisablePromotion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Windows.UI.Xaml;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.Phone.UI.Input;
using Valrerex.AdSdk.Json;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Where a promotion is shown; a promotion's promo_placement holds one of these.
    /// </summary>
    public enum PromotionPlacement
    {
        /// <summary>
        /// Compared as an int with each promotion's promo_placement in ShowPromotion.
        /// </summary>
        ON_STARTUP = 0
    }

    internal class CrossPromotionManager
    {
        private static readonly Log Log = new Log("CrossPromotionManager");

        private const string DisabledPromotionsKey = "DisabledPromotions";
        private const string PromotionTimestampKey = "PromotionTimestampKey";

        private AdManager mManager;
        private ApplicationDataContainer mDataContainer;
        private List<Promotion> mPromotions;
        /// <summary>
        /// Keyed by the guid's ToString text, the same form HasPromotionSaved(string) compares
        /// against.
        /// </summary>
        private Dictionary<string, DateTime> mPromotionTimestamps;

        /// <summary>
        /// Non-null only while a promotion popup is open; IsCrossPromotionOpen, SizeChanged and
        /// ClosePromotion all rely on that.
        /// </summary>
        private Grid mPromotionContainer;

        public CrossPromotionManager(AdManager manager, ApplicationDataContainer container)
        {
            mManager = manager;
            mDataContainer = container;
            mPromotions = new List<Promotion>();
            mPromotionTimestamps = new Dictionary<string, DateTime>();

            // Get the stored timestamps
            var storedPromoTimestamps = mManager.GetContainerValue<ApplicationDataCompositeValue>(PromotionTimestampKey);
            if (storedPromoTimestamps != null)
            {
                foreach (var promoId in storedPromoTimestamps)
                {
                    // Values were written with ToBinary, so each stored value must be an Int64 for
                    // this cast to succeed.
                    var time = DateTime.FromBinary((Int64)promoId.Value);
                    mPromotionTimestamps[promoId.Key] = time;
                }
            }
        }

        /// <summary>
        /// Promotions are de-duplicated by guid: one already held, or repeated within the list, is
        /// added once, and the object added first is kept.
        /// </summary>
        public void AddPromotionList(List<Promotion> list)
        {
            foreach (var promo in list)
            {
                if (!HasPromotionSaved(promo))
                {
                    mPromotions.Add(promo);
                }
            }

            //Remove any promotion timestamps not in the server response
            var removeList = false;
            // The keys are copied to a list because removing from the dictionary while enumerating
            // it directly would throw.
            var timestampKeyList = mPromotionTimestamps.Keys.ToList();
            foreach (var promoId in timestampKeyList)
            {
                // A timestamp survives if its guid matches any promotion currently held, whether
                // that promotion came from this list or an earlier one.
                if (!HasPromotionSaved(promoId))
                {
                    mPromotionTimestamps.Remove(promoId);
                    removeList = true;
                }
            }

            if (removeList)
            {
                //Oh boy - we have to recreate the composite object as so it doesn't keep the stored values
                var newPromotimestamps = new ApplicationDataCompositeValue();
                foreach (var promoTimestamp in mPromotionTimestamps)
                {
                    newPromotimestamps[promoTimestamp.Key] = promoTimestamp.Value.ToBinary();
                }
                // Settings are rewritten only when at least one timestamp was dropped.
                mManager.SetContainerValue(PromotionTimestampKey, newPromotimestamps);

            }
        }


        private bool HasPromotionSaved(Promotion crossPromo)
        {
            foreach (var saved in mPromotions)
            {
                if (saved.guid == crossPromo.guid)
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasPromotionSaved(string  promoId)
        {
            foreach (var saved in mPromotions)
            {
                // This compares guid text, matching the ToString form used when timestamps are
                // saved.
                if (saved.guid.ToString().Equals(promoId))
                {
                    return true;
                }
            }
            return false;
        }


        public void ShowPromotion(PromotionPlacement promotionPlacement)
        {
            var placement = (int)promotionPlacement;

            if (mPromotions == null)
            {
                return;
            }

            var promotionCandidates = new List<Promotion>();

            foreach (var promo in mPromotions)
            {
                if (promo.promo_placement != placement)
                {
                    continue;
                }

                // Need to check here that this promotion is not a "never" and its timeout has passed
                if (!CanShowTimedPromotion(promo))
                {
                    continue;
                }

                promotionCandidates.Add(promo);
            }

            if (promotionCandidates.Count == 0)
            {
                return;
            }

            // Now we're sorting the promotions
            promotionCandidates.Sort((Promotion x, Promotion y) =>
            {
                return x.position.CompareTo(y.position);
            });
            var top = promotionCandidates[0];

            // Without internet access nothing is shown and no timestamp is saved, so the promotion
            // remains eligible next time.
            if (top == null || !mManager.HasInternetAccess())
            {
                return;
            }

            try
            {
                // The dialog constructor throws when the promotion has no html; that exception is
                // caught and logged below.
                var promotionDialog = new CrossPromotionDialog(this, top);
                var bounds = Window.Current.Bounds;
                mPromotionContainer = new Grid()
                {
                    Width = bounds.Width,
                    Height = bounds.Height
                };
                mPromotionContainer.Children.Add(promotionDialog);

                // The show time is recorded before the popup is created, so it is already saved if
                // CreatePopup throws into the catch.
                SavePromotionTimestamp(top);
                Utils.CreatePopup(mPromotionContainer);
            }
            catch (Exception e)
            {
                Log.Error("Failed to create CrossPromotionDialog: {0}", e.Message);
            }
        }

        public string ServerUrl()
        {
            return mManager.ServerUrl;
        }

        public string GetLocale()
        {
            return mManager.GetLocale();
        }

        public string GetAdvertisingId()
        {
            return mManager.GetAdvertisingId();
        }

        private Guid[] DisabledPromotions
        {
            get
            {
                // A missing setting reads as an empty array, so callers never see null.
                return (mManager.GetContainerValue<Guid[]>(DisabledPromotionsKey) ?? new Guid[] { });
            }
            set
            {
                mManager.SetContainerValue(DisabledPromotionsKey, value);
            }
        }

        internal void ClosePromotion()
        {
            if (mPromotionContainer == null)
            {
                return;
            }

            // The Grid's parent is expected to be the Popup that Utils.CreatePopup placed it in.
            var popup = mPromotionContainer.Parent as Popup;
            popup.IsOpen = false;
            popup.Child = null;
            mPromotionContainer = null;
        }

        public bool IsCrossPromotionOpen()
        {
            if (mPromotionContainer == null)
            {
                return false;
            }

            return true;
        }

        internal void RemovePromotion(Promotion promotion)
        {
            mPromotions.Remove(promotion);
        }

        internal void DisablePromotion(Promotion promotion)
        {
            // The whole array is read, extended and written back; a guid that is already disabled
            // is appended again.
            var disabled = DisabledPromotions.ToList();
            disabled.Add(promotion.guid);
            DisabledPromotions = disabled.ToArray();
            RemovePromotion(promotion);
        }

        internal bool IsDisabled(Promotion promo)
        {
            return DisabledPromotions.ToList().Contains(promo.guid);
        }

        internal void SavePromotionTimestamp(Promotion promo)
        {
            // If we get 0 we don't care about timestamps
            if (promo.reshow == 0)
            {
                return;
            }

            // First we save the timestamp (in memory, for now
            var promoId = promo.guid.ToString();
            // Local time is used here and in CanShowTimedPromotion, so both sides of the
            // comparison use the same clock.
            var now = DateTime.Now;
            mPromotionTimestamps[promoId] = now;

            // Then we store the timestamp in the local settings
            var value = new ApplicationDataCompositeValue();
            // The full dictionary is written each time, so settings always mirror the in-memory
            // timestamps.
            foreach (var pair in mPromotionTimestamps)
            {
                value[pair.Key] = pair.Value.ToBinary();
            }

            mManager.SetContainerValue(PromotionTimestampKey, value);
        }

        internal bool CanShowTimedPromotion(Promotion promo)
        {
            //first check for "never" case
            if (IsDisabled(promo))
            {
                return false;
            }

            // reshow is a number of seconds between shows.
            int secondsBetweenShows = promo.reshow;
            // 0 means no timeout at all
            if (secondsBetweenShows == 0)
            {
                return true;
            }

            var promoId = promo.guid.ToString();
            if (mPromotionTimestamps.ContainsKey(promoId))
            {
                var now = DateTime.Now;
                var lastShown = mPromotionTimestamps[promoId];
                // More seconds have passed since the last showing than reshow asks for
                if ((now - lastShown).TotalSeconds > secondsBetweenShows)
                {
                    return true;
                }

                return false;
            }
            // A promotion with a reshow interval that has never been shown may be shown.
            return true;
        }

        public void SizeChanged(double width, double height)
        {
            // Only an open promotion is resized; a later ShowPromotion reads Window.Current.Bounds
            // afresh.
            if (mPromotionContainer != null)
            {
                mPromotionContainer.Width = width;
                mPromotionContainer.Height = height;
            }
        }

    }
}
