// Stand-in for the game's ETurretType (Assembly-CSharp): only the values LogisticsHub uses.
public enum ETurretType { None, Laser, Plasma, Missile }
