// Stand-in for the game's CommonUtils (Assembly-CSharp): only the helper LogisticsHub calls.
using UnityEngine;

public static class CommonUtils
{
    public static void SetTransformIdentity(Component component)
    {
        Transform t = component.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }
}
