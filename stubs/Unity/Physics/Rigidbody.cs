// Stand-in for Unity's Rigidbody and ForceMode: plain state, forces change velocity at once, no simulation.
namespace UnityEngine
{
    /// <summary>
    /// ForceMode turns a force into a velocity change, dividing by mass and scaling by the fixed
    /// step as the mode requires; kinematic bodies ignore forces.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private bool m_IsKinematic;
        private Vector3 m_Velocity;

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        private Vector3 Delta(Vector3 v, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return v * (Time.fixedDeltaTime / m_Mass);
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                case ForceMode.Impulse: return v / m_Mass;
                default: return v;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            m_Velocity += Delta(force, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
    }
}
