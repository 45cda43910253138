/*
 * Builds the cap procedurally as one mesh per HatMaterial. Side (crown wall), WeltPoint (rounded
 * rim) and Top (crown top) are point functions over the band angle theta that share one ellipse,
 * Wobble and TopEdge, so separately built surfaces meet. Ring samples these functions, and the
 * part builders loft, fan, tube, lathe or place leaves from the samples. Build calls each builder
 * once and merges the results by material, and Dashes turns any curve into evenly spaced stitches.
 */
using System;
using System.Collections.Generic;

namespace CaptainsHat
{
    /// <summary>
    /// Builds the hat's meshes, one per material, in the unscaled local space of the hat.
    /// </summary>
    internal static class HatGeometry
    {
        private const int Around = 96;
        /// <summary>
        /// Ellipse puts z = cz + rz·sin(theta), so Front (3π/2) is the −z side of the hat and Back
        /// (π/2) the +z side; Theta starts every ring at Back.
        /// </summary>
        private const float Front = MathF.PI * 1.5f;
        private const float Back = MathF.PI * 0.5f;

        private const float BandRx = 0.122f;
        private const float BandRz = 0.132f;
        private const float BandBottom = 0.0122f;
        private const float SideBottom = 0.05f;

        private const float TopRx = 0.156f;
        private const float TopRz = 0.172f;
        private const float TopShift = -0.01f;

        private const float Welt = 0.006f;
        private const float Shell = 0.004f;

        private const float TopCenter = 0.136f;

        private const int SideSteps = 16;
        private const int WeltSteps = 5;
        private const int TopSteps = 12;

        /// <summary>
        /// The visor spans 1.25 rad (about 72°) each side of Front; the buttons and chin-cord ends
        /// sit at Front ± ButtonAngle, at CordHeight.
        /// </summary>
        private const float VisorHalfSpan = 1.25f;
        private const float VisorRoot = 0.0165f;
        private const float ButtonAngle = 1.18f;
        private const float CordHeight = 0.034f;

        /// <summary>
        /// Several builders share a material (Gold gets piping, leaves, cord, buttons and badge
        /// metal), so a dictionary entry is created on first use and later parts are appended to it
        /// in call order.
        /// </summary>
        internal static Dictionary<HatMaterial, HatMeshData> Build()
        {
            Dictionary<HatMaterial, HatMeshData> parts = new();
            void Add(HatMaterial material, HatMeshData mesh)
            {
                mesh.ComputeNormals();
                if (!parts.TryGetValue(material, out HatMeshData dst))
                    dst = parts[material] = new HatMeshData();
                dst.Append(mesh);
            }

            Add(HatMaterial.Canvas, CrownShell());
            Add(HatMaterial.Lining, Lining());
            Add(HatMaterial.Patch, Label(out HatMeshData stitching)); Add(HatMaterial.Thread, stitching);
            Add(HatMaterial.Sweatband, Sweatband());
            Add(HatMaterial.Band, Band());
            Add(HatMaterial.Gold, BandPiping());
            Add(HatMaterial.Visor, Visor(out HatMeshData leaves));
            Add(HatMaterial.Gold, leaves);
            Add(HatMaterial.Gold, ChinCord());
            Add(HatMaterial.Gold, Buttons());
            Add(HatMaterial.Thread, Seams());
            Add(HatMaterial.Patch, Patch(out HatMeshData patchStitching)); Add(HatMaterial.Thread, patchStitching);
            Badge(out HatMeshData badgeBack, out HatMeshData badgeGold);
            Add(HatMaterial.Band, badgeBack);
            Add(HatMaterial.Gold, badgeGold);
            return parts;
        }

        /// <summary>
        /// j = 0 gives Back and j = Around gives Back + 2π, the same direction, so a ring of Around
        /// + 1 samples closes on itself; j = 24 gives π, the −x side.
        /// </summary>
        private static float Theta(int j) => Back + 2f * MathF.PI * j / Around;
        private static float Sin(float a) => (float)Math.Sin(a);
        private static float Cos(float a) => (float)Math.Cos(a);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// Top-edge height, highest at the front: at Front, 0.132 + 0.015 + 0.004 = 0.151; at Back,
        /// 0.132 − 0.015 + 0.004 = 0.121; at theta = 0, 0.128.
        /// </summary>
        private static float TopEdge(float theta) =>
            BandRz + 0.015f * -Sin(theta) - Shell * Cos(2f * theta);

        /// <summary>
        /// Exactly 1 at t = 0 and up to ±1.6% ripple at t = 1, so the wall leaves the band as a
        /// true ellipse and ends uneven.
        /// </summary>
        private static float Wobble(float theta, float t) =>
            1f + t * (0.01f * Sin(3f * theta + 1.1f) + 0.006f * Sin(5f * theta + 0.4f));

        private static HatVector Ellipse(float theta, float rx, float rz, float cz, float y) =>
            new(rx * Cos(theta), y, cz + rz * Sin(theta));

        /// <summary>
        /// t = 0 is the bottom ring at SideBottom and t = 1 the top of the wall. A positive inset
        /// pulls the point inward (Lining), a negative one pushes it outward (Seams, Patch).
        /// </summary>
        private static HatVector Side(float theta, float t, float inset = 0f)
        {
            // Radii follow t^1.9, so the wall stays near the band low down and flares near the
            // top: at t = 0.5, eased ≈ 0.268 and rx ≈ 0.120 + 0.036 · 0.268 ≈ 0.1297 before
            // Wobble.
            float eased = (float)Math.Pow(t, 1.9);
            float wobble = Wobble(theta, eased);
            float rx = Lerp(BandRx - 0.002f, TopRx, eased) * wobble - inset;
            float rz = Lerp(BandRz - 0.002f, TopRz, eased) * wobble - inset;
            float y = Lerp(SideBottom, TopEdge(theta) - Welt, t);
            return Ellipse(theta, rx, rz, TopShift * eased, y);
        }

        /// <summary>
        /// Quarter-circle of radius Welt: a = 0 starts beside Side(theta, 1) at the same height and
        /// centre, and a = 1 lands exactly on Top(theta, 1) for the same inset.
        /// </summary>
        private static HatVector WeltPoint(float theta, float a, float inset = 0f)
        {
            float angle = a * 0.5f * MathF.PI;
            float radius = Welt - inset;
            float wobble = Wobble(theta, 1f);
            float rx = (TopRx - Welt) * wobble + radius * Cos(angle);
            float rz = (TopRz - Welt) * wobble + radius * Cos(angle);
            float y = TopEdge(theta) - Welt + radius * Sin(angle);
            return Ellipse(theta, rx, rz, TopShift, y);
        }

        /// <summary>
        /// s = 0 is the middle at TopCenter and s = 1 the rim at TopEdge, with the height blended
        /// by s^1.2; inset lowers only the height.
        /// </summary>
        private static HatVector Top(float theta, float s, float inset = 0f)
        {
            float wobble = Wobble(theta, 1f);
            float r0 = (TopRx - Welt) * wobble * s;
            float r1 = (TopRz - Welt) * wobble * s;
            float y = Lerp(TopCenter, TopEdge(theta), (float)Math.Pow(s, 1.2d)) - inset;
            HatVector p = Ellipse(theta, r0, r1, TopShift, y);

            // Two shallow rounded depressions.
            float weight = MathF.Min(1f, (1f - s) * 5f);
            // The weight above is 1 for s ≤ 0.8 and falls to 0 at s = 1, so the dents never move
            // the rim where Top meets WeltPoint.
            float relief = -0.0035f * Gauss(p.X - 0.045f, p.Z - 0.05f, 0.0018f)
                - 0.002f * Gauss(p.X + 0.06f, p.Z + 0.03f, 0.0012f);

            // Keep the original x/z placement; only the height changes.
            return new HatVector(p.X, p.Y + relief * weight, p.Z);
        }

        /// <summary>
        /// Unnormalised Gaussian: 1 at the dent centre and 1/e where dx² + dz² equals spread, e.g.
        /// about 4.2 cm away for spread 0.0018.
        /// </summary>
        private static float Gauss(float dx, float dz, float spread)
            => (float)Math.Exp(-(dx * dx + dz * dz) / spread);

        private static HatVector[] Ring(Func<float, HatVector> point)
        {
            HatVector[] ring = new HatVector[Around + 1];
            for (int j = 0; j <= Around; j++)
                ring[j] = point(Theta(j));
            return ring;
        }

        // ---------------------------------------------------------------------------
        // The parts. Each returns one mesh; Build() merges them by material.
        // ---------------------------------------------------------------------------

        private static HatMeshData CrownShell()
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> rings = new List<HatVector[]>();
            // Outer surface from the bottom up: 17 wall rings (t = 0..1), 5 rim rings (a =
            // 0.2..1), then 11 top rings (s = 11/12 down to 1/12).
            for (int i = 0; i <= SideSteps; i++)
            {
                float t = i / (float)SideSteps;
                rings.Add(Ring(theta => Side(theta, t)));
            }
            for (int i = 1; i <= WeltSteps; i++)
            {
                float a = i / (float)WeltSteps;
                rings.Add(Ring(theta => WeltPoint(theta, a)));
            }
            // s = 1 is left out because WeltPoint(a = 1) already lies there; the centre is closed
            // by the fan below.
            for (int i = TopSteps - 1; i >= 1; i--)
            {
                float s = i / (float)TopSteps;
                rings.Add(Ring(theta => Top(theta, s)));
            }
            int[][] rows = mesh.Loft(rings, false, 5f, false);
            mesh.Fan(Top(0f, 0f), rows[rows.Length - 1], false, HatVector.Up);
            return mesh;
        }

        /// <summary>
        /// The inside surface, Shell below the outer one, built from the same functions in reverse
        /// order: the top from s = 1/12 outward, all six rim rings, then the wall down to t = 0.
        /// Its centre fan uses the first row and −Up, where CrownShell used the last row and Up.
        /// </summary>
        private static HatMeshData Lining()
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> rings = new List<HatVector[]>();
            for (int i = 1; i <= TopSteps - 1; i++)
            {
                float s = i / (float)TopSteps;
                rings.Add(Ring(theta => Top(theta, s, Shell)));
            }
            for (int i = WeltSteps; i >= 0; i--)
            {
                float a = i / (float)WeltSteps;
                rings.Add(Ring(theta => WeltPoint(theta, a, Shell)));
            }
            for (int i = SideSteps - 1; i >= 0; i--)
            {
                float t = i / (float)SideSteps;
                rings.Add(Ring(theta => Side(theta, t, Shell)));
            }
            int[][] rows = mesh.Loft(rings, false, 5f, false);
            mesh.Fan(Top(0f, 0f, Shell), rows[0], false, -HatVector.Up);
            return mesh;
        }

        /// <summary>
        /// A 7 × 9 grid, 5.6 × 3.8 cm, around the top's centre, placed by OnCrown 0.5 mm beneath
        /// the lining; stitches 2.5 mm inside its edges are lowered another 0.4 mm by Sunk and
        /// returned for Thread.
        /// </summary>
        private static HatMeshData Label(out HatMeshData stitches)
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> rows = new List<HatVector[]>();
            for (int i = 0; i <= 6; i++)
            {
                float zz = TopShift + Lerp(-0.019f, 0.019f, i / 6f);
                HatVector[] row = new HatVector[9];
                for (int j = 0; j <= 8; j++)
                    row[j] = OnCrown(Lerp(-0.028f, 0.028f, j / 8f), zz);
                rows.Add(row);
            }
            mesh.Loft(rows, false, 5f, true);

            stitches = new HatMeshData();
            float inX = 0.028f - 0.0025f;
            float inZ = 0.019f - 0.0025f;
            Dashes(stitches, x => Sunk(OnCrown(x, TopShift - inZ)), -inX, inX, 0.0022f, 0.0016f, 0.0004f);
            Dashes(stitches, x => Sunk(OnCrown(x, TopShift + inZ)), -inX, inX, 0.0022f, 0.0016f, 0.0004f);
            Dashes(stitches, zz => Sunk(OnCrown(-inX, zz)), TopShift - inZ, TopShift + inZ, 0.0022f, 0.0016f, 0.0004f);
            Dashes(stitches, zz => Sunk(OnCrown(inX, zz)), TopShift - inZ, TopShift + inZ, 0.0022f, 0.0016f, 0.0004f);
            return mesh;
        }

        /// <summary>
        /// Pairs are (offset from the band radii, height). The sweatband lies inside the band and
        /// ends at the exact point where Band's profile starts, so the two surfaces meet.
        /// </summary>
        private static HatMeshData Sweatband() => Lathed(new (float, float)[]
        {
            (-0.0066f, 0.0545f), (-0.0071f, 0.052f), (-0.0073f, 0.04f), (-0.0073f, 0.025f),
            (-0.0071f, 0.016f), (-0.0064f, 0.0128f), (-0.005f, 0.0112f), (-0.0028f, 0.0106f),
            (-0.0008f, 0.011f), (0.0002f, BandBottom),
        });

        private static HatMeshData Band() => Lathed(new (float, float)[]
        {
            (0.0002f, BandBottom), (0.0016f, 0.0145f), (0.0021f, 0.02f), (0.0022f, 0.035f),
            (0.002f, SideBottom), (0.0012f, 0.0565f), (-0.0012f, 0.0595f), (-0.004f, 0.0605f),
        });

        private static HatMeshData Lathed((float dr, float y)[] profile)
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> rings = new List<HatVector[]>();
            foreach ((float dr, float y) in profile)
                rings.Add(Ring(theta => Ellipse(theta, BandRx + dr, BandRz + dr, 0f, y)));
            mesh.Loft(rings, false, 8f, false);
            return mesh;
        }

        private static HatMeshData BandPiping()
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector> points = new List<HatVector>();
            // Only Around samples are taken, so the start is not repeated; the radii are 1.4 mm
            // beyond the band's, at the height where the band profile turns inward.
            for (int j = 0; j < Around; j++)
                points.Add(Ellipse(Theta(j), 0.1234f, 0.1334f, 0f, 0.057f));
            mesh.Tube(points, 0.0017f, 8, true, true, null);
            return mesh;
        }

        /// <summary>
        /// Outward normal of the band ellipse: the gradient of x²/rx² + z²/rz² at Ellipse(theta,
        /// BandRx, BandRz) lies along (cos/rx, sin/rz), and its y is 0.
        /// </summary>
        private static HatVector BandNormal(float theta) =>
            new HatVector(Cos(theta) / BandRx, 0f, Sin(theta) / BandRz).Normalized;

        /// <summary>
        /// 49 cross-sections over Front ± VisorHalfSpan, each of 27 points: 11 on top from root to
        /// tip, 5 round the tip, and 11 underneath back to the root. Fans cap the ends, and the
        /// gold vine and leaves go to leaves.
        /// </summary>
        private static HatMeshData Visor(out HatMeshData leaves)
        {
            HatVector OnVisor(float across, float lift)
            {
                VisorFrame frame = new VisorFrame(Front + across * VisorHalfSpan);
                float s = frame.Length * 0.56f;
                return frame.Center(s) + frame.Normal(s) * (frame.Thickness * 0.5f + lift);
            }

            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> sections = new List<HatVector[]>();
            for (int i = 0; i <= 48; i++)
            {
                VisorFrame frame = new VisorFrame(Front - VisorHalfSpan + 2f * VisorHalfSpan * i / 48f);
                List<HatVector> section = new List<HatVector>();
                float half = frame.Thickness * 0.5f;
                for (int j = 0; j <= 10; j++)
                {
                    float s = frame.Length * j / 10f;
                    section.Add(frame.Center(s) + frame.Normal(s) * half);
                }
                for (int j = 1; j < 6; j++)
                {
                    float angle = MathF.PI * j / 6f;
                    section.Add(frame.Center(frame.Length) + frame.Normal(frame.Length) * (half * Cos(angle))
                        + frame.Along(frame.Length) * (half * Sin(angle)));
                }
                for (int j = 10; j >= 0; j--)
                {
                    float s = frame.Length * j / 10f;
                    section.Add(frame.Center(s) - frame.Normal(s) * half);
                }
                sections.Add(section.ToArray());
            }
            int[][] rows = mesh.Loft(sections, true, 5f, false);

            VisorFrame first = new VisorFrame(Front - VisorHalfSpan);
            VisorFrame last = new VisorFrame(Front + VisorHalfSpan);
            // End directions come from 0.01 rad finite differences of the root curve, so the end
            // fans face away from the visor.
            HatVector firstDirection = (new VisorFrame(Front - VisorHalfSpan + 0.01f).Root - first.Root).Normalized;
            HatVector lastDirection = (last.Root - new VisorFrame(Front + VisorHalfSpan - 0.01f).Root).Normalized;
            mesh.Fan(first.Center(first.Length * 0.5f), rows[0], true, -firstDirection);
            mesh.Fan(last.Center(last.Length * 0.5f), rows[rows.Length - 1], true, lastDirection);

            leaves = new HatMeshData();
            List<HatVector> vine = new List<HatVector>();
            for (int i = 0; i <= 60; i++)
                vine.Add(OnVisor(Lerp(-0.9f, 0.9f, i / 60f), 0.0004f));
            leaves.Tube(vine, 0.0006f, 6, false, true, null);

            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 13; i++)
                {
                    // 13 pairs per side from 0.06 to 0.88 of the half-span, inside the vine's
                    // ±0.9. Size falls from 1 to 0.65 and odd pairs get 85% of it: i = 1 gives
                    // 0.971 · 0.85 ≈ 0.83.
                    float across = side * (0.06f + 0.82f * i / 12f);
                    VisorFrame frame = new VisorFrame(Front + across * VisorHalfSpan);
                    float s = frame.Length * 0.56f;
                    HatVector normal = frame.Normal(s);
                    HatVector tangent = (OnVisor(across + 0.01f * side, 0f) - OnVisor(across, 0f)).Normalized;
                    HatVector along = frame.Along(s);
                    float size = (1f - 0.35f * i / 12f) * (i % 2 == 0 ? 1f : 0.85f);
                    for (int tilt = -1; tilt <= 1; tilt += 2)
                    {
                        // The pair's two leaves turn 0.75 rad off the vine, one toward the tip
                        // (+Along) and one toward the root.
                        HatVector direction = (tangent * Cos(0.75f) + along * (tilt * Sin(0.75f))).Normalized;
                        float length = 0.0105f * size;
                        leaves.Leaf(OnVisor(across, 0.0007f) + direction * (length * 0.45f), direction, normal,
                            length, 0.0045f * size, 0.22f);
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Two strands run between the buttons, 6.2 mm outside the band radii and sagging 1.2 mm at
        /// the middle.
        /// </summary>
        private static HatMeshData ChinCord()
        {
            HatMeshData mesh = new HatMeshData();
            for (int strand = 0; strand < 2; strand++)
            {
                List<HatVector> points = new List<HatVector>();
                float travelled = 0f;
                HatVector previous = HatVector.Zero;
                for (int i = 0; i <= 220; i++)
                {
                    float theta = Front - ButtonAngle + 2f * ButtonAngle * i / 220f;
                    HatVector p = Ellipse(theta, 0.1282f, 0.1382f, 0f, CordHeight - 0.0012f * Sin(MathF.PI * i / 220f));
                    if (i > 0)
                        travelled += (p - previous).Length;
                    previous = p;
                    // Twist follows the distance travelled, not i, so the cord makes one full turn
                    // every 11 mm of path; strand 1 adds π and stays opposite strand 0.
                    float twist = 2f * MathF.PI * travelled / 0.011f + strand * MathF.PI;
                    HatVector outward = BandNormal(theta);
                    // Each strand circles the path at 2 mm, in the plane of Up and the band
                    // normal.
                    points.Add(p + (HatVector.Up * Cos(twist) + outward * Sin(twist)) * 0.002f);
                }
                mesh.Tube(points, 0.0017f, 8, false, true, null);
            }
            return mesh;
        }

        private static HatMeshData Buttons()
        {
            HatMeshData mesh = new HatMeshData();
            (float, float)[] profile =
            {
                (0.0068f, -0.0005f), (0.007f, 0.0008f), (0.0066f, 0.0016f), (0.006f, 0.002f),
                (0.0052f, 0.0022f), (0.005f, 0.0027f), (0.004f, 0.0034f), (0.0022f, 0.0039f),
                (0f, 0.0041f),
            };
            foreach (float theta in new[] { Front - ButtonAngle, Front + ButtonAngle })
            {
                HatVector outward = BandNormal(theta);
                HatVector center = Ellipse(theta, 0.1241f, 0.1341f, 0f, CordHeight);
                mesh.Lathe(center, outward, HatVector.Up, profile, 1f, 1f, 24);
            }
            return mesh;
        }

        private static HatMeshData Seams()
        {
            HatMeshData mesh = new HatMeshData();
            // Four vertical seams near the front and back, running from t = 0.1 to 0.96 and
            // sitting 0.4 mm outside the wall.
            foreach (float theta in new[] { Front - 0.85f, Front + 0.85f, Back - 0.75f, Back + 0.75f })
            {
                List<HatVector> points = new List<HatVector>();
                for (int i = 0; i <= 20; i++)
                    points.Add(Side(theta, 0.1f + 0.86f * i / 20f, -0.0004f));
                mesh.Tube(points, 0.0007f, 6, false, true, null);
            }

            Dashes(mesh, theta => Top(theta, 0.955f, -0.0005f), Back, Back + 2f * MathF.PI, 0.003f, 0.002f, 0.00055f);

            // Four small crosses, each made of two crossing dashes between s = 0.592 and 0.648,
            // stepping 0.11 rad from theta = 2.2.
            for (int i = 0; i < 4; i++)
            {
                float theta = 2.2f + 0.11f * i;
                Dash(mesh, Top(theta - 0.045f, 0.592f, -0.0005f), Top(theta + 0.045f, 0.648f, -0.0005f), 0.0006f);
                Dash(mesh, Top(theta - 0.045f, 0.648f, -0.0005f), Top(theta + 0.045f, 0.592f, -0.0005f), 0.0006f);
            }
            return mesh;
        }

        /// <summary>
        /// An 8 × 11 grid on the wall covering theta 0.5 to 0.88 and t 0.28 to 0.62.
        /// </summary>
        private static HatMeshData Patch(out HatMeshData stitches)
        {
            HatMeshData mesh = new HatMeshData();
            List<HatVector[]> rows = new List<HatVector[]>();
            for (int i = 0; i <= 7; i++)
            {
                float v = i / 7f;
                HatVector[] row = new HatVector[11];
                for (int j = 0; j <= 10; j++)
                {
                    float u = j / 10f;
                    // Lift is 0.3 mm at the edges and 0.9 mm at the centre; warp is scaled by
                    // distance from the middle row or column, so those two stay straight.
                    float lift = 0.0003f + 0.0006f * Sin(MathF.PI * u) * Sin(MathF.PI * v);
                    float warp = 0.006f * Sin(7f * u + 3f * v);
                    row[j] = Side(Lerp(0.5f, 0.88f, u) + warp * (v - 0.5f), Lerp(0.28f, 0.62f, v) + warp * (u - 0.5f), -lift);
                }
                rows.Add(row);
            }
            mesh.Loft(rows, false, 5f, false);

            stitches = new HatMeshData();
            // Border stitches sit at 6% and 94% of each range, 1.1 mm off the wall, above the
            // patch's lift.
            float a0 = Lerp(0.5f, 0.88f, 0.06f);
            float a1 = Lerp(0.5f, 0.88f, 0.94f);
            float b0 = Lerp(0.28f, 0.62f, 0.06f);
            float b1 = Lerp(0.28f, 0.62f, 0.94f);
            Dashes(stitches, a => Side(a, b0, -0.0011f), a0, a1, 0.0022f, 0.0016f, 0.0005f);
            Dashes(stitches, a => Side(a, b1, -0.0011f), a0, a1, 0.0022f, 0.0016f, 0.0005f);
            Dashes(stitches, b => Side(a0, b, -0.0011f), b0, b1, 0.0022f, 0.0016f, 0.0005f);
            Dashes(stitches, b => Side(a1, b, -0.0011f), b0, b1, 0.0022f, 0.0016f, 0.0005f);
            return mesh;
        }

        /// <summary>
        /// Dashes are measured along the curve, not along its parameter, so the spacing stays even
        /// where the parameter stretches.
        /// </summary>
        private static void Dashes(HatMeshData mesh, Func<float, HatVector> curve, float from, float to, float dash, float gap, float radius)
        {
            List<HatVector> points = new List<HatVector>();
            List<float> lengths = new List<float>();

            // Point at a given distance along the sampled polyline. lengths never decreases, as
            // BinarySearch needs; a miss gives the complement of the first larger entry, whose
            // segment is interpolated. Distances out of range clamp to the ends, and a zero-length
            // segment returns its start.
            HatVector At(float distance)
            {
                int index = lengths.BinarySearch(distance);
                if (index >= 0)
                    return points[index];
                index = ~index;
                if (index <= 0)
                    return points[0];
                if (index >= points.Count)
                    return points[points.Count - 1];
                float span = lengths[index] - lengths[index - 1];
                return HatVector.Lerp(points[index - 1], points[index],
                    span > 0f ? (distance - lengths[index - 1]) / span : 0f);
            }

            float total = 0f;
            for (int i = 0; i <= 600; i++)
            {
                HatVector p = curve(Lerp(from, to, i / 600f));
                if (i > 0)
                    total += (p - points[i - 1]).Length;
                points.Add(p);
                lengths.Add(total);
            }

            // The first dash starts half a gap in, and a dash is drawn only if it fits whole: with
            // total 0.1, dash 0.0022 and gap 0.0016, the starts are 0.0008, 0.0046, … for 26
            // dashes.
            for (float d = gap * 0.5f; d + dash <= total; d += dash + gap)
                Dash(mesh, At(d), At(d + dash), radius);
        }

        /// <summary>
        /// The last argument returns 0.55 at t = 0 and t = 1 and 1.0 at t = 0.5.
        /// </summary>
        private static void Dash(HatMeshData mesh, HatVector a, HatVector b, float radius)
        {
            mesh.Tube(new[] { a, HatVector.Lerp(a, b, 0.5f), b }, radius, 5, false, true,
                t => 0.55f + 0.45f * Sin(MathF.PI * t));
        }

        private static void Badge(out HatMeshData back, out HatMeshData gold)
        {
            // t that puts the badge 4.3 cm above SideBottom: TopEdge(Front) − Welt − SideBottom =
            // 0.151 − 0.006 − 0.05 = 0.095, so t ≈ 0.453 and Side gives y = 0.05 + 0.043.
            float height = 0.043f / (TopEdge(Front) - Welt - SideBottom);
            HatVector origin = Side(Front, height);
            // Wall tangents come from central differences; their cross product is the wall normal,
            // and up and right complete the frame.
            HatVector rise = (Side(Front, height + 0.01f) - Side(Front, height - 0.01f)).Normalized;
            HatVector across = (Side(Front + 0.01f, height) - Side(Front - 0.01f, height)).Normalized;
            HatVector outward = HatVector.Cross(rise, across).Normalized;
            HatVector up = (rise - outward * HatVector.Dot(rise, outward)).Normalized;
            HatVector right = HatVector.Cross(up, outward);

            // Badge-local point: x along right, y along up, and depth off the wall along outward.
            HatVector Local(float x, float y, float depth) => origin + right * x + up * y + outward * depth;

            back = new HatMeshData();
            (float, float)[] backing =
            {
                (1f, -0.003f), (1f, 0.001f), (0.97f, 0.0017f), (0.88f, 0.0021f),
                (0.6f, 0.0024f), (0.25f, 0.0025f), (0f, 0.0025f),
            };
            back.Lathe(origin, outward, right, backing, 0.0215f, 0.0185f, 40);

            gold = new HatMeshData();
            for (int side = -1; side <= 1; side += 2)
            {
                List<HatVector> stem = new List<HatVector>();
                for (int i = 0; i <= 24; i++)
                {
                    // Each wreath follows an ellipse of 16.8 × 13.8 mm, mirrored by side, from
                    // 256° low down to 118° high up.
                    float angle = Lerp(256f, 118f, i / 24f) * MathF.PI / 180f;
                    stem.Add(Local(side * Cos(angle) * 0.0168f, Sin(angle) * 0.0138f - 0.0003f, 0.0028f));
                }
                gold.Tube(stem, 0.00065f, 6, false, true, null);

                for (int i = 0; i < 9; i++)
                {
                    float angle = Lerp(244f, 122f, i / 8f) * MathF.PI / 180f;
                    float x = side * Cos(angle) * 0.0168f;
                    float y = Sin(angle) * 0.0138f - 0.0003f;
                    HatVector at = Local(x, y, 0f);
                    HatVector tangent = (Local(side * Cos(angle - 0.05f) * 0.0168f, Sin(angle - 0.05f) * 0.0138f - 0.0003f, 0f) - at).Normalized;
                    if (HatVector.Dot(tangent, up) < 0f)
                        tangent = -tangent;
                    // Leaves alternate 0.5 rad toward and away from the badge centre and shrink to
                    // 0.7 up the wreath.
                    float tilt = i % 2 == 0 ? 0.5f : -0.5f;
                    HatVector inward = (Local(0f, 0f, 0f) - at).Normalized;
                    HatVector direction = (tangent * Cos(tilt) + inward * Sin(tilt)).Normalized;
                    float size = 1f - 0.3f * i / 8f;
                    gold.Leaf(Local(x, y, 0.0034f), direction, outward, 0.0066f * size, 0.003f * size, 0.35f);
                }
            }

            (float, float)[] anchorBall =
            {
                (1e-05f, -0.0014f), (0.0011f, -0.001f), (0.0015f, 0f), (0.0011f, 0.001f), (0f, 0.0014f),
            };
            // Anchor: a ball below the shank, the shank from −12.5 to 9 mm, and a stock bar at 6.4
            // mm with a ball on each end.
            gold.Lathe(Local(0f, -0.0143f, 0.0034f - 0.0002f), right, up, anchorBall, 1f, 0.8f, 10);
            gold.Tube(new[] { Local(0f, -0.0125f, 0.0034f), Local(0f, 0.009f, 0.0034f) }, 0.0011f, 8, false, true, null);
            gold.Tube(new[] { Local(-0.0078f, 0.0064f, 0.0034f), Local(0.0078f, 0.0064f, 0.0034f) }, 0.0009f, 8, false, true, null);

            (float, float)[] stockEnd =
            {
                (1e-05f, -0.0012f), (0.0008f, -0.0009f), (0.0012f, 0f), (0.0008f, 0.0009f), (0f, 0.0012f),
            };
            gold.Lathe(Local(-0.008f, 0.0064f, 0.0034f), right, up, stockEnd, 1f, 1f, 10);
            gold.Lathe(Local(0.008f, 0.0064f, 0.0034f), right, up, stockEnd, 1f, 1f, 10);

            List<HatVector> ring = new List<HatVector>();
            for (int i = 0; i < 20; i++)
            {
                float angle = 2f * MathF.PI * i / 20f;
                ring.Add(Local(Cos(angle) * 0.0024f, 0.0118f + Sin(angle) * 0.0024f, 0.0034f));
            }
            gold.Tube(ring, 0.0007f, 6, true, true, null);

            List<HatVector> arms = new List<HatVector>();
            for (int i = 0; i <= 20; i++)
            {
                float angle = Lerp(200f, 340f, i / 20f) * MathF.PI / 180f;
                arms.Add(Local(Cos(angle) * 0.0098f, -0.004f + Sin(angle) * 0.0098f, 0.0034f));
            }
            gold.Tube(arms, 0.001f, 8, false, true, null);

            for (int side = -1; side <= 1; side += 2)
            {
                float angle = (side < 0 ? 200f : 340f) * MathF.PI / 180f;
                HatVector tip = Local(Cos(angle) * 0.0098f, -0.004f + Sin(angle) * 0.0098f, 0.0034f);
                HatVector direction = (right * (0.55f * side) + up).Normalized;
                gold.Leaf(tip + direction * 0.0016f, direction, outward, 0.0056f, 0.0036f, 0.3f);
            }
        }

        /// <summary>
        /// Maps (x, zz) in the crown-top plane to Top's polar form, dividing by the rim radii so
        /// the rim is s = 1, then sets the point Shell + 0.5 mm under the top. x = 0.028, zz =
        /// TopShift gives s ≈ 0.187 at angle 0; Top's Wobble then scales x slightly.
        /// </summary>
        internal static HatVector OnCrown(float x, float zz)
        {
            float u = x / (TopRx - Welt);
            float v = (zz - TopShift) / (TopRz - Welt);
            float angle = (float)Math.Atan2(v, u);
            float s = (float)Math.Sqrt(Math.Pow(u, 2d) + Math.Pow(v, 2d));
            return Top(angle, s, Shell + 0.0005f);
        }

        internal static HatVector Sunk(HatVector p) => p - HatVector.Up * 0.0004f;

        /// <summary>
        /// A visor cross-section at one band angle: a centre line running out from Root along Out
        /// and curving down.
        /// </summary>
        private readonly struct VisorFrame
        {
            internal readonly HatVector Root;
            internal readonly HatVector Out;
            internal readonly float Length;
            internal readonly float Thickness;

            internal VisorFrame(float theta)
            {
                // a is 0 at Front and ±1 at the ends, so Length runs from 6.2 cm down to 1 cm and
                // Thickness from 4.5 mm down to 3.375 mm.
                float a = (theta - Front) / VisorHalfSpan;
                Root = Ellipse(theta, 0.119f, 0.129f, 0f, VisorRoot);
                Out = BandNormal(theta);
                Length = 0.01f + 0.052f * (float)Math.Pow(Math.Max(0f, 1f - a * a), 0.8);
                Thickness = 0.0045f * (0.75f + 0.25f * (1f - a * a));
            }

            /// <summary>
            /// The drop below horizontal is 0.2·s + 1.2·s²; at the full front length of 0.062 that
            /// is 0.0124 + 0.0046 ≈ 0.017.
            /// </summary>
            internal HatVector Center(float s) => Root + Out * s - HatVector.Up * (0.2f * s + 1.2f * s * s);

            internal HatVector Along(float s) => (Out - HatVector.Up * (0.2f + 2.4f * s)).Normalized;

            /// <summary>
            /// Out is horizontal and of unit length, so dotting this with Along's direction gives k
            /// − k = 0 for k = 0.2 + 2.4·s.
            /// </summary>
            internal HatVector Normal(float s) => (Out * (0.2f + 2.4f * s) + HatVector.Up).Normalized;
        }
    }
}
