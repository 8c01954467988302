/*
 * Computes the hanging shape of a chain between two moving ends and keeps it in Points for callers
 * to read. Step sizes the point count from the distance between the ends and optionally starts
 * from the previous shape. It then pulls the interior points toward a parabolic sag, smooths them,
 * clamps them above a floor and pushes them out of colliders, spreading the costly pushes over
 * several calls. A hidden sphere collider made in the constructor lends its shape to the
 * penetration queries, and Dispose destroys its GameObject. Reset lays a straight line without any
 * collision pass.
 */
using UnityEngine;

namespace FateBound
{
    // 锁链形状的纯几何求解（见「物理链条」说明）：
    // 在两端连线上铺一串点 → 松弛成柔顺的下垂曲线 → 最后一步把所有点推出障碍物。
    // 推出障碍物跑在最后，所以交出去的每个点都刚被推出来过。
    internal class PhysicsChain
    {
        // 深埋自救那条长射线从多高的地方往下找表面(米)
        private const float BuryProbeHeight = 50f;

        private readonly float spacing;
        private readonly float thickness;
        private readonly int maxPoints;
        private readonly float slack;
        private readonly float follow;     // 每一步朝下垂曲线靠拢的比例（按每秒 60 步折算）
        private readonly float smoothing;  // 每个点往相邻两点中点收拢的比例
        private readonly float maxSag;
        private readonly GameObject probeObject;
        private readonly SphereCollider probe;
        private readonly Collider[] overlap = new Collider[8];
        /// <summary>
        /// Picks which slice of interior points gets the unconditional push-out in the current
        /// Collide call; it advances by one each call and wraps at slices.
        /// </summary>
        private int slicePhase;

        public Vector3[] Points { get; private set; } = new Vector3[0];
        public int Count { get { return Points.Length; } }

        public PhysicsChain(float spacing, float thickness, int maxPoints, float slack, float follow, float smoothing, float maxSag)
        {
            this.spacing = Mathf.Max(0.05f, spacing);
            // 厚度硬性钳在 0.4 米以内；下垂 0 或超过 2 米都按 2 米算。
            this.thickness = Mathf.Clamp(thickness, 0f, 0.4f);
            this.maxPoints = Mathf.Max(2, maxPoints);
            this.slack = Mathf.Max(0f, slack);
            this.follow = Mathf.Clamp01(follow);
            this.smoothing = Mathf.Clamp01(smoothing);
            this.maxSag = maxSag <= 0f || maxSag > 2f ? 2f : maxSag;
            probeObject = new GameObject("FateBound_ChainProbe");
            probe = probeObject.AddComponent<SphereCollider>();
            probe.radius = this.thickness;
            // Kept disabled; it only supplies the sphere shape and radius that PushOut hands to
            // Physics.ComputePenetration, and PushOut skips it if a query returns it.
            probe.enabled = false;
        }

        // 从两端之间的直线重新开始。
        public void Reset(Vector3 from, Vector3 to)
        {
            Resize(PointCount(from, to), false);
            LayStraight(from, to);
        }

        public void Step(Vector3 from, Vector3 to, float dt, int slices, bool far)
        {
            int n = PointCount(from, to);
            // 链条记忆：以上一步的形态为起点；关掉则每一步都从直线开始。
            bool memory = Plugin.ChainMemory == null || Plugin.ChainMemory.Value;
            // A null setting counts as memory on. With no earlier shape (fewer than two points),
            // the chain starts straight either way.
            if (!memory || Points.Length < 2)
            {
                Resize(n, false);
                LayStraight(from, to);
            }
            else
            {
                Resize(n, true);
            }
            Vector3[] p = Points;
            // The ends are pinned to the current positions every step, whatever a resample or the
            // old shape left there.
            p[0] = from;
            p[n - 1] = to;

            // 多余长度带来约 √(3·距离·多余长度/8) 的下垂；多余长度最多 0.25 米。
            float dist = Vector3.Distance(from, to);
            float extra = Mathf.Min(slack * dist, 0.25f);
            // Example: ends 4 m apart with slack 0.05 give extra 0.2 and sag √0.3 ≈ 0.55 m; at 10
            // m the extra caps at 0.25, so sag ≈ 0.97 m.
            float sag = Mathf.Sqrt(3f * dist * extra / 8f);
            // Turns the per-60th-second rate into a per-step blend so frame rate does not change
            // the speed: follow 0.2 gives k 0.2 at dt 1/60 and 0.36 at dt 1/30; dt above 0.5 s
            // counts as 0.5.
            float k = 1f - Mathf.Pow(1f - follow, Mathf.Clamp(dt, 0f, 0.5f) * 60f);
            for (int i = 1; i < n - 1; i++)
            {
                float t = (float)i / (n - 1);
                // 4t(1−t) is 0 at the ends and 1 at the middle, so the midpoint of the target
                // curve hangs exactly sag below the straight line.
                Vector3 hang = Vector3.Lerp(from, to, t) + Vector3.down * (sag * 4f * t * (1f - t));
                p[i] = Vector3.Lerp(p[i], hang, k);
            }
            // Runs in place from the first end, so each point averages with a neighbour already
            // smoothed in this pass.
            for (int i = 1; i < n - 1; i++) p[i] = Vector3.Lerp(p[i], (p[i - 1] + p[i + 1]) * 0.5f, smoothing);

            // 最大下垂：链节最多低于两人中较低的那个 maxSag 米。
            float floor = Mathf.Min(from.y, to.y) - maxSag;
            for (int i = 1; i < n - 1; i++) if (p[i].y < floor) p[i].y = floor;

            Collide(p, slices, far);
        }

        public void Dispose()
        {
            if (probeObject != null) Object.Destroy(probeObject);
        }

        // 链节数跟着距离走，相邻链节保持在链环间距左右；到上限之后才拉伸间距。
        private int PointCount(Vector3 from, Vector3 to)
        {
            // Example: ends 3 m apart with spacing 0.5 give 7 points; ends at the same spot still
            // give 2, the minimum.
            return Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / spacing) + 1, 2, maxPoints);
        }

        private void LayStraight(Vector3 from, Vector3 to)
        {
            for (int i = 0; i < Points.Length; i++) Points[i] = Vector3.Lerp(from, to, (float)i / (Points.Length - 1));
        }

        // 换链节数时按比例重采样旧形态，记忆不丢。
        private void Resize(int n, bool keepShape)
        {
            // A matching length keeps the array and its contents even when keepShape is false; the
            // callers then lay or pin the points themselves.
            if (Points.Length == n) return;
            Vector3[] old = Points;
            Points = new Vector3[n];
            if (!keepShape || old.Length < 2) return;
            for (int i = 0; i < n; i++)
            {
                // Maps new index i onto the old chain's parameter: going from 5 points to 3, i=1
                // reads old[2], and i=2 lands on j=3 with weight 1, which is old[4].
                float f = (float)i / (n - 1) * (old.Length - 1);
                int j = Mathf.Min((int)f, old.Length - 2);
                Points[i] = Vector3.Lerp(old[j], old[j + 1], f - j);
            }
        }

        // 碰撞分摊：每一步只给轮到的那部分链节做贴墙推出。
        // 远链（far）跳过渲染点兜底推出和深埋自救。
        private void Collide(Vector3[] p, int slices, bool far)
        {
            slices = Mathf.Max(1, slices);
            slicePhase = (slicePhase + 1) % slices;
            for (int i = 1; i < p.Length - 1; i++)
            {
                // With slices 3, each interior point gets the unconditional push every third call;
                // in between, near links only push when a sphere of the chain's thickness already
                // overlaps something.
                if (i % slices == slicePhase) PushOut(ref p[i]);
                else if (!far && Physics.CheckSphere(p[i], thickness, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) PushOut(ref p[i]);
                // Checked after any push: a point whose half-thickness sphere still overlaps
                // geometry is moved onto the surface found from above.
                if (!far && Physics.CheckSphere(p[i], thickness * 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) Unbury(ref p[i]);
            }
        }

        private void PushOut(ref Vector3 point)
        {
            // Up to eight colliders per call go into the shared overlap buffer; each push starts
            // from the point as moved by the previous one.
            int hits = Physics.OverlapSphereNonAlloc(point, thickness, overlap, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < hits; h++)
            {
                Collider c = overlap[h];
                if (c == null || c == probe) continue;
                Vector3 dir;
                float depth;
                if (Physics.ComputePenetration(probe, point, Quaternion.identity, c, c.transform.position, c.transform.rotation, out dir, out depth))
                    point += dir * depth;
            }
        }

        // 推完还埋在几何体里的点：从上方打一条长射线，落到表面上方。
        private void Unbury(ref Vector3 point)
        {
            RaycastHit hit;
            // The ray starts 50 m above the point and ends at it, so it finds the first surface
            // going down; with no hit, the point stays put.
            if (Physics.Raycast(point + Vector3.up * BuryProbeHeight, Vector3.down, out hit, BuryProbeHeight, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                point = hit.point + Vector3.up * thickness;
        }
    }
}
