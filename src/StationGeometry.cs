/*
 * Builds the station mesh in one pass from the base up to the beacon by calling StationMesh
 * primitives with the material aliases below. Any height or radius above y = 25 goes through Y and
 * R, so that the body scale applied later to those vertices gives back the sizes written here.
 * Parts below 25 use raw values. A part whose ends lie on both sides of 25 has vertices only at
 * its two ends, so the later scale moves only its upper end. The turret deck height is taken from
 * the highest StationTurretGeometry slot.
 */
using UnityEngine;

namespace LogisticsHub
{
    // 站体几何：基座、塔身、环台、下部站体、无人机平台、视窗带、停泊环、炮台甲板、塔顶、光柱。
    // C.cs 里的高度和半径都是游戏里看到的尺寸；StationMesh.Get 之后会对 y > 25 的顶点套用
    // C.ScaleBody，所以这里先用 Y / R 换回缩放前的值。跨过 y = 25 的件只在两端放顶点。
    internal static class StationGeometry
    {
        const int Hull = StationMesh.MatHull;
        const int Dark = StationMesh.MatDark;
        const int Lamp = StationMesh.MatEmissive;
        const int Warn = StationMesh.MatWarn;
        const int Glass = StationMesh.MatGlass;
        const int Metal = StationMesh.MatWeapon;
        const int Beam = StationMesh.MatBeam;

        // 玻璃塔筒（信号带和货箱在 3.8 m 处，筒内）
        const float TowerR = 4.6f;
        /// <summary>
        /// The tower top lies above 25, so every use of it goes through Y or R.
        /// </summary>
        const float TowerTop = 47f;
        // 塔架腿：底部 / 顶部半径
        const float LegR0 = 6.9f;
        const float LegR1 = 5.4f;
        // 下部站体、视窗带、炮台甲板处的半径
        const float BellyR = 11.3f;
        const float WaistR = 9f;
        const float UpperR = 14f;

        /// <summary>
        /// Three hoop heights (10, 16 and 22) pass through Y and R unchanged. The other two (34 and
        /// 41) lie above 25 and are rescaled.
        /// </summary>
        static readonly float[] HoopY = { 10f, 16f, 22f, 34f, 41f };

        // 缩放前的高度（C.ScaleBody 的反算）
        static float Y(float y) { return y <= 25f ? y : C.BodyY + (y - C.BodyY) / C.BodyScale; }

        // 缩放前的长度（高度 y 处）
        static float R(float y, float r) { return y <= 25f ? r : r / C.BodyScale; }

        /// <summary>
        /// Y and R undo a scale about C.BodyY by C.BodyScale. With illustrative values BodyY 25 and
        /// BodyScale 2, Y(47) = 25 + 22 / 2 = 36 and R(47, 4.6) = 2.3, and the later scale maps
        /// these back to 47 and 4.6.
        /// </summary>
        public static void Build(Part[] P)
        {
            // 基座：带顶盖的台座、暗色裙边、警示圈
            StationMesh.Prism(P, Hull, 0f, C.Height, C.BaseRadius, C.BaseRadius - 0.35f, 32, 0f, false, true);
            StationMesh.Annulus(P, Dark, 0.35f, C.BaseRadius - 0.2f, C.BaseRadius + 0.25f, 0.7f, 32, true);
            StationMesh.Annulus(P, Warn, C.Height, C.BaseRadius - 1.3f, C.BaseRadius - 0.8f, 0.06f, 32, false);

            // 接口：与 StationPrefab 的接口同角度
            for (int i = 0; i < C.PortCount; i++)
            {
                // Ports are evenly spaced. For example, with PortCount 4 they sit at 0°, 90°, 180°
                // and 270° on the base rim, and each box is turned by the same angle.
                float a = 360f / C.PortCount * i;
                float rad = a * Mathf.Deg2Rad;
                StationMesh.Box(P, Warn, Mathf.Cos(rad) * C.BaseRadius, 1.2f, Mathf.Sin(rad) * C.BaseRadius, 0.9f, 0.9f, 0.25f, a);
            }

            // 光柱：发射座、光柱、接收盘
            StationMesh.Prism(P, Dark, C.Height, C.BeamY0, 1.6f, 0.9f, 16, 0f, false, true);
            StationMesh.Disc(P, Lamp, 0f, C.BeamY0, 0f, C.BeamRBot, 1f, 0.1f, 16);
            // The bottom of the beam is passed raw and only the top end goes through Y and R, like
            // any part that spans the y = 25 line.
            StationMesh.Prism(P, Beam, C.BeamY0, Y(C.BeamY1), C.BeamRBot, R(C.BeamY1, C.BeamRMid), 16, 0f, false, false);
            StationMesh.Disc(P, Warn, 0f, Y(C.BeamY1), 0f, 0f, R(C.BeamY1, C.ReceiverR), R(C.BeamY1, 0.5f), 24);

            // 塔身：玻璃筒、六条塔架腿、箍圈、外侧螺旋坡道（止于 y = 25 以下）
            StationMesh.Prism(P, Glass, C.Height, Y(TowerTop), TowerR, R(TowerTop, TowerR), 24, 0f, false, false);
            // The legs stand at 60° steps and lean inward, from LegR0 at the base to LegR1 at the
            // tower top.
            for (int i = 0; i < 6; i++)
            {
                float rad = 60f * i * Mathf.Deg2Rad;
                float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
                StationMesh.Strut(P, Dark, c * LegR0, C.Height, s * LegR0,
                    c * R(TowerTop, LegR1), Y(TowerTop), s * R(TowerTop, LegR1), 0.3f, 6);
            }
            foreach (float h in HoopY)
            {
                // Each hoop reaches just past the leaning legs. legR interpolates the leg radius
                // at height h; halfway up the tower it is (6.9 + 5.4) / 2 = 6.15, so the hoop ends
                // at 6.5.
                float legR = Mathf.Lerp(LegR0, LegR1, (h - C.Height) / (TowerTop - C.Height));
                StationMesh.Annulus(P, Dark, Y(h), R(h, TowerR), R(h, legR + 0.35f), R(h, 0.4f), 24, true);
            }
            // The helix ends at 24, below 25, so none of its values need Y or R.
            StationMesh.Helix(P, Hull, C.Height + 0.4f, 24f, LegR0 + 0.3f, 1.3f, 0.25f, 2, 24);

            // 环台：宽甲板、边缘灯带、斜撑
            float deckY = Y(C.RingDeckY);
            StationMesh.Annulus(P, Hull, deckY, R(C.RingDeckY, TowerR), R(C.RingDeckY, C.RingOuterR), R(C.RingDeckY, 0.7f), 64, true);
            StationMesh.Torus(P, Lamp, deckY, R(C.RingDeckY, C.RingOuterR), R(C.RingDeckY, 0.3f), 64, 6);
            // The angles are 15° plus steps of 30°, so no brace lines up with a leg, since legs
            // sit at multiples of 60°.
            for (int i = 0; i < 12; i++)
            {
                float rad = (30f * i + 15f) * Mathf.Deg2Rad;
                float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
                float r = R(C.RingDeckY, C.RingOuterR * 0.7f);
                // The lower end (radius 6.6, height 12) is below 25 and stays raw. The upper end
                // meets the underside of the deck at 70% of its outer radius.
                StationMesh.Strut(P, Dark, c * 6.6f, 12f, s * 6.6f, c * r, deckY - R(C.RingDeckY, 0.35f), s * r, 0.22f, 6);
            }

            // 下部站体：收口锥 + 圆筒
            StationMesh.Annulus(P, Dark, Y(46f), R(46f, TowerR), R(46f, TowerR + 0.7f), R(46f, 0.5f), 24, true);
            // A cone narrows from just outside the tower at 46 to BellyR at 52. The next prism
            // carries BellyR straight up to the drone deck.
            StationMesh.Prism(P, Hull, Y(46f), Y(52f), R(46f, TowerR + 0.6f), R(52f, BellyR), 32, 0f, false, false);
            StationMesh.Prism(P, Hull, Y(52f), Y(C.DroneDeckY), R(52f, BellyR), R(C.DroneDeckY, BellyR), 32, 0f, false, false);

            // 无人机平台与泊位
            StationMesh.Annulus(P, Dark, Y(C.DroneDeckY), R(C.DroneDeckY, WaistR - 0.5f), R(C.DroneDeckY, C.DroneDeckR), R(C.DroneDeckY, 0.5f), 48, true);
            // The bays lie midway across the deck. If DroneDeckR were 15, bayR would be
            // R(DroneDeckY, 12).
            float bayR = R(C.DroneDeckY, (WaistR + C.DroneDeckR) * 0.5f);
            for (int i = 0; i < C.DroneBays; i++)
            {
                float rad = 360f / C.DroneBays * i * Mathf.Deg2Rad;
                // Each bay disc sits 0.3 above the deck surface.
                StationMesh.Disc(P, Warn, Mathf.Cos(rad) * bayR, Y(C.DroneDeckY + 0.3f), Mathf.Sin(rad) * bayR,
                    0f, R(C.DroneDeckY, 0.55f), R(C.DroneDeckY, 0.1f), 12);
            }

            // 视窗带与窗框
            StationMesh.Prism(P, Glass, Y(C.DroneDeckY), Y(64f), R(C.DroneDeckY, WaistR), R(64f, WaistR), 32, 0f, false, false);
            for (int i = 0; i < 8; i++)
            {
                float rad = 45f * i * Mathf.Deg2Rad;
                float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
                // The mullions stand 0.05 outside WaistR, just outside the glass band.
                float r = R(64f, WaistR + 0.05f);
                StationMesh.Strut(P, Dark, c * r, Y(C.DroneDeckY), s * r, c * r, Y(64f), s * r, R(64f, 0.15f), 4);
            }

            // 上部站体：视窗带 → 下停泊环 → 炮台甲板
            // 甲板高度取上层炮台安装点（安装点是缩放前坐标）
            float turretY = 0f;
            foreach (TurretSlot slot in StationTurretGeometry.Slots)
                if (slot.Pivot.y > turretY) turretY = slot.Pivot.y;
            // Pivots are in pre-scale coordinates. ScaleBody turns the top pivot into a displayed
            // height, so deckW can be mixed with the literal heights and passed back through Y
            // like them.
            float deckW = C.ScaleBody(new Vector3(0f, turretY, 0f)).y;
            StationMesh.Prism(P, Hull, Y(64f), Y(C.RingY[1]), R(64f, WaistR), R(C.RingY[1], 13f), 32, 0f, false, false);
            StationMesh.Prism(P, Hull, Y(C.RingY[1]), Y(deckW - 0.6f), R(C.RingY[1], 13f), R(deckW, UpperR), 32, 0f, false, false);
            // The deck disc overhangs the hull by 1.5 and sits 0.3 below deckW.
            StationMesh.Disc(P, Dark, 0f, Y(deckW - 0.3f), 0f, 0f, R(deckW, UpperR + 1.5f), R(deckW, 0.6f), 48);

            // 炮台座：每个安装点一块炮座，上层的顺着臂向外铺成六条炮臂
            foreach (TurretSlot slot in StationTurretGeometry.Slots)
            {
                Vector3 p = slot.Pivot;
                // Pivot coordinates are already pre-scale, so pads use them without Y or R.
                StationMesh.Disc(P, Metal, p.x, p.y - 0.06f, p.z, 0f, 1.2f, 0.12f, 16);
                // Only pivots above 25 get an arm box. It is turned by 90 − Yaw so that its
                // 2.7-long side follows the slot heading.
                if (p.y > 25f)
                    StationMesh.Box(P, Dark, p.x, p.y - 0.3f, p.z, 1.3f, 0.25f, 2.7f, 90f - slot.Yaw);
            }

            // 停泊环：环体、辐条、每个泊位一块停机坪（与 Patches 的泊位同角度）
            for (int ring = 0; ring < C.RingY.Length; ring++)
            {
                // RingY, RingR, RingTube and RingBerths are read with the same index, so each
                // needs at least RingY.Length entries.
                float y = C.RingY[ring];
                float ringR = R(y, C.RingR[ring]);
                float inner = R(y, C.RingR[ring] - C.RingTube[ring]);
                // Ring 0 is a hull tube with 12 sides and thicker spokes; the other rings are lamp
                // tubes with 6 sides.
                StationMesh.Torus(P, ring == 0 ? Hull : Lamp, Y(y), ringR, R(y, C.RingTube[ring]), 96, ring == 0 ? 12 : 6);
                for (int k = 0; k < 8; k++)
                {
                    float rad = (45f * k + 22.5f) * Mathf.Deg2Rad;
                    float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
                    // Eight spokes at 22.5° plus steps of 45° run from radius 10 to the inner edge
                    // of the tube.
                    StationMesh.Strut(P, Dark, c * R(y, 10f), Y(y), s * R(y, 10f), c * inner, Y(y), s * inner, R(y, ring == 0 ? 0.45f : 0.2f), 6);
                }
                int n = C.RingBerths[ring];
                for (int k = 0; k < n; k++)
                {
                    // Odd rings are offset by half a berth step. With n = 8, ring 0 uses 0°, 45°
                    // and so on, and ring 1 uses 22.5°, 67.5° and so on.
                    float rad = (360f / n * k + (ring % 2 == 0 ? 0f : 180f / n)) * Mathf.Deg2Rad;
                    // Each pad lies 0.05 above the top of the tube.
                    StationMesh.Disc(P, Warn, Mathf.Cos(rad) * ringR, Y(y + C.RingTube[ring] + 0.05f), Mathf.Sin(rad) * ringR,
                        0f, R(y, 1.2f), R(y, 0.1f), 12);
                }
            }

            // 塔顶：收顶、暗色冠、饰圈、天线、信标
            StationMesh.Prism(P, Hull, Y(deckW), Y(86f), R(deckW, UpperR), R(86f, 11f), 32, 0f, false, false);
            StationMesh.Torus(P, Warn, Y(86f), R(86f, 11f), R(86f, 0.25f), 48, 6);
            StationMesh.Prism(P, Dark, Y(86f), Y(89f), R(86f, 11f), R(89f, 4f), 32, 0f, false, true);
            // The antenna stops at TotalHeight − 1.6. The beacon, centred 0.8 higher with radius
            // 0.8, spans from the antenna tip up to TotalHeight, because Y and R scale heights and
            // lengths by the same factor.
            StationMesh.Strut(P, Dark, 0f, Y(89f), 0f, 0f, Y(C.TotalHeight - 1.6f), 0f, R(89f, 0.25f), 6);
            StationMesh.Ball(P, Lamp, 0f, Y(C.TotalHeight - 0.8f), 0f, R(C.TotalHeight, 0.8f), 6, 12);
        }
    }
}
