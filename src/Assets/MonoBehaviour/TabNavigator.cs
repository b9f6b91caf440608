/*
 * Moves UI focus forward when Tab is pressed, following each Selectable's downward navigation
 * link; an input field reached this way also gets its caret.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TabNavigator : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // The null-conditional chain gives null when nothing is selected or the selection has
            // no Selectable, and then Tab does nothing.
            var next = EventSystem.current.currentSelectedGameObject?.GetComponent<Selectable>()?.FindSelectableOnDown();

            if (next != null)
            {
                var inputfield = next.GetComponent<InputField>();
                if (inputfield != null)
                    inputfield.OnPointerClick(new PointerEventData(EventSystem.current));  //if it's an input field, also set the text caret
                
                EventSystem.current.SetSelectedGameObject(next.gameObject, new BaseEventData(EventSystem.current));
            }

        }
    }
}
