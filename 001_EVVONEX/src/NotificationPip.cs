/*
 * Mirrors an int bindable as a count badge, shown only while the value is positive, and
 * unsubscribes when destroyed.
 */
using UnityEngine;
using TMPro;

public class NotificationPip : MonoBehaviour 
{
    public TextMeshProUGUI Text;
    private BFBindable<int> _notifyingInt;

    public void Subscribe<T>(BFBindable<T> value) 
    {
        if (value == null)
        {
            return;
        }

        // A bindable of any type other than int casts to null here and is ignored.
        _notifyingInt = value as BFBindable<int>;
        if (_notifyingInt == null)
        {
            return;
        }
        _notifyingInt.Subscribe(UpdateNotification);

        UpdateNotification(_notifyingInt.Value);
    }

    private void UpdateNotification(int i) 
    {
        // Unity's null check catches a destroyed component whose callback still fires.
        if (this == null || gameObject == null || gameObject == null || Text == null) return;
        gameObject.SetActive(i > 0);
        Text.text = i.ToString();
    }

    private void OnDestroy()
    {
        if (_notifyingInt != null)
        {
            _notifyingInt.Unsubscribe(UpdateNotification);
        }
    }
}
