using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace Tests
{
    // Writes small .glb cars for the tests, in metres and glTF axes: +y up, front towards +z,
    // left towards +x (the loader mirrors x: in Unity the front stays +z, the left is -x).
    // "Car" > "Body" (box Length x Width from BodyBottom to Height, "BodyPaint" with a 1x1 PNG)
    // and "Wheel_FL/FR/RL/RR" (cylinders, axle along x, at WheelAt, "Tyre"). Merged: the
    // box and the four cylinders in the one primitive of "Body", all "BodyPaint".
    internal static class Glb
    {
        public const float Length = 4.6f, Width = 1.8f, BodyBottom = 0.3f, Height = 1.5f;
        public const float Radius = 0.35f, TyreWidth = 0.25f, Track = 1.6f;
        public static readonly string[] WheelNames = { "Wheel_FL", "Wheel_FR", "Wheel_RL", "Wheel_RR" };
        // A real 1x1 PNG, one red pixel.
        public static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM4o6QEAALOARFa6phZAAAAAElFTkSuQmCC");

        // Where WheelNames[i] stands, in glTF axes.
        public static Vector3 WheelAt(int i, float wheelbase) =>
            new Vector3(i % 2 == 0 ? Track / 2 : -Track / 2, Radius, i < 2 ? wheelbase / 2 : -wheelbase / 2);

        public static void Car(string path, float wheelbase = 2.8f, bool merged = false)
        {
            var m = ModelRoot.CreateModel();
            Material paint = m.CreateMaterial("BodyPaint"), tyre = m.CreateMaterial("Tyre");
            paint.InitializePBRMetallicRoughness();
            tyre.InitializePBRMetallicRoughness();
            MaterialChannel ch = paint.FindChannel("BaseColor").Value;
            ch.Color = new Vector4(0.8f, 0.1f, 0.1f, 1f);
            ch.SetTexture(0, m.UseImage(new MemoryImage(Png)));
            ch = tyre.FindChannel("BaseColor").Value;
            ch.Color = new Vector4(0.05f, 0.05f, 0.05f, 1f);

            var body = new Geo();
            body.Box(new Vector3(0, (BodyBottom + Height) / 2, 0), new Vector3(Width, Height - BodyBottom, Length));
            Node root = m.UseScene("Scene").CreateNode("Car");
            for (int i = 0; merged && i < 4; i++) body.Cylinder(WheelAt(i, wheelbase));
            root.CreateNode("Body").Mesh = body.ToMesh(m, "Body", paint);
            if (merged) { m.SaveGLB(path); return; }
            var wheel = new Geo();
            wheel.Cylinder(Vector3.Zero);
            Mesh wm = wheel.ToMesh(m, "Wheel", tyre);
            for (int i = 0; i < 4; i++)
            {
                Node n = root.CreateNode(WheelNames[i]);
                n.Mesh = wm;
                n.LocalMatrix = Matrix4x4.CreateTranslation(WheelAt(i, wheelbase));
            }
            m.SaveGLB(path);
        }

        private sealed class Geo
        {
            private readonly List<Vector3> p = new(), n = new();
            private readonly List<Vector2> uv = new();
            private readonly List<int> tris = new();

            // A convex polygon, counter-clockwise seen from its normal's side, as a fan.
            public void Poly(Vector3 normal, params Vector3[] pts)
            {
                int b = p.Count;
                foreach (Vector3 q in pts) { p.Add(q); n.Add(normal); uv.Add(new Vector2(q.Z, q.Y)); }
                for (int i = 1; i + 1 < pts.Length; i++) tris.AddRange(new[] { b, b + i, b + i + 1 });
            }

            public void Box(Vector3 c, Vector3 size)
            {
                Vector3 h = size / 2;
                foreach (Vector3 d in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ })
                {
                    // u x v = d, so u, v walk the face counter-clockwise seen from outside.
                    Vector3 u = new Vector3(d.Y, d.Z, d.X), v = Vector3.Cross(d, u);
                    Vector3 f = c + d * h, du = u * h, dv = v * h;
                    Poly(d, f - du - dv, f + du - dv, f + du + dv, f - du + dv);
                }
            }

            // 16 sides, axle along x.
            public void Cylinder(Vector3 c)
            {
                const int N = 16;
                Vector3 R(int i, float x) => c + new Vector3(x, Radius * MathF.Cos(i * MathF.Tau / N), Radius * MathF.Sin(i * MathF.Tau / N));
                float w = TyreWidth / 2;
                Vector3[] rimPlus = new Vector3[N], rimMinus = new Vector3[N];
                for (int i = 0; i < N; i++)
                {
                    float a = (i + 0.5f) * MathF.Tau / N;
                    Poly(new Vector3(0, MathF.Cos(a), MathF.Sin(a)), R(i, -w), R(i + 1, -w), R(i + 1, w), R(i, w));
                    rimPlus[i] = R(i, w);
                    rimMinus[N - 1 - i] = R(i, -w);
                }
                Poly(Vector3.UnitX, rimPlus);
                Poly(-Vector3.UnitX, rimMinus);
            }

            public Mesh ToMesh(ModelRoot m, string name, Material mat)
            {
                Mesh mesh = m.CreateMesh(name);
                MeshPrimitive prim = mesh.CreatePrimitive();
                prim.SetVertexAccessor("POSITION", Data(m, p.ToArray(), AttributeFormat.Float3));
                prim.SetVertexAccessor("NORMAL", Data(m, n.ToArray(), AttributeFormat.Float3));
                prim.SetVertexAccessor("TEXCOORD_0", Data(m, uv.ToArray(), AttributeFormat.Float2));
                Accessor idx = m.CreateAccessor();
                idx.SetIndexData(View(m, tris.ToArray(), BufferMode.ELEMENT_ARRAY_BUFFER), 0, tris.Count, IndexEncodingType.UNSIGNED_INT);
                prim.SetIndexAccessor(idx);
                prim.Material = mat;
                return mesh;
            }

            private static BufferView View<T>(ModelRoot m, T[] data, BufferMode mode) where T : struct =>
                m.UseBufferView(MemoryMarshal.AsBytes<T>(data).ToArray(), 0, null, 0, mode);
            private static Accessor Data<T>(ModelRoot m, T[] data, AttributeFormat f) where T : struct
            {
                Accessor a = m.CreateAccessor();
                a.SetVertexData(View(m, data, BufferMode.ARRAY_BUFFER), 0, data.Length, f);
                return a;
            }
        }
    }
}
