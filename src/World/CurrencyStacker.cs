using Elnevel.Entity.Items;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    /// <summary>
    /// The coins a merchant's scale pays out for the items on it. The actual value follows the
    /// sale at once; the visible coins only change when the display is updated. The coins are a
    /// currency pickup: taking it collects the payout.
    /// </summary>
    public class CurrencyStacker : MonoBehaviour
    {
        [SerializeField] private ItemPickup currencyPrefab = null;
        [SerializeField] private Transform stackPoint = null;

        public UnityEvent OnCollected = new UnityEvent();

        private int visualValue;
        private int actualValue;
        private ItemPickup stack;

        public int VisualValue => visualValue;
        public int ActualValue => actualValue;

        /// <summary>
        /// Only coins that show the whole current sale can be taken.
        /// </summary>
        public bool CanBeCollected => visualValue > 0 && visualValue == actualValue;

        public void SetValue(int value, bool updateDisplay)
        {
            actualValue = value;

            if (updateDisplay)
            {
                visualValue = value;
                UpdateStack();
            }
        }

        /// <summary>
        /// Replaces the coin pickup with one holding the shown value; no coins show for zero.
        /// </summary>
        private void UpdateStack()
        {
            if (stack)
            {
                stack.OnStartPickup.RemoveListener(OnStackPickedUp);
                Destroy(stack.gameObject);
                stack = null;
            }

            if (visualValue <= 0 || !currencyPrefab)
            {
                return;
            }

            Transform point = stackPoint ? stackPoint : transform;
            stack = Instantiate(currencyPrefab, point.position, point.rotation, point);
            stack.SetQuantity(visualValue);
            stack.OnStartPickup.AddListener(OnStackPickedUp);
        }

        private void OnStackPickedUp(ItemPickup pickup, GameObject instigator)
        {
            pickup.OnStartPickup.RemoveListener(OnStackPickedUp);
            stack = null;
            visualValue = 0;
            actualValue = 0;
            OnCollected.Invoke();
        }
    }
}
