/*
 * Fills a Part array with a turret model by calling StationMesh primitives in one fixed sequence,
 * and holds a static table of turret slot placements. Build has no branches. The readonly arrays
 * at the top supply the repeated positions its loops place. Sides mirrors each paired part across
 * x = 0 by multiplying its x values by -1 and 1. Every call receives the same array P, and no call
 * in Build uses the result of an earlier one; Slots is a separate table that Build does not read.
 */
namespace LogisticsHub
{
    // Turret model for the station: turntable base, cradle with a triple-barrel gun,
    // rear housing with cooling fins, plus the fixed turret mounting slots.
    internal static class StationTurretGeometry
    {
        /// <summary>
        /// Multiplying an x value by each entry gives the left and right copy of a part, so a
        /// mirrored pair needs its x written once: side * 0.62f yields -0.62 and 0.62.
        /// </summary>
        static readonly float[] Sides = { -1f, 1f };

        /// <summary>
        /// Paired by index with LugZ, so both arrays must keep the same length. Each (x, z) pair
        /// lies on the unit circle (0.92388² + 0.38268² ≈ 1), and consecutive entries step 45°,
        /// giving eight evenly spaced lugs that start 22.5° off the x axis.
        /// </summary>
        static readonly float[] LugX = { 0.92388f, 0.38268f, -0.38268f, -0.92388f, -0.92388f, -0.38268f, 0.38268f, 0.92388f };
        static readonly float[] LugZ = { 0.38268f, 0.92388f, 0.92388f, 0.38268f, -0.38268f, -0.92388f, -0.92388f, -0.38268f };

        /// <summary>
        /// Read together with BracketZ and BracketAngle by one index, so all three need equal
        /// lengths. Each position is a diagonal at 0.73893 × √2 ≈ 1.045 from the centre, and its
        /// angle entry matches that diagonal's direction measured from +x toward +z: (+,+) is 45
        /// and (-,+) is 135.
        /// </summary>
        static readonly float[] BracketX = { 0.73893f, -0.73893f, -0.73893f, 0.73893f };
        static readonly float[] BracketZ = { 0.73893f, 0.73893f, -0.73893f, -0.73893f };
        static readonly float[] BracketAngle = { 45f, 135f, 225f, 315f };

        /// <summary>
        /// Points around the drum axis at y 0.95. For example, (0.56172, 1.18267) is 0.23267 above
        /// that axis, giving √(0.56172² + 0.23267²) ≈ 0.608, just over the drum's 0.6, so the eight
        /// ribs sit on its surface 45° apart. Indexed with HoopY, so the lengths must match.
        /// </summary>
        static readonly float[] HoopX = { 0.56172f, 0.23267f, -0.23267f, -0.56172f, -0.56172f, -0.23267f, 0.23267f, 0.56172f };
        static readonly float[] HoopY = { 1.18267f, 1.51172f, 1.51172f, 1.18267f, 0.71733f, 0.38828f, 0.38828f, 0.71733f };

        /// <summary>
        /// Each collar is three discs. CollarFrontZ and CollarBackZ are these values plus and minus
        /// 0.048, so -0.66 gives -0.612 and -0.708. The loop indexes all three arrays by CollarZ's
        /// length, so changing one array means updating the other two.
        /// </summary>
        static readonly float[] CollarZ = { -0.66f, -0.24f, 0.18f, 0.58f };
        static readonly float[] CollarFrontZ = { -0.612f, -0.192f, 0.228f, 0.628f };
        static readonly float[] CollarBackZ = { -0.708f, -0.288f, 0.132f, 0.532f };

        /// <summary>
        /// Five positions 0.18 apart; with two Sides each, the rails loop places ten boxes.
        /// </summary>
        static readonly float[] RailZ = { -0.48f, -0.3f, -0.12f, 0.06f, 0.24f };
        /// <summary>
        /// Vent (0.15 apart) and fin (0.155 apart) positions all fall inside the rear housing's z
        /// span of -1.79 to -0.93, which is its centre -1.36 ± 0.43.
        /// </summary>
        static readonly float[] VentZ = { -1.58f, -1.43f, -1.28f, -1.13f };
        static readonly float[] FinZ = { -1.66f, -1.505f, -1.35f, -1.195f, -1.04f };
        /// <summary>
        /// Three rings 0.1 apart along the cooler cylinder, which runs from z -1.82 to -2.12.
        /// </summary>
        static readonly float[] CoolerZ = { -1.9f, -2f, -2.1f };

        /// <summary>
        /// P is never read or replaced here; it is only passed on to each StationMesh call.
        /// </summary>
        public static void Build(Part[] P)
        {
            // Turntable base: stacked rings narrowing upward
            StationMesh.Prism(P, StationMesh.MatDark, 0f, 0.05f, 1.1f, 1.075f, 20, 0f, false, false);
            // Each ring starts where the previous one ends (0.05, 0.1, 0.145) and reuses its
            // neighbour's edge value (1.075, 1.015, 0.985), so the stack has no gaps. Changing one
            // ring's end means shifting the next ring's start.
            StationMesh.Prism(P, StationMesh.MatHull, 0.05f, 0.1f, 1.075f, 1.015f, 20, 0f, false, false);
            StationMesh.Prism(P, StationMesh.MatHull, 0.1f, 0.145f, 1.015f, 0.985f, 20, 0f, false, false);
            StationMesh.Prism(P, StationMesh.MatDark, 0.145f, 0.185f, 0.985f, 0.905f, 20, 0f, false, false);
            // The segment count drops from 20 to 16 here, and the edge value jumps from 0.905 to
            // 0.87, leaving a step between the lower and upper parts of the base.
            StationMesh.Prism(P, StationMesh.MatHull, 0.185f, 0.3f, 0.87f, 0.8f, 16, 0f, false, false);
            StationMesh.Prism(P, StationMesh.MatWeapon, 0.3f, 0.345f, 0.8f, 0.762f, 16, 0f, false, false);
            StationMesh.Prism(P, StationMesh.MatHull, 0.345f, 0.4f, 0.762f, 0.73f, 16, 0f, false, false);
            StationMesh.Annulus(P, StationMesh.MatWarn, 0.258f, 0.828f, 0.894f, 0.018f, 20, true);

            // Bolt lugs around the ring
            for (var i = 0; i < LugX.Length; i++)
                StationMesh.Box(P, StationMesh.MatWeapon, LugX[i], 0.118f, LugZ[i], 0.042f, 0.022f, 0.042f, 90f);

            // Corner brackets
            for (var i = 0; i < BracketX.Length; i++)
                StationMesh.Box(P, StationMesh.MatDark, BracketX[i], 0.085f, BracketZ[i], 0.08f, 0.062f, 0.15f, BracketAngle[i]);

            // Rear supports of the cradle
            foreach (var side in Sides)
                StationMesh.Strut(P, StationMesh.MatDark, side * 0.62f, 0.36f, -0.62f, side * 0.4f, 0.62f, -0.98f, 0.05f, 5);

            // Cradle drum
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 0.95f, -0.95f, 0f, 0.95f, 0.85f, 0.6f, 16);
            // Sits at z -0.97, just behind the drum strut's start at -0.95, and closes its rear
            // end with the same 0.6 outer value.
            StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.95f, -0.97f, 0.02f, 0.6f, 0.05f, 16);

            // Longitudinal ribs around the drum
            for (var i = 0; i < HoopX.Length; i++)
                StationMesh.Box(P, StationMesh.MatHull, HoopX[i], HoopY[i], -0.05f, 0.028f, 0.028f, 0.86f, 90f);

            // Drum collars
            for (var i = 0; i < CollarZ.Length; i++)
            {
                // All three discs share the drum axis (0, 0.95). Their outer values of 0.705,
                // 0.658 and 0.622 all exceed the drum's 0.6, so each collar stands proud of the
                // surface.
                StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.95f, CollarZ[i], 0.53f, 0.705f, 0.058f, 16);
                StationMesh.DiscZ(P, StationMesh.MatWeapon, 0f, 0.95f, CollarFrontZ[i], 0.535f, 0.658f, 0.02f, 12);
                StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.95f, CollarBackZ[i], 0.58f, 0.622f, 0.024f, 10);
            }

            // Front cap
            StationMesh.DiscZ(P, StationMesh.MatHull, 0f, 0.95f, 0.88f, 0.02f, 0.59f, 0.06f, 16);
            // The front cap layers stack from z 0.88 to 0.935, over the drum's end at 0.85. The
            // rings nest by inner and outer value (0.02–0.19, 0.19–0.44, 0.44–0.58), with a thin
            // 0.455–0.485 warning band on top.
            StationMesh.DiscZ(P, StationMesh.MatHull, 0f, 0.95f, 0.92f, 0.44f, 0.58f, 0.045f, 20);
            StationMesh.DiscZ(P, StationMesh.MatWarn, 0f, 0.95f, 0.935f, 0.455f, 0.485f, 0.018f, 20);
            StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.95f, 0.902f, 0.19f, 0.44f, 0.04f, 20);
            StationMesh.DiscZ(P, StationMesh.MatWarn, 0f, 0.95f, 0.928f, 0.02f, 0.19f, 0.03f, 16);

            // Top plate with trim
            StationMesh.Box(P, StationMesh.MatHull, 0f, 1.605f, -0.12f, 0.42f, 0.07f, 0.56f, 90f);
            // The four trim strips frame the plate. x ±0.425 sits just beyond its 0.42 x value,
            // and z -0.688 and 0.448 are its -0.12 centre minus and plus 0.568, just past its 0.56
            // z value.
            StationMesh.Box(P, StationMesh.MatWeapon, -0.425f, 1.678f, -0.12f, 0.02f, 0.018f, 0.58f, 90f);
            StationMesh.Box(P, StationMesh.MatWeapon, 0f, 1.678f, -0.688f, 0.44f, 0.018f, 0.02f, 90f);
            StationMesh.Box(P, StationMesh.MatWeapon, 0.425f, 1.678f, -0.12f, 0.02f, 0.018f, 0.58f, 90f);
            StationMesh.Box(P, StationMesh.MatWeapon, 0f, 1.678f, 0.448f, 0.44f, 0.018f, 0.02f, 90f);
            StationMesh.Box(P, StationMesh.MatDark, 0f, 1.57f, 0.43f, 0.42f, 0.048f, 0.018f, 90f);
            StationMesh.Box(P, StationMesh.MatDark, 0f, 1.57f, -0.69f, 0.42f, 0.048f, 0.018f, 90f);
            StationMesh.Box(P, StationMesh.MatWeapon, 0f, 1.71f, -0.12f, 0.1f, 0.04f, 0.48f, 90f);

            // Rails on the top plate
            foreach (var z in RailZ)
                foreach (var side in Sides)
                    StationMesh.Box(P, StationMesh.MatDark, side * 0.255f, 1.695f, z, 0.1f, 0.02f, 0.02f, 90f);

            // Rear housing
            StationMesh.Box(P, StationMesh.MatHull, 0f, 0.95f, -1.36f, 0.54f, 0.465f, 0.43f, 90f);
            StationMesh.Box(P, StationMesh.MatHull, 0f, 1.455f, -1.36f, 0.505f, 0.055f, 0.395f, 90f);
            foreach (var side in Sides)
                StationMesh.Box(P, StationMesh.MatDark, side * 0.55f, 0.95f, -1.36f, 0.03f, 0.47f, 0.446f, 90f);
            // The two dark strips sit at -1.36 ∓ 0.43, the front and back z values of the housing
            // box above.
            StationMesh.Box(P, StationMesh.MatDark, 0f, 1.428f, -1.79f, 0.54f, 0.03f, 0.022f, 90f);
            StationMesh.Box(P, StationMesh.MatDark, 0f, 1.428f, -0.93f, 0.54f, 0.03f, 0.022f, 90f);

            // Side panels with vents
            foreach (var side in Sides)
            {
                // The panels sit at x ±0.566, just outside the side plates at ±0.55, and the vents
                // at ±0.578 lie further out, so each layer stays visible.
                StationMesh.Box(P, StationMesh.MatWeapon, side * 0.566f, 1.205f, -1.36f, 0.018f, 0.145f, 0.235f, 90f);
                StationMesh.Box(P, StationMesh.MatWeapon, side * 0.566f, 0.855f, -1.36f, 0.018f, 0.12f, 0.235f, 90f);
                foreach (var z in VentZ)
                    StationMesh.Box(P, StationMesh.MatDark, side * 0.578f, 1.025f, z, 0.01f, 0.075f, 0.024f, 90f);
                StationMesh.Box(P, StationMesh.MatWarn, side * 0.575f, 0.64f, -1.36f, 0.012f, 0.028f, 0.24f, 90f);
                StationMesh.Box(P, StationMesh.MatDark, side * 0.556f, 1.005f, -1.36f, 0.01f, 0.014f, 0.42f, 90f);
                StationMesh.Box(P, StationMesh.MatDark, side * 0.556f, 0.76f, -1.36f, 0.01f, 0.014f, 0.42f, 90f);
            }

            // Cooling fins on the housing top
            foreach (var z in FinZ)
                StationMesh.Box(P, StationMesh.MatDark, 0f, 1.523f, z, 0.455f, 0.013f, 0.018f, 90f);

            // Rear cooler
            StationMesh.Box(P, StationMesh.MatDark, 0f, 0.97f, -0.95f, 0.44f, 0.38f, 0.06f, 90f);
            // Mounting ring at z -1.8, just ahead of the cooler cylinder, which starts at -1.82.
            StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.97f, -1.8f, 0.4f, 0.5f, 0.06f, 12);
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 0.97f, -1.82f, 0f, 0.97f, -2.12f, 0.27f, 12);
            foreach (var z in CoolerZ)
                StationMesh.DiscZ(P, StationMesh.MatDark, 0f, 0.97f, z, 0.255f, 0.3f, 0.035f, 12);
            // The back plates step outward at z -2.17, -2.215 and -2.24 and shrink as they go
            // (0.37, 0.29, 0.11), ending past the cylinder's end at -2.12.
            StationMesh.Box(P, StationMesh.MatHull, 0f, 0.97f, -2.17f, 0.37f, 0.31f, 0.05f, 90f);
            StationMesh.Box(P, StationMesh.MatWeapon, 0f, 0.97f, -2.215f, 0.29f, 0.23f, 0.018f, 90f);
            StationMesh.Box(P, StationMesh.MatWarn, 0f, 0.97f, -2.24f, 0.11f, 0.09f, 0.014f, 90f);

            // Front mantlet with barrel mounts
            StationMesh.Box(P, StationMesh.MatDark, 0f, 0.95f, 0.9f, 0.6f, 0.32f, 0.06f, 90f);
            // The three balls sit at the barrel roots. (0, 1.07) matches the centre barrel's axis,
            // and (±0.4, 0.83) sits near the side barrels' start at (±0.42, 0.83).
            StationMesh.Ball(P, StationMesh.MatHull, 0f, 1.07f, 0.88f, 0.15f, 4, 8);
            StationMesh.Ball(P, StationMesh.MatHull, -0.4f, 0.83f, 0.88f, 0.14f, 4, 8);
            StationMesh.Ball(P, StationMesh.MatHull, 0.4f, 0.83f, 0.88f, 0.14f, 4, 8);

            // These braces run from near the top plate (±0.54, 1.35, 0.28) down and forward to the
            // mantlet (±0.3, 0.55, 0.86).
            foreach (var side in Sides)
                StationMesh.Strut(P, StationMesh.MatDark, side * 0.54f, 1.35f, 0.28f, side * 0.3f, 0.55f, 0.86f, 0.048f, 5);

            foreach (var side in Sides)
            {
                // Each side rail is two collinear pieces meeting at z -0.6, the rear one MatWeapon
                // and the front one MatDark. Moving the joint means changing both calls.
                StationMesh.Strut(P, StationMesh.MatWeapon, side * 0.585f, 0.55f, -1.2f, side * 0.585f, 0.55f, -0.6f, 0.03f, 6);
                StationMesh.Strut(P, StationMesh.MatDark, side * 0.585f, 0.55f, -0.6f, side * 0.585f, 0.55f, 0.55f, 0.03f, 6);
            }

            // Center barrel
            StationMesh.Strut(P, StationMesh.MatDark, 0f, 1.07f, 0.86f, 0f, 1.07f, 1.104f, 0.185f, 8);
            // The segments chain end to start at 1.104, 1.6896, 2.3728, 2.9584 and 3.1536. Their
            // radius narrows 0.143, 0.135, 0.125, then widens to 0.149 for the tip section.
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 1.07f, 1.104f, 0f, 1.07f, 1.6896f, 0.143f, 8);
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 1.07f, 1.6896f, 0f, 1.07f, 2.3728f, 0.135f, 8);
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 1.07f, 2.3728f, 0f, 1.07f, 2.9584f, 0.125f, 8);
            StationMesh.Strut(P, StationMesh.MatHull, 0f, 1.07f, 2.9584f, 0f, 1.07f, 3.1536f, 0.149f, 8);
            // Each band spans 0.03416 and straddles a joint: 1.0796 to 1.11376 covers 1.104. Its
            // radius of 0.161 exceeds the segment radii, so it shows over the seam.
            StationMesh.Strut(P, StationMesh.MatWeapon, 0f, 1.07f, 1.0796f, 0f, 1.07f, 1.11376f, 0.161f, 8);
            StationMesh.Strut(P, StationMesh.MatWeapon, 0f, 1.07f, 1.6652f, 0f, 1.07f, 1.69936f, 0.161f, 8);
            StationMesh.Strut(P, StationMesh.MatWeapon, 0f, 1.07f, 2.3484f, 0f, 1.07f, 2.38256f, 0.161f, 8);
            StationMesh.Strut(P, StationMesh.MatWeapon, 0f, 1.07f, 2.934f, 0f, 1.07f, 2.96816f, 0.161f, 8);
            // The warning bands sit between joints at radius 0.169, the widest value on this
            // barrel.
            StationMesh.Strut(P, StationMesh.MatWarn, 0f, 1.07f, 1.8848f, 0f, 1.07f, 1.958f, 0.169f, 8);
            StationMesh.Strut(P, StationMesh.MatWarn, 0f, 1.07f, 2.568f, 0f, 1.07f, 2.6412f, 0.169f, 8);
            // The muzzle continues from 3.1536 at radius 0.07425, and the disc at 3.312 caps it
            // just past its end at 3.29512.
            StationMesh.Strut(P, StationMesh.MatDark, 0f, 1.07f, 3.1536f, 0f, 1.07f, 3.29512f, 0.07425f, 8);
            StationMesh.DiscZ(P, StationMesh.MatWarn, 0f, 1.07f, 3.312f, 0.02f, 0.07425f, 0.018f, 10);
            // These blocks sit above and below the tip joint at z 3.1536; y 0.905 and 1.235 are
            // the axis value 1.07 minus and plus 0.165.
            StationMesh.Box(P, StationMesh.MatHull, 0f, 0.905f, 3.1536f, 0.11475f, 0.026f, 0.185f, 90f);
            StationMesh.Box(P, StationMesh.MatHull, 0f, 1.235f, 3.1536f, 0.11475f, 0.026f, 0.185f, 90f);

            // Side barrels, splayed outward and downward
            foreach (var side in Sides)
            {
                // Every point of the side barrel lies on one line. From (0.47, 0.798, 1.084), x
                // rises about 0.2232 and y falls about 0.1429 per unit of z, so at z 1.6216 x is
                // 0.47 + 0.2232 × 0.5376 ≈ 0.59 and y ≈ 0.7212. Each segment's end is the next
                // one's start, so editing one point means recomputing its neighbours on that line.
                StationMesh.Strut(P, StationMesh.MatDark, side * 0.42f, 0.83f, 0.86f, side * 0.47f, 0.798f, 1.084f, 0.175f, 8);
                StationMesh.Strut(P, StationMesh.MatHull, side * 0.47f, 0.798f, 1.084f, side * 0.59f, 0.7212f, 1.6216f, 0.133f, 8);
                StationMesh.Strut(P, StationMesh.MatHull, side * 0.59f, 0.7212f, 1.6216f, side * 0.73f, 0.6316f, 2.2488f, 0.125f, 8);
                StationMesh.Strut(P, StationMesh.MatHull, side * 0.73f, 0.6316f, 2.2488f, side * 0.85f, 0.5548f, 2.7864f, 0.115f, 8);
                StationMesh.Strut(P, StationMesh.MatHull, side * 0.85f, 0.5548f, 2.7864f, side * 0.89f, 0.5292f, 2.9656f, 0.139f, 8);
                // The bands are short pieces on the same line around each joint, such as 1.0616 to
                // 1.09296 around 1.084.
                StationMesh.Strut(P, StationMesh.MatWeapon, side * 0.465f, 0.8012f, 1.0616f, side * 0.472f, 0.79672f, 1.09296f, 0.151f, 8);
                StationMesh.Strut(P, StationMesh.MatWeapon, side * 0.585f, 0.7244f, 1.5992f, side * 0.592f, 0.71992f, 1.63056f, 0.151f, 8);
                StationMesh.Strut(P, StationMesh.MatWeapon, side * 0.725f, 0.6348f, 2.2264f, side * 0.732f, 0.63032f, 2.25776f, 0.151f, 8);
                StationMesh.Strut(P, StationMesh.MatWeapon, side * 0.845f, 0.558f, 2.764f, side * 0.852f, 0.55352f, 2.79536f, 0.151f, 8);
                StationMesh.Strut(P, StationMesh.MatWarn, side * 0.63f, 0.6956f, 1.8008f, side * 0.645f, 0.686f, 1.868f, 0.159f, 8);
                StationMesh.Strut(P, StationMesh.MatWarn, side * 0.77f, 0.606f, 2.428f, side * 0.785f, 0.5964f, 2.4952f, 0.159f, 8);
                // The muzzle starts at the last segment's end (0.89, 0.5292, 2.9656), and its disc
                // at (0.92, 0.51, 3.112) lies just past the muzzle's end point.
                StationMesh.Strut(P, StationMesh.MatDark, side * 0.89f, 0.5292f, 2.9656f, side * 0.919f, 0.51064f, 3.09552f, 0.06875f, 8);
                StationMesh.DiscZ(P, StationMesh.MatWarn, side * 0.92f, 0.51f, 3.112f, 0.02f, 0.06875f, 0.018f, 10);
                // These blocks sit at y 0.5292 ∓ 0.155 around the side barrel's tip joint, echoing
                // the centre barrel's pair at ∓0.165.
                StationMesh.Box(P, StationMesh.MatHull, side * 0.89f, 0.3742f, 2.9656f, 0.10625f, 0.026f, 0.185f, 90f);
                StationMesh.Box(P, StationMesh.MatHull, side * 0.89f, 0.6842f, 2.9656f, 0.10625f, 0.026f, 0.185f, 90f);
            }
        }

        // Upper deck: three slots on each of six radial arms; lower deck: four corner slots.
        public static readonly TurretSlot[] Slots = new TurretSlot[]
        {
            new TurretSlot(8.05404f, 75.91f, 4.65f, 60f),
            new TurretSlot(12.12436f, 75.91f, 7f, 60f),
            new TurretSlot(16.19468f, 75.91f, 9.35f, 60f),
            new TurretSlot(0f, 75.91f, 9.3f, 0f),
            new TurretSlot(0f, 75.91f, 14f, 0f),
            new TurretSlot(0f, 75.91f, 18.7f, 0f),
            new TurretSlot(-8.05404f, 75.91f, 4.65f, -60f),
            new TurretSlot(-12.12436f, 75.91f, 7f, -60f),
            new TurretSlot(-16.19468f, 75.91f, 9.35f, -60f),
            new TurretSlot(-8.05404f, 75.91f, -4.65f, -120f),
            new TurretSlot(-12.12436f, 75.91f, -7f, -120f),
            new TurretSlot(-16.19468f, 75.91f, -9.35f, -120f),
            new TurretSlot(-0f, 75.91f, -9.3f, -180f),
            new TurretSlot(-0f, 75.91f, -14f, -180f),
            new TurretSlot(-0f, 75.91f, -18.7f, -180f),
            new TurretSlot(8.05404f, 75.91f, -4.65f, -240f),
            new TurretSlot(12.12436f, 75.91f, -7f, -240f),
            new TurretSlot(16.19468f, 75.91f, -9.35f, -240f),
            new TurretSlot(5.76292f, 3.69f, 5.76292f, 45f),
            new TurretSlot(-5.76292f, 3.69f, 5.76292f, -45f),
            new TurretSlot(-5.76292f, 3.69f, -5.76292f, -135f),
            new TurretSlot(5.76292f, 3.69f, -5.76292f, -225f),
        };
    }
}
