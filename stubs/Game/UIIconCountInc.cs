// Stand-in for the game's UIIconCountInc (Assembly-CSharp): an item icon with its count.
using UnityEngine;
using UnityEngine.UI;

public class UIIconCountInc : MonoBehaviour
{
    public Image iconImage;
    public Text countText;
    public int itemId;
    public int count;

    public bool visible
    {
        get { return gameObject.activeSelf; }
        set { if (gameObject.activeSelf != value) gameObject.SetActive(value); }
    }

    public void SetIcon(int itemId, int count)
    {
        this.itemId = itemId;
        this.count = count;
        if (iconImage != null) iconImage.sprite = ManualBehaviour.ItemIcon(itemId);
        if (countText != null) countText.text = itemId > 0 ? count.ToString() : "";
    }
}
