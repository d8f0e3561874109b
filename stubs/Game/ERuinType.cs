// Stand-in for the game's ERuinType (Assembly-CSharp): only the values LogisticsHub uses.
public enum ERuinType { None }
