/*
 * Shows one cross promotion as HTML in a WebView and turns the page's script notifications into
 * the user's choice. The constructor loads the promotion's html. If navigation succeeds, the
 * control is made visible, an impression is posted to the manager's server and the page's
 * scrollbars are hidden by script. If it fails, the dialog closes at once. The page sends "yes",
 * "no" or "never" through ScriptNotify: yes launches click_url, no drops the promotion from the
 * in-memory list only, and never disables it persistently. Every path ends in Close, which unhooks
 * the hardware back button and asks the manager to close the popup.
 */
using System;
using Windows.Foundation;
using Windows.Phone.UI.Input;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Valrerex.AdSdk.Json;
using Windows.Storage;
using Windows.ApplicationModel;

namespace Valrerex.AdSdk
{
    sealed partial class CrossPromotionDialog : UserControl
    {
        private static readonly Log Log = new Log("CrossPromotionDialog");
        private CrossPromotionManager mManager;
        private Promotion mPromotion;

        internal CrossPromotionDialog(CrossPromotionManager manager, Promotion promotion)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("adManager");
            }
            if (promotion == null)
            {
                throw new ArgumentNullException("promotion");
            }
            // The html is required because it is handed straight to NavigateToString below.
            if (promotion.html == null)
            {
                throw new ArgumentNullException("promotion.html");
            }
            mManager = manager;
            mPromotion = promotion;
            InitializeComponent();
            mWebView.NavigateToString(promotion.html);

            // This handler is removed only in Close, so every dialog has to reach Close or the
            // handler keeps taking back presses.
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Marking the press handled keeps it from navigating away; a back press counts as a
            // "no".
            e.Handled = true;
            NoClicked();
        }

        private void WebViewNavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                Log.Info("Cross promotion {0} loaded; sending impression.", mPromotion.guid);

                Visibility = Visibility.Visible;

                PromotionRequest serverRequest = CreateServerRequest();
                // The endpoint is built by appending a path to ServerUrl, so that URL is expected
                // to end with a slash.
                Utils.HttpPost(mManager.ServerUrl() + "api/incr_promo_impressions", serverRequest);

                //Remove scrollbars
                string script = @"function SetBodyOverFlowHidden()
                            {
                                document.body.style.overflow = 'hidden';
                                return 'Set Style to hidden';
                            }                            
                            SetBodyOverFlowHidden();";

                // The script text is run inside the page through eval. The returned operation is
                // not awaited, so showing the dialog does not depend on the script's result.
                mWebView.InvokeScriptAsync("eval", new string[] { script });
            }
            else
            {
                Log.Error("Failed to load cross promotion {0} html: {1}",
                          mPromotion.guid, args.WebErrorStatus.ToString());
                Close();
            }
        }

        private async void YesClicked()
        {
            Uri uri = mPromotion.click_url;
            Log.Info("Yes clicked, launching url {0}.", uri);
            // The dialog stays open until the launch result comes back, and Close runs in both
            // branches afterwards.
            bool launchSuccess = await Windows.System.Launcher.LaunchUriAsync(uri);
            if (launchSuccess)
            {
                Log.Info("Launch succeeded, sending click to server.", mPromotion.click_url);
                PromotionRequest serverRequest = CreateServerRequest();
                Utils.HttpPost(mManager.ServerUrl() + "api/incr_promo_clicks", serverRequest);
                // A click is counted and the promotion disabled only when the launch succeeded;
                // after a failed launch the promotion stays eligible.
                mManager.DisablePromotion(mPromotion);
            }
            else
            {
                Log.Error("Launch failed");
            }
            Close();
        }

        private void NoClicked()
        {
            Log.Info("No clicked.", mPromotion.guid);
            // The promotion is removed only from the current list and not stored as disabled, so a
            // later AddPromotionList can bring it back.
            mManager.RemovePromotion(mPromotion);
            Close();
        }

        private void NeverClicked()
        {
            Log.Info("Never clicked, disabling promotion.", mPromotion.guid);
            // The guid is stored in the manager's container, so the promotion stays hidden across
            // runs.
            mManager.DisablePromotion(mPromotion);
            Close();
        }

        private void Close()
        {
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            // The manager closes the popup and forgets its container; this dialog is not reused
            // afterwards.
            mManager.ClosePromotion();
        }

        private PromotionRequest CreateServerRequest()
        {
            // Impressions and clicks send the same payload, identifying app, locale, promotion
            // guid and advertising id.
            return new PromotionRequest()
            {
                data = new PromotionRequest.Data()
                {
                    package_name = Package.Current.Id.Name,
                    platform = "wphone",
                    locale = mManager.GetLocale(),
                    guid = mPromotion.guid,
                    aid = mManager.GetAdvertisingId()
                }
            };
        }

        private void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            // The values must match these lower-case strings exactly; anything else is only logged
            // and leaves the dialog open.
            switch (e.Value)
            {
            case "yes":
                YesClicked();
                break;
            case "no":
                NoClicked();
                break;
            case "never":
                NeverClicked();
                break;
            default:
                Log.Error("Received invalid value \"" + e.Value + "\" from webview script notify.");
                break;
            }
        }
    }
}
