/*
 * Builds the hat's visible model under the prefab root and collapses it into one renderer per
 * material. Build makes the materials, turns the HatGeometry shapes into meshes through Surface,
 * and adds gold trim and stitching as primitive spheres and cylinders through Part and Join. It
 * then hands everything to Combine, which bakes each child into root space, creates merged
 * children, removes the originals and returns the canvas renderer used as the item's main
 * renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CaptainsHat.V2;

internal static class HatModel {
    internal static MeshRenderer Build(Transform root) {
        // Lit is tried before Unlit; CreateMaterial writes the colour under each property name
        // that either shader may use.
        Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Captain's hat shader unavailable.");
        Material canvas = CreateMaterial(new(.53f,.49f,.38f), .12f, shader), navy = CreateMaterial(new(.035f,.048f,.065f), .15f, shader), leather = CreateMaterial(new(.035f,.028f,.021f), .30f, shader);
        Material gold = CreateMaterial(new(.53f,.36f,.11f), .35f, shader, .55f), thread = CreateMaterial(new(.34f,.31f,.23f), .12f, shader);
        var crown = Surface("Worn canvas crown", HatGeometry.Crown(), root, canvas);
        var band = Surface("Navy hat band", HatGeometry.Band(), root, navy);
        var visor = Surface("Curved leather visor", HatGeometry.Visor(), root, leather);
        // The piping is a 48-segment ellipse at height 0.056. The chin strap spans angles 1.12π to
        // 1.88π, where sine is negative, so it crosses the front at negative z.
        for (int q=0;q<48;q++){float a=q*Mathf.PI*2/48,b=(q+1)*Mathf.PI*2/48;Join("Tarnished gold band piping",new(Mathf.Cos(a)*.125f,.056f,Mathf.Sin(a)*.11f),new(Mathf.Cos(b)*.125f,.056f,Mathf.Sin(b)*.11f),.0023f,gold,root);} for(int u=0;u<22;u++){float a=Mathf.PI*(1.12f+u*.76f/22),b=Mathf.PI*(1.12f+(u+1)*.76f/22);Join("Gold chin strap",new(Mathf.Cos(a)*.13f,.033f+Mathf.Sin(a)*.006f,Mathf.Sin(a)*.119f),new(Mathf.Cos(b)*.13f,.033f+Mathf.Sin(b)*.006f,Mathf.Sin(b)*.119f),.0033f,gold,root);}
        Part("Left brass button",PrimitiveType.Sphere,new(-.121f,.038f,-.036f),new(.012f,.012f,.012f),gold,root);Part("Right brass button",PrimitiveType.Sphere,new(.121f,.038f,-.036f),new(.012f,.012f,.012f),gold,root);
        Join("Anchor shaft",new(0,.093f,-.127f),new(0,.141f,-.131f),.003f,gold,root);Join("Anchor crossbar",new(-.017f,.127f,-.132f),new(.017f,.127f,-.132f),.003f,gold,root);for(int v=0;v<16;v++){float a=v*Mathf.PI*2/16,b=(v+1)*Mathf.PI*2/16;Join("Anchor eye",new(Mathf.Cos(a)*.006f,.147f+Mathf.Sin(a)*.006f,-.127f),new(Mathf.Cos(b)*.006f,.147f+Mathf.Sin(b)*.006f,-.127f),.0018f,gold,root);}
        Join("Anchor left arm",new(0,.093f,-.127f),new(-.022f,.108f,-.130f),.003f,gold,root);Join("Anchor right arm",new(0,.093f,-.127f),new(.022f,.108f,-.130f),.003f,gold,root);Join("Anchor left fluke",new(-.022f,.108f,-.130f),new(-.020f,.117f,-.130f),.003f,gold,root);Join("Anchor right fluke",new(.022f,.108f,-.130f),new(.020f,.117f,-.130f),.003f,gold,root);
        for(int u=0;u<6;u++){float x=-.073f+u*.005f;Join("Old repair stitch",new(x,.137f,-.108f),new(x+.002f,.143f,-.107f),.0008f,thread,root);}
        // Combine must come after every part is built, because it merges only renderers already
        // under root.
        var main = Combine(root, canvas);
        // Combine removes the surfaces' objects, but the meshes that Surface made stay allocated until destroyed.
        foreach (var surface in new[] { crown, band, visor }) UnityEngine.Object.Destroy(surface.GetComponent<MeshFilter>().sharedMesh);
        return main;
    }
    private static MeshRenderer Combine(Transform root, Material mainMaterial) {
        var groups = new Dictionary<Material, List<CombineInstance>>(); var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        // Grouping uses the material reference, so each distinct material becomes one merged
        // child.
        foreach (var renderer in renderers) { var m = renderer.sharedMaterial; if (!groups.TryGetValue(m, out var list)) groups[m] = list = new();
            // Root's world-to-local matrix times the part's local-to-world matrix puts each piece
            // in root space, so the merged child, left at identity under root, draws it in the
            // same place.
            list.Add(new CombineInstance{mesh=renderer.GetComponent<MeshFilter>().sharedMesh,transform=root.worldToLocalMatrix*renderer.transform.localToWorldMatrix}); }
        MeshRenderer? main = null;
        foreach (var group in groups) { var mesh = new Mesh { name = "Captain's hat combined material" }; mesh.CombineMeshes(group.Value.ToArray(), true, true); mesh.RecalculateBounds();
            var child = new GameObject("Captain's hat surface") { layer = root.gameObject.layer }; child.transform.SetParent(root, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh; var rendererComponent = child.AddComponent<MeshRenderer>(); rendererComponent.sharedMaterial = group.Key;
            if (group.Key == mainMaterial) main = rendererComponent; }
        // Destroy is deferred to the end of the frame, so parts are deactivated first and cannot
        // render alongside the merged copy in the meantime.
        foreach (var renderer in renderers) { renderer.gameObject.SetActive(false); UnityEngine.Object.Destroy(renderer.gameObject); }
        // main is set in the loop because the crown's renderer uses the canvas material passed in
        // as mainMaterial.
        return main!;
    }
    private static MeshRenderer Surface(string name, HatMeshData data, Transform parent, Material material) {
        var mesh = new Mesh { name = name };
        var v = new Vector3[data.Vertices.Count]; var uv = new Vector2[v.Length];
        // UVs are projected from above: x and z times 3 plus 0.5, so the centre maps to 0.5 and
        // the visor's outer edge at 0.166 maps to about 1.0.
        for (int i=0;i<v.Length;i++){var p=data.Vertices[i];v[i]=new(p.X,p.Y,p.Z);uv[i]=new(p.X*3+.5f,p.Z*3+.5f);} mesh.vertices=v;mesh.uv=uv;mesh.triangles=data.Triangles.ToArray();mesh.RecalculateNormals();mesh.RecalculateBounds();
        var go = new GameObject(name){layer=parent.gameObject.layer}; go.transform.SetParent(parent,false); go.AddComponent<MeshFilter>().sharedMesh=mesh;
        var rendererComponent=go.AddComponent<MeshRenderer>(); rendererComponent.sharedMaterial=material; return rendererComponent;
    }
    private static void Part(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material, Transform parent) {
        var go=GameObject.CreatePrimitive(type);go.name=name;go.layer=parent.gameObject.layer;go.transform.SetParent(parent,false);go.transform.localPosition=position;go.transform.localScale=scale;
        // The primitive's collider is disabled at once, since Destroy only takes effect at the end
        // of the frame.
        var collider=go.GetComponent<Collider>();collider.enabled=false;UnityEngine.Object.Destroy(collider);
        go.GetComponent<MeshRenderer>().sharedMaterial=material;
    }
    /// <summary>
    /// Unity's cylinder primitive is 2 units tall and 1 unit across, so a y scale of half the
    /// length and an x/z scale of twice the radius span exactly from start to end; for example, the
    /// 0.034-long anchor crossbar gets a y scale of 0.017.
    /// </summary>
    private static void Join(string name, Vector3 start,Vector3 end,float radius,Material material,Transform parent){var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name=name;go.layer=parent.gameObject.layer;go.transform.SetParent(parent,false);go.transform.localPosition=(start+end)*.5f;go.transform.localRotation=Quaternion.FromToRotation(Vector3.up,end-start);go.transform.localScale=new(radius*2,(end-start).magnitude*.5f,radius*2);var collider=go.GetComponent<Collider>();collider.enabled=false;UnityEngine.Object.Destroy(collider);go.GetComponent<MeshRenderer>().sharedMaterial=material;}
    /// <summary>
    /// Properties the chosen shader lacks are skipped; metallic defaults to 0, and only gold passes
    /// a value.
    /// </summary>
    private static Material CreateMaterial(Color color, float smoothness, Shader shader, float metal = 0) { var m=new Material(shader); foreach(var p in new[]{"_BaseColor","_Color","_UnlitColor"})if(m.HasProperty(p))m.SetColor(p,color); if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metal);if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",smoothness);return m;}
}
