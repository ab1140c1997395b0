/*
 * Keeps, for a fixed number of slots set at construction, the two most recent poses received per
 * slot so callers can blend between them with a fraction t. Each Push moves the slot's latest pose
 * to the "from" end before storing the new one, and Settle collapses the pair.
 */
using UnityEngine;

namespace ValsaVan
{
    /// <summary>Per-slot pair of the previous and latest received pose, interpolated between them.
    /// The first pose pushed for a slot fills both ends.</summary>
    public sealed class PoseTrack
    {
        private readonly Vector3[] _pFrom;
        private readonly Vector3[] _pTo;
        private readonly Quaternion[] _rFrom;
        private readonly Quaternion[] _rTo;
        /// <summary>
        /// Marks slots that have had at least one Push. Until then a slot holds default values, so
        /// it is worth checking Seen(i) before reading a pose.
        /// </summary>
        private readonly bool[] _seen;

        public PoseTrack(int count)
        {
            _pFrom = new Vector3[count];
            _pTo = new Vector3[count];
            _rFrom = new Quaternion[count];
            _rTo = new Quaternion[count];
            _seen = new bool[count];
        }

        public int Count { get { return _seen.Length; } }

        public bool Seen(int i) => _seen[i];

        public void Push(int i, Vector3 position, Quaternion rotation)
        {
            // Shifting starts a new segment. After pushes A then B, t = 0 gives A and t = 1 gives
            // B.
            if (_seen[i])
            {
                _pFrom[i] = _pTo[i];
                _rFrom[i] = _rTo[i];
            }
            else
            {
                _pFrom[i] = position;
                _rFrom[i] = rotation;
                _seen[i] = true;
            }
            _pTo[i] = position;
            _rTo[i] = rotation;
        }

        /// <summary>
        /// Unity's Lerp and Slerp clamp t to 0..1, so values of t outside that range hold at one
        /// end.
        /// </summary>
        public Vector3 Position(int i, float t) => Vector3.Lerp(_pFrom[i], _pTo[i], t);
        public Quaternion Rotation(int i, float t) => Quaternion.Slerp(_rFrom[i], _rTo[i], t);

        public Vector3 PositionFrom(int i) => _pFrom[i];
        public Vector3 PositionTo(int i) => _pTo[i];
        public Quaternion RotationFrom(int i) => _rFrom[i];
        public Quaternion RotationTo(int i) => _rTo[i];

        /// <summary>Collapses every seen slot onto its latest pose.</summary>
        public void Settle()
        {
            // After this, Position(i, t) returns the latest pose for any t until the next Push.
            for (int i = 0; i < _seen.Length; i++)
                if (_seen[i])
                {
                    _pFrom[i] = _pTo[i];
                    _rFrom[i] = _rTo[i];
                }
        }
    }
}
