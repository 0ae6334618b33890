using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using G = SharpGLTF.Schema2;
using N = System.Numerics;

namespace PriviRo
{
    // Turns a binary glTF (.glb) into GameObjects: the scene's node tree with each
    // node's name and local pose, and under each node one GameObject per mesh
    // primitive with a MeshFilter and a MeshRenderer.
    //
    // glTF is right-handed and Unity left-handed; both have +y up and +z forward,
    // so x is mirrored: positions, normals and translations get -x, a rotation
    // (x, y, z, w) becomes (x, -y, -z, w), and each triangle's winding is reversed
    // so faces still point outwards.
    internal static class GlbLoader
    {
        public static GameObject Load(string file, Transform parent, Func<string, Color, Texture2D, bool, Material> material)
        {
            byte[] bytes = File.ReadAllBytes(file);
            // A glb starts with the magic "glTF". Anything else (a .gltf, an .fbx renamed) is refused
            // here with a message that says so, and the caller reports the car as not built.
            if (bytes.Length < 12 || bytes[0] != 'g' || bytes[1] != 'l' || bytes[2] != 'T' || bytes[3] != 'F')
                throw new InvalidDataException(Path.GetFileName(file) + " is not a binary glTF (.glb) file");
            // TryFix lets small slips in an exported file through instead of refusing the whole model.
            G.ModelRoot gltf = G.ModelRoot.ParseGLB(new ArraySegment<byte>(bytes),
                new G.ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });

            var root = new GameObject(Path.GetFileNameWithoutExtension(file));
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            // Each glTF material is made once, keyed by its index; -1 is the default for primitives
            // that name none.
            var made = new Dictionary<int, Material>();
            Material MaterialOf(G.Material m)
            {
                int key = m == null ? -1 : m.LogicalIndex;
                if (!made.TryGetValue(key, out Material mat))
                    made[key] = mat = m == null ? material("default", Color.white, null, false)
                        : material(string.IsNullOrEmpty(m.Name) ? "material " + key : m.Name, BaseColor(m), BaseTexture(m), m.DoubleSided);
                return mat;
            }

            // The scene's top nodes; a file without a scene gives its parentless nodes.
            G.Scene scene = gltf.DefaultScene ?? gltf.LogicalScenes.FirstOrDefault();
            IEnumerable<G.Node> tops = scene != null ? scene.VisualChildren : gltf.LogicalNodes.Where(n => n.VisualParent == null);
            foreach (G.Node node in tops) AddNode(node, root.transform, MaterialOf);
            return root;
        }

        private static void AddNode(G.Node node, Transform parent, Func<G.Material, Material> materialOf)
        {
            string name = string.IsNullOrEmpty(node.Name) ? "node " + node.LogicalIndex : node.Name;
            // Parented before anything else, so the object never stands in the scene on its own.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // A node may hold a matrix rather than TRS; decomposing covers both.
            N.Matrix4x4.Decompose(node.LocalMatrix, out N.Vector3 s, out N.Quaternion r, out N.Vector3 t);
            go.transform.localPosition = new Vector3(-t.X, t.Y, t.Z);
            go.transform.localRotation = new Quaternion(r.X, -r.Y, -r.Z, r.W);
            go.transform.localScale = new Vector3(s.X, s.Y, s.Z);

            if (node.Mesh != null)
            {
                IReadOnlyList<G.MeshPrimitive> prims = node.Mesh.Primitives;
                for (int i = 0; i < prims.Count; i++)
                {
                    // Every use of a mesh gets a Mesh of its own: SplitWheels cuts meshes in place, and
                    // a shared one would lose its wheels on every node that uses it.
                    Mesh mesh = BuildMesh(prims[i], prims.Count > 1 ? name + " " + i : name);
                    if (mesh == null) continue;
                    // Named after the node, so wheel names given in cars.json match the mesh objects too.
                    var part = new GameObject(mesh.name);
                    part.transform.SetParent(go.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    part.AddComponent<MeshRenderer>().sharedMaterial = materialOf(prims[i].Material);
                }
            }
            foreach (G.Node child in node.VisualChildren) AddNode(child, go.transform, materialOf);
        }

        // Positions, normals, the first UV set and the triangles of one primitive, or null for one
        // that draws no triangles (points, lines).
        private static Mesh BuildMesh(G.MeshPrimitive prim, string name)
        {
            G.Accessor pa = prim.GetVertexAccessor("POSITION");
            if (pa == null) return null;
            var tris = prim.GetTriangleIndices().ToList();
            if (tris.Count == 0) return null;
            IList<N.Vector3> pos = pa.AsVector3Array();
            var v = new Vector3[pos.Count];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(-pos[i].X, pos[i].Y, pos[i].Z);
            // The winding is reversed along with the mirror: (a, b, c) becomes (a, c, b).
            var tr = new int[tris.Count * 3];
            for (int i = 0; i < tris.Count; i++)
            {
                var (a, b, c) = tris[i];
                tr[i * 3] = a;
                tr[i * 3 + 1] = c;
                tr[i * 3 + 2] = b;
            }

            var mesh = new Mesh { name = name };
            // 16-bit indices stop at 65535, so bigger meshes switch to 32-bit before the vertices go in.
            if (v.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = v;
            G.Accessor na = prim.GetVertexAccessor("NORMAL");
            if (na != null && na.Count == v.Length)
            {
                IList<N.Vector3> nrm = na.AsVector3Array();
                var n = new Vector3[v.Length];
                for (int i = 0; i < n.Length; i++) n[i] = new Vector3(-nrm[i].X, nrm[i].Y, nrm[i].Z);
                mesh.normals = n;
            }
            G.Accessor ua = prim.GetVertexAccessor("TEXCOORD_0");
            if (ua != null && ua.Count == v.Length)
            {
                // glTF's UV origin is the image's top left, Unity's its bottom left, so v is flipped.
                IList<N.Vector2> uvs = ua.AsVector2Array();
                var uv = new Vector2[v.Length];
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(uvs[i].X, 1f - uvs[i].Y);
                mesh.uv = uv;
            }
            mesh.triangles = tr;
            // A file without normals gets them worked out from the faces.
            if (na == null || na.Count != v.Length) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // The base colour factor (white when the material has none).
        private static Color BaseColor(G.Material m)
        {
            G.MaterialChannel? ch = m.FindChannel("BaseColor") ?? m.FindChannel("Diffuse");
            N.Vector4 c = ch?.Color ?? N.Vector4.One;
            return new Color(c.X, c.Y, c.Z, c.W);
        }

        // The base colour image as a texture, or null without one.
        private static Texture2D BaseTexture(G.Material m)
        {
            G.MaterialChannel? ch = m.FindChannel("BaseColor") ?? m.FindChannel("Diffuse");
            G.Image img = ch?.Texture?.PrimaryImage;
            if (img == null || img.Content.IsEmpty) return null;
            // LoadImage sizes the texture from the image itself; the 2x2 is only a placeholder.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                { name = string.IsNullOrEmpty(img.Name) ? m.Name + " base colour" : img.Name };
            ImageConversion.LoadImage(tex, img.Content.Content.ToArray());
            return tex;
        }
    }
}
