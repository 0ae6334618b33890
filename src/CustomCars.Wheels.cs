using System.Collections.Generic;
using UnityEngine;

namespace PriviRo
{
    internal static partial class CustomCars
    {
        // The donor's wheel positions decide where the model's own wheels stand: the
        // model is scaled to the donor's wheelbase and moved onto its wheels, and each
        // corner's wheel parts are handed to the donor wheel there, so they turn and
        // steer with the game's own wheel.
        private static void FitWheels(CarConfig cfg, Transform car, Transform model,
            List<(Transform part, WheelCollider col, Vector3 pos)> donorWheels, Bounds donorBody, float meanX, float meanZ, float front, float rear)
        {
            // The wheel parts of each corner. A model whose wheels are baked into one mesh has none
            // until SplitWheels cuts them out.
            Bounds[] q = Quadrants(car, model);
            if (q == null && SplitWheels(car, model)) q = Quadrants(car, model);
            if (q == null)
            {
                // Without a wheel in every corner the model is sized to the donor body, as Fit does
                // for a donor with fewer than four wheels.
                float k0 = SizeToBody(car, model, donorBody);
                Note($"{cfg.Name}: no wheels found in the model's four corners; sized to the donor body (x{k0:F3})");
                return;
            }

            // The model's wheelbase runs from its rear wheel centres (corners 0, 1) to its front ones
            // (corners 2, 3). Scaled to the donor's, its axles land on the donor's. The 0.01 floor
            // keeps a degenerate model from dividing by zero.
            float wheelbase = (q[2].center.z + q[3].center.z - q[0].center.z - q[1].center.z) / 2f;
            float k = (front - rear) / Mathf.Max(0.01f, wheelbase);
            model.localScale *= k;

            // The centre of the model's wheels goes over the donor's (meanX, meanZ), at the donor
            // wheel centres' mean height.
            float meanY = 0f;
            foreach (var w in donorWheels) meanY += w.pos.y;
            meanY /= donorWheels.Count;
            q = Quadrants(car, model);
            Vector3 mid = (q[0].center + q[1].center + q[2].center + q[3].center) * 0.25f;
            model.localPosition += new Vector3(meanX - mid.x, meanY - mid.y, meanZ - mid.z);

            q = Quadrants(car, model);
            List<Transform>[] parts = PartsByQuadrant(car, model);
            float radius = 0f;
            for (int c = 0; c < 4; c++)
            {
                // The corner's donor wheel is the nearest one numbered the same way around
                // (meanX, meanZ); only when that corner has none does any nearer wheel do. A
                // six-wheeler's second rear wheel keeps nothing.
                int best = 0;
                float bestScore = float.MaxValue;
                for (int i = 0; i < donorWheels.Count; i++)
                {
                    Vector3 p = donorWheels[i].pos;
                    float score = (p - q[c].center).sqrMagnitude
                        + ((p.z > meanZ ? 2 : 0) + (p.x > meanX ? 1 : 0) == c ? 0f : 1e6f);
                    if (score < bestScore) { bestScore = score; best = i; }
                }
                var (part, col, pos) = donorWheels[best];
                // A wheel spins about its donor part's origin, so the corner's parts are first moved in
                // y and z onto it; one off it would wobble. x stays, so the wheels keep the model's
                // track and sit in its arches.
                Vector3 shift = car.TransformPoint(new Vector3(0f, pos.y - q[c].center.y, pos.z - q[c].center.z))
                    - car.TransformPoint(Vector3.zero);
                // The parts hang from a mount under the donor part that cancels the part's own scale.
                // A game tyre may be scaled thin along its axle, and a child turned against such a
                // parent would be skewed; under the mount the parts keep their shape.
                Transform mount = new GameObject("GARVOLIX wheel mount").transform;
                mount.SetParent(part, false);
                Vector3 ps = part.lossyScale;
                mount.localScale = new Vector3(Inv(ps.x), Inv(ps.y), Inv(ps.z));
                foreach (Transform t in parts[c])
                {
                    t.position += shift;
                    // World pose kept, so the parts stay where they stand and from now on turn and
                    // steer with the donor wheel.
                    t.SetParent(mount, true);
                }
                // The donor's collider takes the model tyre's radius, so the tyre touches the road.
                // The radius is in the collider's own scale.
                float r = q[c].size.y / 2f;
                radius += r / 4f;
                if (col != null)
                    col.radius = r * car.lossyScale.y / Mathf.Max(0.0001f, col.transform.lossyScale.y);
            }
            Note($"{cfg.Name}: wheels fitted to the donor's {donorWheels.Count} wheels (wheelbase {wheelbase:F2} model units -> {front - rear:F2} m, x{k:F3}; tyre radius {radius:F2} m)");
        }

        // 1 / s, or 1 for a zero scale.
        private static float Inv(float s) => Mathf.Abs(s) < 0.0001f ? 1f : 1f / s;
    }
}
