// Stand-in for the game's UITechNode (Assembly-CSharp): a tech tree node showing one tech.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UITechNode : MonoBehaviour
{
    public TechProto techProto;
    public Text titleText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTechProto(TechProto proto)
    {
        techProto = proto;
        if (titleText != null) titleText.text = proto != null ? proto.name : "";
    }
}
