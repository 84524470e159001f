/*
 * Point light that fades linearly from its start intensity to zero over its duration, then
 * destroys its own GameObject. Init creates the light; without Init the object still
 * self-destructs after the default 0.3 s.
 */
using UnityEngine;

namespace NewDualAxesMod
{
    public class TransientFlashLight : MonoBehaviour
    {
        float m_duration = 0.3f;
        float m_startIntensity = 1.5f;
        Light m_light;
        float m_t;

        public void Init(Color c, float range, float intensity, float duration)
        {
            // The 0.05 s floor keeps the division in Update away from zero.
            m_duration = Mathf.Max(0.05f, duration);
            m_startIntensity = intensity;

            m_light = gameObject.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.color = c;
            m_light.range = range;
            m_light.intensity = intensity;
            m_light.shadows = LightShadows.None;
        }

        void Update()
        {
            m_t += Time.deltaTime;
            if (m_t >= m_duration)
            {
                Destroy(gameObject);
                return;
            }
            if (m_light != null)
                m_light.intensity = m_startIntensity * (1f - m_t / m_duration);
        }
    }
}
