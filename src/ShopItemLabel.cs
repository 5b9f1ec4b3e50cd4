/*
 * Fills a shop slot's label from a spawned pickup with the item name, the loaded type and count
 * when present, and the buy price; SetSoldOut swaps the price for the localized sold-out text.
 */
using Elnevel.Entity.Items;
using Elnevel.Languages;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel
{
  public class ShopItemLabel : MonoBehaviour
  {
    [SerializeField]
    private TextBehaviour nameText;
    [SerializeField]
    private TextBehaviour loadedTypeText;
    [SerializeField]
    private TextBehaviour valueText;
    [SerializeField]
    private bool useIndividualVariantName = true;
    private const string soldOutTextId = "SHOP_SOLDOUT";
    private const string nameFormat = "{0} ({1})";

    private LanguageManager LanguageManager => GameManager.LanguageManager;

    public void SetTextValue(ItemPickup itemPickup)
    {
      InventoryItemConfig itemType = itemPickup.ItemType;
      if (nameText)
      {
        // With useIndividualVariantName the name comes from variant 1; a stackable item then gets
        // its quantity appended, so quantity 12 reads as the name followed by (12).
        string localizedName = useIndividualVariantName ? itemType.GetLocalizedNameVariant(1) : itemType.GetLocalizedName();
        string displayName;
        if (itemType.StackCountMax > 1)
          displayName = string.Format("{0} ({1})", localizedName, itemPickup.Quantity);
        else
          displayName = localizedName;
        nameText.SetString(displayName);
      }
      if (loadedTypeText)
      {
        // The loaded line is filled and shown only when the item can hold a load, a loaded type is
        // set and the count is positive; otherwise it is cleared and hidden.
        bool showLoaded = itemType.LoadedCountMax > 0 && itemPickup.LoadedType && itemPickup.LoadedCount > 0;
        string loadedText;
        if (showLoaded)
          loadedText = string.Format("{0} ({1})", itemPickup.LoadedType.GetLocalizedNameVariant(1), itemPickup.LoadedCount);
        else
          loadedText = string.Empty;
        loadedTypeText.SetString(loadedText);
        loadedTypeText.gameObject.SetActive(showLoaded);
      }
      if (!valueText)
        return;
      int buyValue = itemPickup.GetBuyValue();
      valueText.SetString(buyValue.ToString());
    }

    public void SetSoldOut(bool soldOut)
    {
      if (!valueText)
        return;
      string soldOutText;
      // A false argument or a missing translation leaves the current value text unchanged.
      if (soldOut && LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Items, "SHOP_SOLDOUT", out soldOutText))
        valueText.SetString(soldOutText);
    }
  }
}
