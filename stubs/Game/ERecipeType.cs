// Stand-in for the game's ERecipeType (Assembly-CSharp): only the values LogisticsHub uses.
public enum ERecipeType { None, Assemble }
