/*
 * Shows one status entry chosen from its configured properties, revealing it only when a quantity
 * reaches the property's minimum. A property is found by id through a dictionary built on
 * initialization, or by array index with its quantity counted in a player's inventory. Both paths
 * end in the private SetProperty, which writes the name, value, sprite and material and opens or
 * closes the window.
 */
using Elnevel.Entity.Items;
using Elnevel.Languages;
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    public class JournalStatusElement : UIWindow
    {
        [Header("Status")]
        [SerializeField] private TextBehaviour nameLabel;
        [SerializeField] private TextBehaviour valueLabel;
        [SerializeField] private JournalDiagramElement diagramElement;
        [SerializeField] private JournalStatusProperty[] properties;

        private System.Collections.Generic.Dictionary<string, JournalStatusProperty> propertyDict;

        protected override void OnInitialize()
        {
            propertyDict = BuildPropertyDict(properties);
        }

        private System.Collections.Generic.Dictionary<string, JournalStatusProperty> BuildPropertyDict(
            JournalStatusProperty[] properties)
        {
            System.Collections.Generic.Dictionary<string, JournalStatusProperty> dict =
                new System.Collections.Generic.Dictionary<string, JournalStatusProperty>();
            int propertyCount = properties.Length;
            if (propertyCount > 0)
            {
                for (int i = 0; i < propertyCount; i++)
                {
                    JournalStatusProperty property = properties[i];
                    // Dictionary.Add throws on a duplicate PropertyId, so ids in the properties
                    // array must be unique.
                    dict.Add(property.PropertyId, property);
                }
            }

            return dict;
        }

        public bool HasProperty(string propertyId)
        {
            TryInitialize();

            return propertyDict.ContainsKey(propertyId);
        }

        public void SetProperty(string propertyId)
        {
            TryInitialize();

            if (propertyDict.TryGetValue(propertyId, out JournalStatusProperty property))
            {
                // Selecting by id uses a quantity of 1, so the entry shows whenever MinValue is 1
                // or less.
                SetProperty(property, 1);
            }
        }

        /// <summary>
        /// Does nothing when index is past the array or the property has no item type; otherwise it
        /// counts that item in the player's inventory, with variants when the property asks for
        /// them. It reads the array directly, so it does not need the dictionary.
        /// </summary>
        public void SetProperty(int index, PlayerEntity player)
        {
            int propertyCount = properties.Length;
            if (propertyCount > index)
            {
                JournalStatusProperty property = properties[index];
                InventoryItemConfig itemConfig = property.ItemType;
                if (itemConfig)
                {
                    bool includeVariants = property.IncludeItemVariants;
                    int quantity = player.Inventory.GetItemTypeQuantity(itemConfig, includeVariants);
                    SetProperty(property, quantity);
                }
            }
        }

        private void SetProperty(JournalStatusProperty property, int quantity)
        {
            string name = property.PropertyId;
            string value = name;
            // With MinValue 3, a quantity of 2 hides the entry and 3 shows it.
            bool isOpen = quantity >= property.MinValue;

            // Without a ValueId the quantity itself is shown; with one, the uppercased id is
            // localized, falling back to the property id when no translation exists.
            if (string.IsNullOrEmpty(property.ValueId))
            {
                value = quantity.ToString();
            }
            else
            {
                if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal,
                        property.ValueId.ToUpper(), out string localizedString))
                {
                    value = localizedString;
                }
            }

            if (isOpen)
            {
                if (nameLabel)
                {
                    // The name label shows the raw property id, not a localized string.
                    nameLabel.SetString(name);
                }

                if (valueLabel)
                {
                    valueLabel.SetString(value);
                    valueLabel.SetColor(property.ValueTextColor);
                    valueLabel.gameObject.SetActive(true);
                }

                if (diagramElement)
                {
                    if (property.Sprite)
                    {
                        diagramElement.SetImageSprite(0, property.Sprite);
                    }

                    if (property.Material)
                    {
                        diagramElement.SetImageMaterial(0, property.Material);
                    }

                    diagramElement.gameObject.SetActive(true);
                }

                SetWindowOpen(true);
            }
            else
            {
                // Hiding leaves the name label as it was and only turns off the value label and
                // diagram element.
                if (valueLabel)
                {
                    valueLabel.gameObject.SetActive(false);
                }

                if (diagramElement)
                {
                    diagramElement.gameObject.SetActive(false);
                }

                SetWindowOpen(false);
            }
        }
    }
}
