/*
 * Resizes a scroll view's content height to fit a TMP text, checking each frame whether the text
 * length changed.
 */
using TMPro;
using UnityEngine;

public class TextScrollVeiwAutoSizer : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _text;
    [SerializeField]
    private RectTransform _contentRectTransform;

    private int _len;

    private void Awake()
    {
        if (_text != null)
        {
            _len = _text.text.Length;
        }
    }

    private void Update()
    {
        if (_text == null || _contentRectTransform == null)
        {
            return;
        }

        if (_len != _text.text.Length)
        {
            _len = _text.text.Length;
            // Keeps the width; height becomes the text's preferred height plus 20 units of
            // padding.
            _contentRectTransform.sizeDelta = new Vector2(_contentRectTransform.sizeDelta.x, _text.preferredHeight + 20);
        }
    }
}
