// Stand-in for TextMeshPro's input field: setting a different text fires onValueChanged; focus is a flag that
// DeactivateInputField clears; nothing here types into the field, so it never gains focus. No caret.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [SerializeField]
        private string _text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public bool isFocused { get; private set; }
        [field: SerializeField]
        public RectTransform textViewport { get; set; }

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text)
                    return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }
}
