// Stand-in for the game's EObjectType (Assembly-CSharp): only the values LogisticsHub uses.
public enum EObjectType { Entity }
