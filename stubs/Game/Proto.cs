// Stand-in for the game's Proto and ProtoSet<T> (Assembly-CSharp): only the members LogisticsHub calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Proto
{
    public int ID;
    public string Name;
    public string name;
    public string SID;
    public string sid;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    private Dictionary<int, int> dataIndices;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public T Select(int id)
    {
        int index;
        if (dataArray != null && dataIndices != null && dataIndices.TryGetValue(id, out index) && index >= 0 && index < dataArray.Length)
            return dataArray[index];
        return null;
    }

    public virtual void OnAfterDeserialize()
    {
        dataIndices = new Dictionary<int, int>();
        if (dataArray == null) return;
        for (int i = 0; i < dataArray.Length; i++)
            if (dataArray[i] != null) dataIndices[dataArray[i].ID] = i;
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }

public class RecipeProtoSet : ProtoSet<RecipeProto> { }

public class TechProtoSet : ProtoSet<TechProto> { }

public class VeinProtoSet : ProtoSet<VeinProto> { }

public class ModelProtoSet : ProtoSet<ModelProto>
{
    public ModelProto[] modelArray;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAfterDeserialize()
    {
        base.OnAfterDeserialize();
        int max = 0;
        if (dataArray != null)
            foreach (ModelProto m in dataArray)
                if (m != null && m.ID > max) max = m.ID;
        modelArray = new ModelProto[max + 1];
        if (dataArray != null)
            foreach (ModelProto m in dataArray)
                if (m != null && m.ID >= 0) modelArray[m.ID] = m;
    }
}
