// Stand-in for the game's UIBuildMenu (Assembly-CSharp): the build bar, its static [page, column] item table and its button arrays.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIBuildMenu : ManualBehaviour
{
    public const int Pages = 16;
    public const int Columns = 13;

    public static ItemProto[,] protos;
    public static bool staticLoaded;

    public RectTransform windowTrans;
    public Button[] childButtons;
    public Image[] childBgs;
    public Image[] childIcons;
    public Text[] childTips;
    public Text[] childNumTexts;

    private int currentCategory;

    public int CurrentCategory { get { return currentCategory; } }

    // Puts every item with a build index (page * 100 + column) into its cell; the first item wins a cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StaticLoad()
    {
        if (staticLoaded) return;
        protos = new ItemProto[Pages, Columns];
        var items = LDB.items != null ? LDB.items.dataArray : null;
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item == null || item.BuildIndex <= 0) continue;
                int page = item.BuildIndex / 100, col = item.BuildIndex % 100;
                if (page < 1 || page >= Pages || col < 1 || col >= Columns) continue;
                if (protos[page, col] == null) protos[page, col] = item;
            }
        }
        staticLoaded = true;
    }

    protected override void _OnCreate()
    {
        windowTrans = transform as RectTransform;
        windowTrans.sizeDelta = new Vector2(Columns * 56f + 8f, 64f);
        childButtons = new Button[Columns];
        childBgs = new Image[Columns];
        childIcons = new Image[Columns];
        childTips = new Text[Columns];
        childNumTexts = new Text[Columns];
        for (int i = 0; i < Columns; i++)
        {
            childBgs[i] = MakeImage(windowTrans, "button-" + i, 4f + 56f * i, 4f, 52f, 52f);
            childButtons[i] = childBgs[i].gameObject.AddComponent<Button>();
            childIcons[i] = MakeImage(childBgs[i].transform, "icon", 6f, 6f, 40f, 40f);
            childTips[i] = MakeText(childBgs[i].transform, "tip", 0f, -20f, 120f, 20f);
            childNumTexts[i] = MakeText(childBgs[i].transform, "num", 30f, 34f, 22f, 18f);
        }
        currentCategory = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen()
    {
        StaticLoad();
        if (currentCategory < 1) currentCategory = 1;
    }

    public void SetCurrentCategory(int category)
    {
        currentCategory = category;
    }

    // Shows the current page's items on the column buttons.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        for (int c = 1; c < Columns; c++)
        {
            var item = protos[currentCategory, c];
            bool unlocked = item != null && GameMain.history != null && GameMain.history.ItemUnlocked(item.ID);
            childButtons[c].interactable = unlocked;
            childIcons[c].sprite = item != null ? item.iconSprite : null;
            childTips[c].text = item != null ? item.name : "";
            // This stub always clears the number text, while the game's build bar shows on each
            // button how many of that item the player holds.
            childNumTexts[c].text = "";
        }
    }
}
