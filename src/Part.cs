/*
 * Collects one mesh part's vertex positions, normals and triangle indices in lists that are
 * pre-sized but start empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>一个渲染「部件」：一种材质的顶点/法线/三角。</summary>
    internal class Part
    {
        public readonly List<UnityEngine.Vector3> V = new List<UnityEngine.Vector3>(1024);
        public readonly List<UnityEngine.Vector3> N = new List<UnityEngine.Vector3>(1024);
        public readonly List<int> T = new List<int>(2048);

        public Part() { }
    }
}
