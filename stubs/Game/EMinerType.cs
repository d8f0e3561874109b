// Stand-in for the game's EMinerType (Assembly-CSharp): only the values LogisticsHub uses.
public enum EMinerType { None, Vein }
