/*
 * An immutable turret mount holding a pivot position and a yaw angle; StationGeometry treats the
 * pivot as pre-scale coordinates.
 */
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>炮塔安装位：站体局部坐标里的转台中心，以及绕 Y 轴的初始朝向（度）。</summary>
    internal readonly struct TurretSlot
    {
        public readonly Vector3 Pivot;
        public readonly float Yaw;

        public TurretSlot(float x, float y, float z, float yaw)
        {
            Pivot = new Vector3(x, y, z);
            Yaw = yaw;
        }
    }
}
