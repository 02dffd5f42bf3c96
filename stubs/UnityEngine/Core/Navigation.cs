// Stand-ins for UnityEngine.AI and Unity.AI.Navigation: a NavMeshSurface whose BuildNavMesh
// records the collider boxes under it as its data (no path finding is rebuilt), and the agent.
using System.Runtime.CompilerServices;

namespace UnityEngine.AI
{
    public class NavMeshData : Object
    {
        public NavMeshData() : base() { }

        public NavMeshData(IntPtr ptr) : base(ptr) { }

        public Bounds sourceBounds { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        public NavMeshAgent() : base() { }

        public NavMeshAgent(IntPtr ptr) : base(ptr) { }

        public float speed { get; set; } = 3.5f;

        public bool isStopped { get; set; }

        public Vector3 destination { get; set; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshSurface() : base() { }

        public NavMeshSurface(IntPtr ptr) : base(ptr) { }

        public NavMeshData navMeshData { get; set; }

        public int layerMask = -1;

        // Patched by the plugin (NavMeshPatch.cs): one method, no overloads.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildNavMesh()
        {
            var data = new NavMeshData { name = gameObject.name + " NavMesh" };
            bool any = false;
            var b = new Bounds(transform.position, Vector3.zero);
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
            }
            data.sourceBounds = b;
            navMeshData = data;
        }
    }
}
