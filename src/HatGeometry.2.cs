/*
 * Produces the crown, band and visor shapes as raw vertex and index lists in hat-local space.
 * Crown and Band give Rings per-ring heights with x and z radii, and Rings stacks elliptical rings
 * of Segments vertices, joins them and caps both ends. Visor sweeps a thick curved strip.
 */
namespace CaptainsHat.V2;

internal readonly struct HatVertex {
    internal readonly float X, Y, Z;
    internal HatVertex(float x, float y, float z) { X = x; Y = y; Z = z; }
}

internal sealed class HatMeshData {
    internal readonly System.Collections.Generic.List<HatVertex> Vertices = new();
    internal readonly System.Collections.Generic.List<int> Triangles = new();
    internal void Face(int a, int b, int c) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
}

internal static class HatGeometry {
    internal const int Segments = 64;
    internal static HatMeshData Crown() => Rings(new[]{0.045f,0.078f,0.125f,0.16f,0.177f}, new[]{0.119f,0.147f,0.157f,0.14f,0.105f}, new[]{0.104f,0.125f,0.129f,0.115f,0.086f}, true);
    internal static HatMeshData Band() => Rings(new[]{0.012f,0.055f}, new[]{0.12f,0.124f}, new[]{0.105f,0.109f}, false);
    private static HatMeshData Rings(float[] heights, float[] widths, float[] depths, bool worn) {
        var m = new HatMeshData();
        for (int l = 0; l < heights.Length; l++) for (int t = 0; t < Segments; t++) {
            double a = t * System.Math.PI * 2 / Segments;
            // The wear ripple scales with l/(Length-1), which is 0 on the bottom ring and 1 on the
            // top, so the base stays level while the top ripples.
            float w = worn ? (float)(0.005*System.Math.Sin(a*3)+0.003*System.Math.Cos(a*5)-0.008*System.Math.Sin(a)) * l / (heights.Length - 1) : 0;
            m.Vertices.Add(new((float)System.Math.Cos(a)*widths[l], heights[l]+w, (float)System.Math.Sin(a)*depths[l])); if (l == 0) continue;
            // Each ring after the first joins the previous one with two triangles per step;
            // (t+1)%Segments wraps step 63 back to 0, which closes the ring without a seam vertex.
            int p=(l-1)*Segments+t,q=(l-1)*Segments+(t+1)%Segments,r=l*Segments+t,s=l*Segments+(t+1)%Segments; m.Face(p,r,s); m.Face(p,s,q); }
        int bottom=m.Vertices.Count; m.Vertices.Add(new(0,heights[0],0)); int top=m.Vertices.Count; m.Vertices.Add(new(0,heights[^1]+(worn?0.009f:0),0));
        // The top cap lists k before j, so it winds opposite to the bottom cap.
        for (int j = 0; j < Segments; j++) { int k=(j+1)%Segments; m.Face(bottom,j,k); m.Face(top,(heights.Length-1)*Segments+k,(heights.Length-1)*Segments+j); }
        return m;
    }
    internal static HatMeshData Visor() {
        var m = new HatMeshData();
        // t runs from -0.96π to -0.04π, where sine is negative, so the strip sits at negative z
        // and its y dips to 0.012 at mid-arc, where s is -1.
        for (int j = 0; j <= 40; j++) { double t = -0.96 * System.Math.PI + 0.92 * System.Math.PI * j / 40; float c=(float)System.Math.Cos(t), s=(float)System.Math.Sin(t), y=0.025f-0.013f*s*s;
            m.Vertices.Add(new(c*.105f,y,s*.096f-0.015f));m.Vertices.Add(new(c*.166f,y-0.006f,s*.205f-0.015f));m.Vertices.Add(new(c*.105f,y-0.007f,s*.096f-0.015f));m.Vertices.Add(new(c*.166f,y-0.013f,s*.205f-0.015f)); if (j==0)continue;
            // Offsets 0 and 1 are the inner and outer top vertices and 2 and 3 the underside; the
            // eight triangles close the top, the underside and both edges between neighbouring
            // sections.
            int p=(j-1)*4,q=j*4;m.Face(p,q+1,p+1);m.Face(p,q,q+1);m.Face(p+2,p+3,q+3);m.Face(p+2,q+3,q+2);m.Face(p+1,q+3,p+3);m.Face(p+1,q+1,q+3);m.Face(p,p+2,q+2);m.Face(p,q+2,q); }
        // Index 160 is the last section (40*4), so these quads seal both ends of the strip.
        m.Face(0,1,3);m.Face(0,3,2); int e=160;m.Face(e,e+3,e+1);m.Face(e,e+2,e+3);return m;
    }
}
