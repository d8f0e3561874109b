// Stand-in for the game's UIControlPanelObjectEntry (Assembly-CSharp): base of the control panel's list rows.
using UnityEngine;

public class UIControlPanelObjectEntry : ManualBehaviour
{
    public UIControlPanelWindow masterWindow;
    public RectTransform rectTransform;
    public ControlPanelTarget target;
    public int index;
    public bool isTargetDataValid;

    public void SetTarget(ControlPanelTarget t)
    {
        target = t;
        OnSetTarget();
    }

    protected virtual void OnSetTarget() { }

    // The row was clicked: the window selects its target and shows it in the inspector.
    public void OnSelectButtonClick()
    {
        if (masterWindow != null) masterWindow.Select(target);
    }
}
