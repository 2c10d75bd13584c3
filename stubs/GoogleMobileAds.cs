// Stand-in for Google Mobile Ads (GoogleMobileAds.Api), an ad service that is not rebuilt: LoadAd marks the ad
// loaded (the rewarded video raises OnAdLoaded; one asked for while a video shows loads at the next frame); a loaded
// ad shows at once: an interstitial raises OnAdOpening then OnAdClosed, a rewarded video OnAdOpening, OnAdRewarded
// and OnAdClosed. Destroy drops an interstitial's listeners and its load.
using System;

namespace GoogleMobileAds.Api
{
    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() => new AdRequest();
        }
    }

    /// <summary>
    /// Carries no Type or Amount, unlike the real Reward.
    /// </summary>
    public class Reward : EventArgs
    {
    }

    public class InterstitialAd
    {
        readonly string adUnitId;
        bool loaded;

        public event EventHandler<EventArgs> OnAdOpening;
        public event EventHandler<EventArgs> OnAdClosed;

        public InterstitialAd(string adUnitId)
        {
            this.adUnitId = adUnitId;
        }

        public void LoadAd(AdRequest request)
        {
            // The request is ignored and loading never fails. The real SDK loads over the network
            // and can fail.
            loaded = true;
        }

        public bool IsLoaded() => loaded;

        public void Show()
        {
            if (!loaded)
            {
                return;
            }
            loaded = false;
            Console.WriteLine("[ads] interstitial " + adUnitId + " shown");
            OnAdOpening?.Invoke(this, EventArgs.Empty);
            OnAdClosed?.Invoke(this, EventArgs.Empty);
        }

        public void Destroy()
        {
            loaded = false;
            OnAdOpening = null;
            OnAdClosed = null;
        }
    }

    public class RewardBasedVideoAd
    {
        public static RewardBasedVideoAd Instance { get; } = new RewardBasedVideoAd();

        string adUnitId;
        bool loaded;
        bool showing;
        bool loadPending;

        public event EventHandler<EventArgs> OnAdLoaded;
        public event EventHandler<EventArgs> OnAdOpening;
        public event EventHandler<Reward> OnAdRewarded;
        public event EventHandler<EventArgs> OnAdClosed;

        public void LoadAd(AdRequest request, string adUnitId)
        {
            this.adUnitId = adUnitId;
            if (showing)
            {
                loadPending = true;
                return;
            }
            loaded = true;
            OnAdLoaded?.Invoke(this, EventArgs.Empty);
        }

        // Called by the host at the start of each frame: a video asked for while one was showing loads now
        public void LoadPending()
        {
            if (loadPending)
            {
                loadPending = false;
                LoadAd(null, adUnitId);
            }
        }

        public bool IsLoaded() => loaded;

        public void Show()
        {
            if (!loaded)
            {
                return;
            }
            loaded = false;
            Console.WriteLine("[ads] rewarded video " + adUnitId + " shown");
            showing = true;
            OnAdOpening?.Invoke(this, EventArgs.Empty);
            OnAdRewarded?.Invoke(this, new Reward());
            OnAdClosed?.Invoke(this, EventArgs.Empty);
            showing = false;
        }
    }
}
