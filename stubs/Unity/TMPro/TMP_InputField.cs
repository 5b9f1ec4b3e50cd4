// Stand-in for TMPro.TMP_InputField (TextMesh Pro package): the typed text, focus and submit events; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable
    {
        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public partial class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        /// <summary>The field's text; a change calls onValueChanged.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (m_Text == v) return;
                m_Text = v;
                onValueChanged.Invoke(v);
            }
        }

        public bool isFocused { get; private set; }

        /// <summary>Gives the field the keyboard focus.</summary>
        public void ActivateInputField() => isFocused = true;

        /// <summary>Stand-in for the user pressing Enter in the field: calls onSubmit with the text.</summary>
        public void SimulateSubmit() => onSubmit.Invoke(m_Text);
    }
}
