// Stand-in for the game's VFPreload (Assembly-CSharp): the "load work ended" hook that LDBTool and LogisticsHub patch; the host calls it once the game data is loaded.
using System;
using System.Runtime.CompilerServices;

public class VFPreload
{
    public static Action onLoadWorkEnded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded()
    {
        if (onLoadWorkEnded != null) onLoadWorkEnded();
    }
}
