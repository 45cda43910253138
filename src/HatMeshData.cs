/*
 * Accumulates a triangle mesh in parallel lists indexed by vertex, so Vertices, U, V and, after
 * ComputeNormals, Normals must stay the same length. Loft is the core step: Tube and Lathe
 * generate rings of points and loft them, Leaf shapes a Lathe profile, and Fan closes open ends
 * against a centre point. Append merges separately built pieces by shifting their triangle
 * indices. ComputeNormals belongs last, after all geometry is in, because HatModel.ToMesh reads
 * Normals by vertex index.
 */
using System;
using System.Collections.Generic;

namespace CaptainsHat;

// Build-time mesh: per-vertex positions and UVs plus triangles. Normals
// come from ComputeNormals, which smooths across vertices that share a
// position.
internal sealed class HatMeshData
{
    internal readonly List<HatVector> Vertices = new();
    internal readonly List<HatVector> Normals = new();
    /// <summary>
    /// U and V hold each vertex's texture coordinates, kept in step with Vertices.
    /// </summary>
    internal readonly List<float> U = new();
    internal readonly List<float> V = new();
    internal readonly List<int> Triangles = new();

    /// <summary>
    /// Returns the new vertex's index, which Face and Loft use to refer to it. No normal is added
    /// here.
    /// </summary>
    internal int Add(HatVector position, float u = 0, float v = 0)
    {
        Vertices.Add(position);
        U.Add(u);
        V.Add(v);
        return Vertices.Count - 1;
    }

    /// <summary>
    /// The winding order a, b, c decides which side is the front, and the flip options elsewhere
    /// reverse it by swapping b and c.
    /// </summary>
    internal void Face(int a, int b, int c)
    {
        Triangles.Add(a);
        Triangles.Add(b);
        Triangles.Add(c);
    }

    // A square loft between consecutive rings. U tracks the circumference
    // in meters so textures keep a constant scale whatever the radius; V
    // advances in the same meters along the loft.
    internal int[][] Loft(IReadOnlyList<HatVector[]> rings, bool closed, float tilesPerMeter = 5f, bool flip = false)
    {
        // Every ring must have n points: shorter rings would index out of range, and extra points
        // are ignored.
        int n = rings[0].Length;

        // The perimeter is measured on the first ring only, and a closed ring adds its closing
        // edge.
        float perimeter = 0;
        for (var s = 1; s < n; s++)
        {
            perimeter += (rings[0][s] - rings[0][s - 1]).Length;
        }

        if (closed)
        {
            perimeter += (rings[0][0] - rings[0][n - 1]).Length;
        }

        // Rounding keeps a whole number of texture repeats around the ring. For example, 0.34 m at
        // 5 per metre gives 1.7, which rounds to 2, and the result is never below 1.
        var widthU = Math.Max(1, (float)Math.Round(perimeter * tilesPerMeter));

        var indices = new int[rings.Count][];
        var seam = new int[rings.Count];
        var v = 0f;
        for (var r = 0; r < rings.Count; r++)
        {
            if (r > 0)
            {
                var step = 0f;
                for (var s = 0; s < n; s++)
                {
                    step += (rings[r][s] - rings[r - 1][s]).Length;
                }

                // V advances by the mean distance between matching points of neighbouring rings
                // times the tile rate. For example, rings 0.02 m apart at 40 per metre add 0.8.
                v += step / n * tilesPerMeter;
            }

            indices[r] = new int[n];
            for (var s = 0; s < n; s++)
            {
                // Closed rings divide by n because the seam point comes again below, while open
                // rings divide by n - 1 so the last point lands on widthU. For example, a closed
                // ring with n = 4 and widthU = 2 gets u = 0, 0.5, 1, 1.5, and 2 at the seam.
                indices[r][s] = Add(rings[r][s],
                    widthU * s / (closed ? n : n - 1),
                    v);
            }

            // A closed ring repeats its first point at u = widthU, so the seam quad runs on
            // forward instead of squeezing the texture back to 0.
            if (closed)
            {
                seam[r] = Add(rings[r][0], widthU, v);
            }
        }

        var segments = closed ? n : n - 1;
        for (var r = 1; r < rings.Count; r++)
        {
            for (var s = 0; s < segments; s++)
            {
                // s1 reaches n only on a closed ring's last segment, which ends on the seam
                // points, because open rings stop at s = n - 2.
                int s1 = s + 1,
                    a = indices[r - 1][s],
                    b = indices[r][s],
                    c = s1 < n ? indices[r][s1] : seam[r],
                    d = s1 < n ? indices[r - 1][s1] : seam[r - 1];
                // Each quad becomes two triangles sharing the diagonal a–c, and flip reverses both
                // windings to turn the surface inside out.
                if (flip)
                {
                    Face(a, c, b);
                    Face(a, d, c);
                }
                else
                {
                    Face(a, b, c);
                    Face(a, c, d);
                }
            }
        }

        // The returned indices let callers cap the first or last ring with Fan.
        return indices;
    }

    // A fan cap from a center point over a ring, oriented so its faces
    // point along `facing` (the direction outside the body).
    internal void Fan(HatVector center, int[] ring, bool closed, HatVector facing)
    {
        // The apex borrows ring[0]'s UV, because the cap has no texture layout of its own.
        var apex = Add(center, U[ring[0]], V[ring[0]]);
        var segments = closed ? ring.Length : ring.Length - 1;
        var flip = false;
        // The winding is decided from the first non-degenerate triangle and then applied to all,
        // which assumes the ring turns consistently around the centre.
        for (var s = 0; s < segments; s++)
        {
            var cross = HatVector.Cross(Vertices[ring[s]] - center, Vertices[ring[(s + 1) % ring.Length]] - center);
            if (cross.Length > 1e-12f)
            {
                flip = HatVector.Dot(cross, facing) < 0;
                break;
            }
        }

        for (var s = 0; s < segments; s++)
        {
            var next = ring[(s + 1) % ring.Length];
            if (flip)
            {
                Face(apex, next, ring[s]);
            }
            else
            {
                Face(apex, ring[s], next);
            }
        }
    }

    // A round tube running through a polyline, with optional loop and end
    // caps. The ring frame is carried along the path by removing its
    // tangent component at each point.
    internal void Tube(IReadOnlyList<HatVector> path, float radius, int sides = 8, bool loop = false,
        bool caps = true, Func<float, float>? radiusScale = null)
    {
        var count = path.Count;
        var tangents = new HatVector[count];
        for (var i = 0; i < count; i++)
        {
            // Open paths clamp the neighbours at the ends, so the end tangents use a one-sided
            // difference.
            var before = loop ? path[(i - 1 + count) % count] : path[Math.Max(0, i - 1)];
            var after = loop ? path[(i + 1) % count] : path[Math.Min(count - 1, i + 1)];
            tangents[i] = (after - before).Normalized;
        }

        // The starting frame only needs to be some direction perpendicular to the first tangent.
        var previous = Perpendicular(tangents[0]);
        var rings = new List<HatVector[]>();
        // A loop emits count + 1 rings, the last one repeating path[0], so the loft joins the tube
        // back onto itself.
        for (var r = 0; r <= (loop ? count : count - 1); r++)
        {
            var i = r % count;
            var tangent = tangents[i];
            // Removing the tangent component keeps the frame perpendicular while changing it as
            // little as possible from point to point, which avoids twisting the rings.
            previous = (previous - tangent * HatVector.Dot(previous, tangent)).Normalized;
            var side = HatVector.Cross(previous, tangent);
            // radiusScale receives progress from 0 to 1 along the tube: an open path of 5 points
            // passes 0, 0.25, 0.5, 0.75 and 1, and a single point passes 0.
            var local = radius * (radiusScale?.Invoke(count > 1 ? r / (float)(count - (loop ? 0 : 1))
                : 0) ?? 1);
            var ring = new HatVector[sides];
            for (var s = 0; s < sides; s++)
            {
                var angle = 2 * Math.PI * s / sides;
                ring[s] = path[i] + (previous * (float)Math.Cos(angle)
                                     + side * (float)Math.Sin(angle)) * local;
            }

            rings.Add(ring);
        }

        var indices = Loft(rings, true, tilesPerMeter: 40);
        // A loop has no open ends to cap.
        if (!caps || loop)
        {
            return;
        }

        // The start cap faces back along the path and the end cap faces forward.
        Fan(path[0], indices[0], true, -tangents[0]);
        Fan(path[count - 1], indices[^1], true, tangents[count - 1]);
    }

    // A closed surface of revolution around an axis, over a half-plane
    // profile given as (across-width, height) pairs. A profile ending in
    // a single vertex (radius 0) is closed by a fan.
    internal void Lathe(HatVector center, HatVector up, HatVector side, (float width, float height)[] profile,
        float scaleSide, float scaleForward, int sides = 24)
    {
        up = up.Normalized;
        // side is made perpendicular to up so that up, side and biside form an orthonormal frame.
        side = (side - up * HatVector.Dot(side, up)).Normalized;
        var biside = HatVector.Cross(side, up);
        var last = profile.Length - 1;
        // A final width of zero or less marks a pole: it gets no ring, and a fan over the previous
        // ring meets at that height.
        var pinched = profile[last].width <= 0;
        var rings = new List<HatVector[]>();
        for (var p = 0; p <= (pinched ? last - 1 : last); p++)
        {
            var ring = new HatVector[sides];
            for (var s = 0; s < sides; s++)
            {
                var angle = 2 * Math.PI * s / sides;
                // Different values of scaleSide and scaleForward give an elliptical cross-section.
                ring[s] = center + up * profile[p].height
                    + side * (profile[p].width * scaleSide * (float)Math.Cos(angle))
                    + biside * (profile[p].width * scaleForward * (float)Math.Sin(angle));
            }

            rings.Add(ring);
        }

        var indices = Loft(rings, true, 40);
        if (pinched)
        {
            Fan(center + up * profile[last].height, indices[^1], true, up);
        }
    }

    // A teardrop leaf: lathed over a half-plane profile that peaks about
    // 40% along the leaf's length, tapering to a fine tip and a wider
    // base. `facing` is the leaf's flat direction.
    internal void Leaf(HatVector center, HatVector along, HatVector facing, float length, float width,
        float flatness = 0.3f)
    {
        along = along.Normalized;
        // In Lathe the forward axis then works out equal to facing, so the leaf's thickness along
        // facing is flatness times its width.
        facing = (facing - along * HatVector.Dot(facing, along)).Normalized;
        var side = HatVector.Cross(along, facing);

        var segments = 8;
        var profile = new (float width, float height)[segments + 1];
        for (var s = 0; s <= segments; s++)
        {
            var t = s / (float)segments;
            // sin(π·t^0.8) peaks where t^0.8 = 0.5, that is t ≈ 0.42. The 0.85 power fattens the
            // curve around that peak.
            var bulge = (float)Math.Pow(Math.Sin(Math.PI * Math.Pow(t, 0.8)), 0.85);
            // Heights run from -length/2 to +length/2, so center is the leaf's midpoint.
            profile[s] = (s == 0 || s == segments ? 0 : width * 0.5f * bulge,
                (t - 0.5f) * length);
        }

        // The base gets a tiny nonzero width so that Lathe builds a ring there instead of a pole.
        // Only the zero width at the end becomes the pinched tip.
        profile[0].width = 0.00001f;
        Lathe(center, along, side, profile, 1, flatness, 8);
    }

    // Append a whole mesh.
    internal void Append(HatMeshData other)
    {
        // The offset shifts the other mesh's triangle indices past the vertices already present.
        var offset = Vertices.Count;
        Vertices.AddRange(other.Vertices);
        // Normals stay aligned with Vertices only when both meshes are in the same normals state.
        Normals.AddRange(other.Normals);
        U.AddRange(other.U);
        V.AddRange(other.V);
        foreach (var triangle in other.Triangles)
        {
            Triangles.Add(triangle + offset);
        }
    }

    // Recompute smooth normals by merging vertices that share a position:
    // sums the face normals of all triangles touching a position rounded
    // to 5 micrometres. Changes only shading, never geometry; run once,
    // on the final mesh.
    internal void ComputeNormals()
    {
        var sums = new Dictionary<(long x, long y, long z), HatVector>();
        for (var t = 0; t < Triangles.Count; t += 3)
        {
            var a = Vertices[Triangles[t]];
            // The cross product is left unnormalised, so larger triangles weigh more in each sum.
            var normal = HatVector.Cross(Vertices[Triangles[t + 1]] - a,
                Vertices[Triangles[t + 2]] - a);
            for (var c = 0; c < 3; c++)
            {
                var key = Key(Vertices[Triangles[t + c]]);
                // Every corner adds the face normal under its rounded position, so duplicates
                // along seams shade as one surface.
                sums[key] = sums.TryGetValue(key, out var sum) ? sum + normal : normal;
            }
        }

        Normals.Clear();
        foreach (var vertex in Vertices)
        {
            // A vertex used by no triangle gets Up.
            Normals.Add(sums.TryGetValue(Key(vertex), out var sum) ? sum.Normalized : HatVector.Up);
        }
    }

    private static (long x, long y, long z) Key(HatVector p)
    {
        // For example, 0.1234567 m becomes 24691.34, which rounds to 24691.
        return ((long)Math.Round(p.X * 200000d), (long)Math.Round(p.Y * 200000d), (long)Math.Round(p.Z * 200000d));
    }

    private static HatVector Perpendicular(HatVector direction)
    {
        // Right is used when the direction is within about 26° of vertical, so the cross product
        // never nears zero length.
        var other = Math.Abs(direction.Y) < 0.9f ? HatVector.Up : HatVector.Right;
        return HatVector.Cross(direction, other).Normalized;
    }
}
