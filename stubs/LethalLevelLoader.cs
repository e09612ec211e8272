/*
 * Stand-in for the level-loader plug-in that registers extra moons. src/Moons.cs reaches it only by
 * reflection: the static ExtendedLevels list and each level's name, route price and route flags.
 */
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public class ExtendedLevel
    {
        public string NumberlessPlanetName { get; set; }
        public int RoutePrice { get; set; }
        public bool IsRouteHidden { get; set; }
        public bool IsRouteLocked { get; set; }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }
}
