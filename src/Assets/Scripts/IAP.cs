/*
 * Registers four consumable coin packs and one non-consumable remove-ads product in Start, then
 * hands them to Unity IAP. OnInitialized keeps the store controller and copies each localized
 * price, and only then sets PricesLoaded. The BuyCoins and BuyRemoveAds button methods go through
 * Buy, which only logs until a controller has arrived. ProcessPurchase maps the product id back to
 * its index, granting CoinsInPack[i] for CoinPacks[i] through Game.Instance, or removing ads.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;

public class IAP : MonoBehaviour, IStoreListener
{
    /// <summary>
    /// Set in Awake, so other behaviours can use it from their Start onward.
    /// </summary>
    public static IAP Instance = null;

    /// <summary>
    /// Stays false, and the prices stay null, until OnInitialized runs; a failed initialisation
    /// leaves them that way.
    /// </summary>
    public bool PricesLoaded = false;
    public string Price1;
    public string Price2;
    public string Price3;
    public string Price4;
    public string PriceRemoveAds;

    // store items: four coin packs, then remove ads
    static readonly string[] CoinPacks = new string[] { "coins_pack_1", "coins_pack_2", "coins_pack_3", "coins_pack_4" };
    /// <summary>
    /// Parallel to CoinPacks by index: coins_pack_2, at index 1, grants 2000 coins.
    /// </summary>
    static readonly int[] CoinsInPack = new int[] { 500, 2000, 4000, 10000 };
    const string RemoveAds = "remove_ads";

    IStoreController storeController;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach (string pack in CoinPacks)
        {
            builder.AddProduct(pack, ProductType.Consumable);
        }
        builder.AddProduct(RemoveAds, ProductType.NonConsumable);

        UnityPurchasing.Initialize(this, builder);
    }

    public void BuyCoins1()
    {
        Buy(CoinPacks[0]);
    }

    public void BuyCoins2()
    {
        Buy(CoinPacks[1]);
    }

    public void BuyCoins3()
    {
        Buy(CoinPacks[2]);
    }

    public void BuyCoins4()
    {
        Buy(CoinPacks[3]);
    }

    public void BuyRemoveAds()
    {
        Buy(RemoveAds);
    }

    void Buy(string productId)
    {
        // The controller arrives only through OnInitialized, so every purchase before that, or
        // after a failed initialisation, ends here.
        if (storeController == null)
        {
            Debug.Log("Purchase of " + productId + " failed: the store is not available");
            return;
        }

        storeController.InitiatePurchase(productId);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        storeController = controller;

        Price1 = controller.products.WithID(CoinPacks[0]).metadata.localizedPriceString;
        Price2 = controller.products.WithID(CoinPacks[1]).metadata.localizedPriceString;
        Price3 = controller.products.WithID(CoinPacks[2]).metadata.localizedPriceString;
        Price4 = controller.products.WithID(CoinPacks[3]).metadata.localizedPriceString;
        PriceRemoveAds = controller.products.WithID(RemoveAds).metadata.localizedPriceString;
        PricesLoaded = true;
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.Log("The store is not available: " + error);
    }

    // a paid purchase
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        string id = e.purchasedProduct.definition.id;
        // IndexOf gives -1 for an id that is not a coin pack, which then falls to the remove-ads
        // check.
        int pack = Array.IndexOf(CoinPacks, id);

        if (pack >= 0)
        {
            Game.Instance.OnCoinsPurchased(CoinsInPack[pack]);
        }
        else if (id == RemoveAds)
        {
            Game.Instance.OnAdsRemoved();
        }

        // Complete is returned for every id, including ones matched by neither branch; it tells
        // the store the purchase needs no further delivery.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        Debug.Log("Purchase of " + product.definition.id + " failed: " + reason);
    }
}
