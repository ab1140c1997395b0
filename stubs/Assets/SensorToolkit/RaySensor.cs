// Stand-in for SensorToolkit 2 (Micosmo.SensorToolkit): a ray sensor that, when pulsed, casts its ray
// through the engine's physics and reports the first hit on its obstruction layers.
using UnityEngine;

namespace Micosmo.SensorToolkit
{
    public class PulseRoutine
    {
        // Only manual pulsing is modelled: the sensor casts when PulseAll is called.
        public enum Modes
        {
            Manual = 0,
        }
    }

    public struct RayHit
    {
        public Vector3 Point;
    }

    public abstract class Sensor : MonoBehaviour
    {
        public PulseRoutine.Modes PulseMode { get; set; }

        public void PulseAll() => Pulse();

        protected abstract void Pulse();
    }

    public class RaySensor : Sensor
    {
        public enum CastShapeType
        {
            Ray = 0,
        }

        private RayHit m_Obstruction;

        public CastShapeType Shape { get; set; }
        // False: Direction is in the sensor's local space.
        public bool WorldSpace { get; set; }
        public Vector3 Direction { get; set; } = Vector3.forward;
        public float Length { get; set; } = 1f;
        public bool IgnoreTriggerColliders { get; set; }
        // Detected objects are not reported to anyone; the layers are kept for completeness of the setup.
        public LayerMask DetectsOnLayers { get; set; }
        public LayerMask ObstructedByLayers { get; set; }

        public bool IsObstructed { get; private set; }

        public RayHit GetObstructionRayHit() => m_Obstruction;

        protected override void Pulse()
        {
            Transform t = transform;
            Vector3 dir = (WorldSpace ? Direction : t.rotation * Direction).normalized;
            IsObstructed = Physics.Raycast(t.position, dir, out RaycastHit hit, Length, ObstructedByLayers);
            m_Obstruction = IsObstructed ? new RayHit { Point = hit.point } : default;
        }
    }
}
