using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Shared maths: random picks, rounding, angle wrapping, distances on the XZ plane and the
    /// arithmetic operations that modifiers and properties apply.
    /// </summary>
    public static class MathHelper
    {
        /********************************************************************************/
        // Random

        /// <summary>
        /// A float between min and max, both inclusive.
        /// </summary>
        public static float RandomFloat(float min, float max)
        {
            return Random.Range(min, max);
        }

        /// <summary>
        /// A float between -range and range.
        /// </summary>
        public static float RandomFloat(float range)
        {
            return Random.Range(-range, range);
        }

        /// <summary>
        /// An int from min up to max; max itself is only included when incRangeMax is true.
        /// </summary>
        public static int RandomInt(int min, int max, bool incRangeMax = false)
        {
            return Random.Range(min, incRangeMax ? max + 1 : max);
        }

        /// <summary>
        /// True with the given chance, from 0 (never) to 1 (always).
        /// </summary>
        public static bool RandomChance(float chance)
        {
            return Random.value < chance;
        }

        /// <summary>
        /// 1 or -1 with even odds.
        /// </summary>
        public static float RandomSign()
        {
            return Random.value < 0.5f ? -1.0f : 1.0f;
        }

        /// <summary>
        /// Flips the sign of each component independently with even odds.
        /// </summary>
        public static Vector3 RandomSign(Vector3 value)
        {
            return new Vector3(value.x * RandomSign(), value.y * RandomSign(), value.z * RandomSign());
        }

        /// <summary>
        /// Picks each component independently between min and max.
        /// </summary>
        public static Vector3 RandomVector3(Vector3 min, Vector3 max)
        {
            return new Vector3(Random.Range(min.x, max.x), Random.Range(min.y, max.y), Random.Range(min.z, max.z));
        }

        /// <summary>
        /// A unit direction on the XZ plane.
        /// </summary>
        public static Vector3 RandomDirectionXZ()
        {
            float angle = Random.Range(0.0f, Mathf.PI * 2.0f);
            return new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle));
        }

        /// <summary>
        /// A point inside a box of the given full size, centred on center.
        /// </summary>
        public static Vector3 RandomPointInBox(Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            return center + RandomVector3(-half, half);
        }

        /// <summary>
        /// A point in the shell between radiusMin and radiusMax around center.
        /// </summary>
        public static Vector3 RandomPointInSphere(Vector3 center, float radiusMin, float radiusMax)
        {
            return center + RandomDirection() * Random.Range(radiusMin, radiusMax);
        }

        /// <summary>
        /// A point in the shell between the ellipsoids with semi-axes min and max around center.
        /// </summary>
        public static Vector3 RandomPointInEllipsis(Vector3 center, Vector3 min, Vector3 max)
        {
            Vector3 axes = Vector3.Lerp(min, max, Random.value);
            return center + Vector3.Scale(RandomDirection(), axes);
        }

        private static Vector3 RandomDirection()
        {
            float z = Random.Range(-1.0f, 1.0f);
            float angle = Random.Range(0.0f, Mathf.PI * 2.0f);
            float r = Mathf.Sqrt(1.0f - z * z);
            return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
        }

        /********************************************************************************/
        // Rounding and clamping

        /// <summary>
        /// Rounds to the given number of decimal places, for example Round(1.2345f, 2) is 1.23.
        /// </summary>
        public static float Round(float value, int digits = 0)
        {
            return (float)System.Math.Round(value, digits, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Wraps an angle in degrees into 0 to 360, so -90 becomes 270 and 370 becomes 10.
        /// </summary>
        public static float ClampDegree(float degrees)
        {
            degrees %= 360.0f;
            if (degrees < 0.0f)
            {
                degrees += 360.0f;
            }
            return degrees;
        }

        /// <summary>
        /// Same wrap as ClampDegree: any angle in degrees into 0 to 360.
        /// </summary>
        public static float ClampAngle(float degrees)
        {
            return ClampDegree(degrees);
        }

        /// <summary>
        /// Clamps each component into -max to max.
        /// </summary>
        public static Vector3 ClampIndividual(Vector3 value, float max)
        {
            return new Vector3(Mathf.Clamp(value.x, -max, max), Mathf.Clamp(value.y, -max, max), Mathf.Clamp(value.z, -max, max));
        }

        /********************************************************************************/
        // Distances and angles

        public static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        public static float DistanceY(this Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.y - b.y);
        }

        /// <summary>
        /// The length of the path through the points in order.
        /// </summary>
        public static float Distance(this Vector3[] points)
        {
            float length = 0.0f;
            for (int i = 1; i < points.Length; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            return length;
        }

        /// <summary>
        /// True when b is within epsilonXZ of a on the XZ plane and within epsilonY vertically.
        /// </summary>
        public static bool InDistance(this Vector3 a, Vector3 b, float epsilonXZ, float epsilonY)
        {
            return DistanceXZ(a, b) <= epsilonXZ && DistanceY(a, b) <= epsilonY;
        }

        /// <summary>
        /// The normalized direction from one point to another with the height removed.
        /// </summary>
        public static Vector3 DirectionXZ(Vector3 from, Vector3 to)
        {
            Vector3 direction = to - from;
            direction.y = 0.0f;
            return direction.normalized;
        }

        /// <summary>
        /// The angle in degrees (0 to 180) between two vectors flattened onto the XZ plane.
        /// </summary>
        public static float AngleXZ(Vector3 a, Vector3 b)
        {
            a.y = 0.0f;
            b.y = 0.0f;
            return Vector3.Angle(a, b);
        }

        /// <summary>
        /// The angle in degrees from one direction to another around the up axis, from 0 to
        /// 360 going clockwise.
        /// </summary>
        public static float Angle360(Vector3 from, Vector3 to)
        {
            return ClampDegree(Vector3.SignedAngle(from, to, Vector3.up));
        }

        /// <summary>
        /// The point at radius from center on its horizontal plane, at angle in radians.
        /// </summary>
        public static Vector3 ProjectYPlane(Vector3 center, float radius, float angle)
        {
            return new Vector3(center.x + radius * Mathf.Cos(angle), center.y, center.z + radius * Mathf.Sin(angle));
        }

        /// <summary>
        /// How far point lies along start to end, from 0 at start to 1 at end.
        /// </summary>
        public static float GetPercentageAlong(Vector3 start, Vector3 end, Vector3 point)
        {
            Vector3 line = end - start;
            float lengthSqr = line.sqrMagnitude;
            if (lengthSqr <= 0.0f)
            {
                return 0.0f;
            }
            return Mathf.Clamp01(Vector3.Dot(point - start, line) / lengthSqr);
        }

        /// <summary>
        /// Casts from center to the four corners of a box spanned by forward * distanceForward and
        /// right * distanceSides, storing the corners in points (4 long). True if any cast is
        /// blocked.
        /// </summary>
        public static bool BoxRaycast(Vector3 center, Vector3 forward, Vector3 right, float distanceForward, float distanceSides, LayerMask layerMask, ref Vector3[] points)
        {
            Vector3 f = forward * distanceForward;
            Vector3 r = right * distanceSides;
            points[0] = center + f + r;
            points[1] = center + f - r;
            points[2] = center - f - r;
            points[3] = center - f + r;

            for (int i = 0; i < 4; i++)
            {
                if (UnityEngine.Physics.Linecast(center, points[i], layerMask))
                {
                    return true;
                }
            }
            return false;
        }

        /********************************************************************************/
        // Operations

        public static float ApplyFloatOperation(float value, float operand, MathArithmeticOperation operation)
        {
            switch (operation)
            {
                case MathArithmeticOperation.Equal: return operand;
                case MathArithmeticOperation.Add: return value + operand;
                case MathArithmeticOperation.Subtract: return value - operand;
                case MathArithmeticOperation.Multiply: return value * operand;
                case MathArithmeticOperation.Divide: return operand != 0.0f ? value / operand : value;
            }
            return value;
        }

        public static int ApplyIntOperation(int value, int operand, MathArithmeticOperation operation)
        {
            switch (operation)
            {
                case MathArithmeticOperation.Equal: return operand;
                case MathArithmeticOperation.Add: return value + operand;
                case MathArithmeticOperation.Subtract: return value - operand;
                case MathArithmeticOperation.Multiply: return value * operand;
                case MathArithmeticOperation.Divide: return operand != 0 ? value / operand : value;
            }
            return value;
        }

        /// <summary>
        /// Applies the operation component by component.
        /// </summary>
        public static Vector4 ApplyVectorOperation(Vector4 value, Vector4 operand, MathArithmeticOperation operation)
        {
            return new Vector4(
                ApplyFloatOperation(value.x, operand.x, operation),
                ApplyFloatOperation(value.y, operand.y, operation),
                ApplyFloatOperation(value.z, operand.z, operation),
                ApplyFloatOperation(value.w, operand.w, operation));
        }

        /// <summary>
        /// Applies the operation only when value compares to operand as asked, for example
        /// GreaterThan with Equal lowers value to operand.
        /// </summary>
        public static float TryApplyFloatOperation(float value, float operand, MathCompareOperation compare, MathArithmeticOperation operation)
        {
            return Compare(value, operand, compare) ? ApplyFloatOperation(value, operand, operation) : value;
        }

        private static bool Compare(float a, float b, MathCompareOperation compare)
        {
            switch (compare)
            {
                case MathCompareOperation.EqualOrGreaterThan: return a >= b;
                case MathCompareOperation.GreaterThan: return a > b;
                case MathCompareOperation.EqualOrLesserThan: return a <= b;
                case MathCompareOperation.LesserThan: return a < b;
            }
            return a == b;
        }

        /// <summary>
        /// Operation n maps to flag 1 &lt;&lt; n.
        /// </summary>
        public static MathArithmeticOperationFlags ToOperationFlag(MathArithmeticOperation operation)
        {
            return (MathArithmeticOperationFlags)(1 << (int)operation);
        }

        /// <summary>
        /// Precedence when modifiers are sorted: Equal first, then Multiply and Divide, then Add
        /// and Subtract.
        /// </summary>
        public static int ToOperationOrderValue(MathArithmeticOperation operation)
        {
            switch (operation)
            {
                case MathArithmeticOperation.Equal: return 0;
                case MathArithmeticOperation.Multiply:
                case MathArithmeticOperation.Divide: return 1;
            }
            return 2;
        }

        /// <summary>
        /// The operation that undoes another: Multiply and Divide swap; Add and Subtract stay and
        /// are undone by negating the value (GetInverseSign).
        /// </summary>
        public static MathArithmeticOperation GetInverseOperation(MathArithmeticOperation operation)
        {
            switch (operation)
            {
                case MathArithmeticOperation.Multiply: return MathArithmeticOperation.Divide;
                case MathArithmeticOperation.Divide: return MathArithmeticOperation.Multiply;
            }
            return operation;
        }

        /// <summary>
        /// -1 for Add and Subtract, whose values are negated to undo them; 1 otherwise.
        /// </summary>
        public static int GetInverseSign(MathArithmeticOperation operation)
        {
            return operation == MathArithmeticOperation.Add || operation == MathArithmeticOperation.Subtract ? -1 : 1;
        }

        /********************************************************************************/
    }
}
