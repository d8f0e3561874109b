// Stand-in for the game's LDB (Assembly-CSharp): the proto tables LogisticsHub reads.
public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
    public static VeinProtoSet veins = new VeinProtoSet();
}
