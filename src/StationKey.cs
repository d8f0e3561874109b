namespace LogisticsHub
{
    /// <summary>多星系星站的唯一键 = 行星 id（高 32 位） | entityId（低 32 位）。
    /// 同一 entityId 会在多颗行星上复用，单靠 entityId 会让两颗行星的同号站互相覆盖。</summary>
    internal static class StationKey
    {
        public static long Of(PlanetFactory factory, int entityId)
        {
            int pid = (factory != null && factory.planet != null) ? factory.planet.id : 0;
            // The uint cast stops a negative entityId from sign-extending over the planet bits.
            // For example, planet 3 and entity 7 give 0x0000000300000007.
            return ((long)pid << 32) | (uint)entityId;
        }
        public static int Entity(long key) { return (int)(key & 0xffffffffL); }
        public static int Planet(long key) { return (int)(key >> 32); }
    }
}
