// Stand-in for Projectile Factory (MagicPigGames.ProjectileFactory.ProjectileUtilities): the ballistic
// aim solve for a projectile launched at a fixed speed under gravity.
using UnityEngine;

namespace MagicPigGames.ProjectileFactory
{
    public static class ProjectileUtilities
    {
        // Unity's default Physics.gravity is (0, -9.81, 0); the engine stand-in has no gravity setting.
        private const float Gravity = 9.81f;

        // Unit launch direction from origin that hits target at this muzzle speed, on the lower (flatter)
        // of the two arcs; straight above or below, the straight line. Out of range there is no solution: zero.
        public static Vector3 DirectionRequiredToHitTarget(Vector3 origin, Vector3 target, float speed)
        {
            Vector3 delta = target - origin;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            float x = flat.magnitude, y = delta.y;
            float g = Gravity;
            float v2 = speed * speed;
            float disc = v2 * v2 - g * (g * x * x + 2f * y * v2);
            if (speed <= 0f || disc < 0f) return Vector3.zero;
            if (x < 1e-4f) return delta.normalized;
            // tan(angle) = (v^2 - sqrt(v^4 - g(g x^2 + 2 y v^2))) / (g x)
            float angle = Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * x));
            return flat / x * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }
    }
}
