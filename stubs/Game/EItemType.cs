// Stand-in for the game's EItemType (Assembly-CSharp): only the values LogisticsHub uses.
public enum EItemType { Unknown, Logistics }
