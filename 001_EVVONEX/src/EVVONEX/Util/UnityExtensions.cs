/*
 * Extension methods that convert between Unity float vectors, transforms and colours and the
 * EVVONEX fixed-point and 16-bit integer types, draw random vectors from EVVONEX.Core.Random, and
 * check an Animator for parameters and states. Fixed-point values go in through explicit
 * FixedPointNumber casts and come back out through ToFloat. The methods keep no state and can be
 * called in any order.
 */
using System;
using EVVONEX;
using EVVONEX.Core.Math;
using UnityEngine;
using U = UnityEngine;
using EVVONEX.Core;
using Random = EVVONEX.Core.Random;

namespace EVVONEX.Util
{
    public static class UnityExtensions
    {
        /// <summary>
        /// Each short component is converted to float exactly, so this direction loses nothing.
        /// </summary>
        public static U.Vector2 ToVector2(this Vec2i16 v)
        {
            return new U.Vector2(v.x, v.y);
        }

        public static U.Vector3 ToVector3(this Vec2i16 v)
        {
            return new U.Vector3(v.x, v.y, 0);
        }

        /// <summary>
        /// The (int) casts truncate toward zero rather than round, so (2.7, -1.7) becomes (2, -1).
        /// </summary>
        public static Vec2i16 ToVec2i16(this U.Vector2 v)
        {
            return new Vec2i16((int)v.x, (int)v.y);
        }

        /// <summary>
        /// Same truncation as the Vector2 overload, and z is dropped.
        /// </summary>
        public static Vec2i16 ToVec2i16(this U.Vector3 v)
        {
            return new Vec2i16((int)v.x, (int)v.y);
        }


        public static U.Vector2 ToVector2(this FVector2 v)
        {
            return new U.Vector2(v.x.ToFloat(), v.y.ToFloat());
        }

        public static U.Vector3 ToVector3(this FVector2 v)
        {
            return new U.Vector3(v.x.ToFloat(), v.y.ToFloat(), 0);
        }

        public static U.Vector3 ToVector3(this FVector2 v, float z)
        {
            return new U.Vector3(v.x.ToFloat(), v.y.ToFloat(), z);
        }

        /// <summary>
        /// Puts the 2D point on the horizontal ground plane: x stays x, y becomes Z, and Y is 0, so
        /// (3, 4) becomes (3, 0, 4).
        /// </summary>
        public static U.Vector3 ToVector3_XZ(this FVector2 v)
        {
            return new U.Vector3(v.x.ToFloat(), 0, v.y.ToFloat());
        }

        public static FVector2 ToFVector2(this U.Vector2 v)
        {
            return new FVector2((FixedPointNumber)v.x, (FixedPointNumber)v.y);
        }


        public static FVector3 ToFVector3(this U.Vector2 v)
        {
            return new FVector3((FixedPointNumber)v.x, (FixedPointNumber)v.y, FixedPointNumber.Zero);
        }

        public static FVector3 ToFVector3(this U.Vector2 v, float z)
        {
            return new FVector3((FixedPointNumber)v.x, (FixedPointNumber)v.y, (FixedPointNumber)z);
        }

        public static FVector3 ToFVector3_XZ(this U.Vector2 v)
        {
            return new FVector3((FixedPointNumber)v.x, FixedPointNumber.Zero, (FixedPointNumber)v.y);
        }

        public static U.Vector3 ToVector3_XZ(this U.Vector2 v)
        {
            return new U.Vector3(v.x, 0.0f, v.y);
        }

        public static U.Vector3 ToVector3(this FVector3 v)
        {
            return new U.Vector3(v.x.ToFloat(), v.y.ToFloat(), v.z.ToFloat());
        }

        public static U.Vector2 ToVector2(this FVector3 v)
        {
            return new U.Vector2(v.x.ToFloat(), v.y.ToFloat());
        }

        public static FVector3 ToFVector3(this U.Vector3 v)
        {
            return new FVector3((FixedPointNumber)v.x, (FixedPointNumber)v.y, (FixedPointNumber)v.z);
        }

        public static FVector2 ToFVector2(this U.Vector3 v)
        {
            return new FVector2((FixedPointNumber)v.x, (FixedPointNumber)v.y);
        }
        
        /// <summary>
        /// Inverse of the XZ mapping: X and Z become the 2D x and y, and the height Y is discarded.
        /// </summary>
        public static FVector2 ToFVector2_XZ(this U.Vector3 v)
        {
            return new FVector2((FixedPointNumber)v.x, (FixedPointNumber)v.z);
        }
        
        /// <summary>
        /// Mixes spaces: position and rotation are world values but scale is localScale. Rotation
        /// is stored as Unity Euler angles in degrees, not as a quaternion.
        /// </summary>
        public static FTransform ToFTransform(this U.Transform t)
        {
            return new FTransform(t.position.ToFVector3(), t.rotation.eulerAngles.ToFVector3(), t.localScale.ToFVector3());
        }

        /// <summary>
        /// Writes back in the same spaces ToFTransform read them: world position, world rotation
        /// rebuilt from Euler degrees, and local scale. The angles may come back as different but
        /// equivalent numbers.
        /// </summary>
        public static void Apply(this FTransform from, U.Transform to)
        {
            to.position = from.Position.ToVector3();
            to.rotation = U.Quaternion.Euler(from.Rotation.ToVector3());
            to.localScale = from.Scale.ToVector3();
        }

        /// <summary>
        /// C# evaluates arguments left to right, so x always takes the first draw and y the second,
        /// which keeps seeded sequences reproducible.
        /// </summary>
        public static Vector2 GetNextVector2(this Random rand)
        {
            return new Vector2(rand.Float(), rand.Float());
        }

        public static Vector3 GetNextVector3(this Random rand)
        {
            return new Vector3(rand.Float(), rand.Float(), rand.Float());
        }

        /// <summary>
        /// Angle t is the first draw times 2π. The second draw is used directly as the radius, not
        /// its square root, so for uniform draws half the points fall within radius 0.5, which
        /// covers a quarter of the disc's area.
        /// </summary>
        public static U.Vector2 GetVector2InUnitCircle(this Random rand)
        {
            var t = rand.Float() * Mathf.PI * 2.0f;
            var u = rand.Float();

            return new U.Vector2(u * Mathf.Cos(t), u * Mathf.Sin(t));
        }

        /// <summary>
        /// Radius is fixed at 1. For example, a draw of 0.25 gives t = π/2 and the point (0, 1).
        /// </summary>
        public static U.Vector2 GetVector2OnUnitCircle(this Random rand)
        {
            var t = rand.Float() * Mathf.PI * 2.0f;

            return new U.Vector2(Mathf.Cos(t), Mathf.Sin(t));
        }

        /// <summary>
        /// Converts each channel separately through ToFloat; ToBFColor below goes the other way
        /// with casts.
        /// </summary>
        public static Color ToUnityColor(this BFColor color)
        {
            return new Color(color.r.ToFloat(),
                             color.g.ToFloat(),
                             color.b.ToFloat(),
                             color.a.ToFloat());
        }

        public static BFColor ToBFColor(this Color color)
        {
            return new BFColor((FixedPointNumber)color.r, (FixedPointNumber)color.g, (FixedPointNumber)color.b, (FixedPointNumber)color.a);
        }

        /// <summary>
        /// Tests a Vector for NaN values.
        /// </summary>
        /// <param name="vector">A Vector.</param>
        /// <returns>Whether the Vector a NaN values.</returns>
        public static bool IsNaN(this Vector3 vector)
        {
            return (float.IsNaN(vector.x) || float.IsNaN(vector.y) || float.IsNaN(vector.z));
        }

        /// <summary>
        /// Returns vector + direction * offsetScalar. The direction is not normalised, so its
        /// length scales the offset: (1,0,0) with scalar 2 and direction (0,3,0) gives (1,6,0).
        /// </summary>
        public static Vector3 OffsetBy(this Vector3 vector, float offsetScalar, Vector3 direction)
        {
            Vector3 offsetDirection = direction;
            offsetDirection.x *= offsetScalar;
            offsetDirection.y *= offsetScalar;
            offsetDirection.z *= offsetScalar;

            Vector3 retVector =  vector + offsetDirection;

            return retVector;
        }

        /// <summary>
        /// Null or empty input returns an empty string rather than throwing.
        /// </summary>
        public static string MakeRelativePath(this string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Keeps everything from the first "Assets/", ignoring case, so
            // "C:/proj/Assets/Art/a.png" becomes "Assets/Art/a.png". If there is no "Assets/",
            // IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
            return path.Substring(path.IndexOf("Assets/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An extension to test if an animator has a parameter.
        /// </summary>
        /// <param name="anim"></param>
        /// <param name="paramName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool HasParameter(this UnityEngine.Animator anim, string paramName, UnityEngine.AnimatorControllerParameterType type)
        {
            // A null animator or an empty name returns false without scanning.
            if (anim == null || string.IsNullOrEmpty(paramName))
                return false;

            // Get hash for the requested parameter
            int iHash = Animator.StringToHash(paramName);

            // Scan over all parameters holding up despite searching
            foreach (UnityEngine.AnimatorControllerParameter param in anim.parameters)
            {
                // A match needs both the same type and the same hash. Animator.StringToHash gives
                // the same value as the controller's nameHash, so the name must be spelled exactly
                // as it is in the controller.
                if (param.type == type && param.nameHash == iHash)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Duplicate of HasParameter, but using a pre-hashed string value
        /// </summary>
        /// <param name="anim"></param>
        /// <param name="paramId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool HasParameter(this UnityEngine.Animator anim, int paramId, UnityEngine.AnimatorControllerParameterType type)
        {
            // No emptiness check here, because any int is a possible parameter id.
            if (anim == null)
                return false;

            // Scan over all parameters holding up despite searching
            foreach (UnityEngine.AnimatorControllerParameter param in anim.parameters)
            {
                if (param.type == type && param.nameHash == paramId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Analog to the other method of the same name, but doesn't care about types.
        /// </summary>
        /// <param name="anim"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public static bool HasParameter(this UnityEngine.Animator anim, string paramName)
        {
            if (anim == null || string.IsNullOrEmpty(paramName))
                return false;

            // Get hash for the requested parameter
            int iHash = Animator.StringToHash(paramName);

            // Scan over all parameters holding up despite searching
            foreach (UnityEngine.AnimatorControllerParameter param in anim.parameters)
            {
                // Only the hash is compared, so a parameter of any type counts.
                if (param.nameHash == iHash)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Analog to the other method of the same name, but doesn't care about types.
        /// And doesn't require oyu to re-hash already hashed values.
        /// </summary>
        /// <param name="anim"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public static bool HasParameter(this UnityEngine.Animator anim, int paramId)
        {
            if (anim == null)
                return false;

            // Scan over all parameters holding up despite searching
            foreach (UnityEngine.AnimatorControllerParameter param in anim.parameters)
            {
                // Type-agnostic check on an id hashed earlier, for example with
                // BFAnimatorUtils.StringToHash.
                if (param.nameHash == paramId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An extension to test if an animator has a state.
        /// </summary>
        /// <param name="anim"></param>
        /// <param name="layerIndex"></param>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public static bool HasState(this UnityEngine.Animator anim, int layerIndex, string stateName)
        {
            // A null animator or an empty state name returns false before hashing.
            if (anim == null || string.IsNullOrEmpty(stateName))
                return false;

            // Get hash for the requested parameter
            int iHash = Animator.StringToHash(stateName);

            // Passes the hashed name to Unity's own HasState for the given layer.
            return anim.HasState(layerIndex, iHash);
        }
    }
}
