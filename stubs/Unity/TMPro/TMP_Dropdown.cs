// Stand-in for TMPro.TMP_Dropdown (TextMesh Pro package): options and the chosen index, reporting changes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Dropdown : Selectable
    {
        [Serializable]
        public partial class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        [Serializable]
        public partial class DropdownEvent : UnityEvent<int> { }

        int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>The chosen option's index, clamped to the options; a change is reported.</summary>
        public int value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void AddOptions(List<string> optionList)
        {
            foreach (string s in optionList) options.Add(new OptionData(s));
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        void Set(int input, bool sendCallback)
        {
            // With no options, the index clamps to 0. No caption is refreshed here, unlike
            // TextMesh Pro's dropdown, which updates its shown text on a change.
            int v = Math.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (v == m_Value) return;
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }
}
