/*
 * Static helpers and extension methods for a Unity game: ray, line, plane and frustum geometry,
 * color and bit-flag tests, transform searches, terrain sampling, mesh tangents,
 * spherical-harmonic packing for shaders, debug line drawing, random scatter offsets and
 * reflection-based deep copies. Most members stand alone, but a few pieces are shared. Epsilon
 * serves FromToRotation, Enum32ToInt backs the generic flag tests, and the two scatter constants
 * feed CalculateScatterRadius. ShouldSkipDeepCopy is consulted by both CloneRecursive overloads
 * and by the in-place DeepCopy. Several helpers read game singletons such as GameLogic.instance,
 * FeedbackPrototype.instance, TerrainManager and ServerRandom, so those must exist before these
 * helpers are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Reflection;

using Kite;

using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Profiling;

public static class Utils
{
    /// <summary>
    /// Used only by FromToRotation: against the unsquared quaternion length there, and against a
    /// cross product's squared magnitude when choosing a fallback axis.
    /// </summary>
    const float Epsilon = 0.000001f;

    /// Gets the distance between a point
    /// and the nearest point along the ray.
    public static float DistanceToPoint(this UnityEngine.Ray ray, Vector3 point)
    {
        // The cross product's length is |direction|·|offset|·sinθ, which is the perpendicular
        // distance because a Ray keeps its direction normalized. It measures to the infinite line,
        // so origin (0,0,0), direction (1,0,0) and point (-5,3,0) give 3 even though the point
        // lies behind the origin.
        return Vector3.Cross(ray.direction, point - ray.origin).magnitude;
    }

    /// Gets the distance between a point
    /// and the nearest point along the line.
    public static float LineDistanceToPoint(Vector3 p1, Vector3 p2, Vector3 point)
    {
        Vector3 direction = p2 - p1;
        // Normalizing makes the cross product's length the distance to the infinite line through
        // p1 and p2, not to the segment between them. For example, p1=(0,0,0), p2=(2,0,0) and
        // point (1,4,0) give 4. When p1 equals p2, normalized returns zero and the result is 0.
        return Vector3.Cross(direction.normalized, point - p1).magnitude;
    }

    /// Returns the signed distance of Point to the Plane, if there is
    /// no scale applied to the plane
    ///
    /// scalar=<N,p>+p0
    public static float Dot(Vector3 point, Plane plane)
    {
        // Positive on the side the normal points toward. For the plane y=2 with normal (0,1,0),
        // distance is -2, so the point (0,5,0) gives 5 - 2 = 3.
        return point.x * plane.normal.x
                + point.y * plane.normal.y
                + point.z * plane.normal.z
                + plane.distance;
    }

    /// Get Children with name
    public static List<Transform> FindChildren(Transform parent, string childName)
    {
        List<Transform> allChildren = new List<Transform>();

        // Enumerating a Transform visits only its direct children, so grandchildren are never
        // tested. The match is a culture-sensitive prefix test, and an empty childName matches
        // every child.
        foreach (Transform child in parent.transform)
        {
            if (child.name.StartsWith(childName))
            {
                allChildren.Add(child);
            }
        }

        return allChildren;
    }

    //Me being lazy but Unity doesnt provide casting for Int32
    [StructLayout(LayoutKind.Explicit)]
    private struct EnumUnion32<T> where T : struct
    {
        [FieldOffset(0)]
        public T Enum;
        [FieldOffset(0)]
        public Int32 Int;
    }

    /// <summary>
    /// Reinterprets the storage of a local Int32 as T and writes e into it, so the Int32 reads back
    /// e's raw bits; for an int-backed enum that is its numeric value.
    /// </summary>
    private static Int32 Enum32ToInt<T>(T e) where T : struct
    {
        // The runtime loads no generic type with explicit layout, so the same overlay is made on an Int32.
        Int32 union = 0;
        // Because union starts at zero, an enum backed by byte or short overwrites only the low
        // bytes, so on little-endian targets the returned value equals the enum's number.
        System.Runtime.CompilerServices.Unsafe.As<Int32, T>(ref union) = e;
        return union;
    }

    /// Get the color in a hexadecimal representation
    public static string GetHexString(this Color color)
    {
        string r, g, b;
        // Each channel is scaled by 255 and truncated, not rounded, and alpha is dropped. Color(1,
        // 0.5, 0) gives 255, 127 and 0, so the result is "#ff7f00". A channel above 1 can yield
        // three digits (1.5 gives "17e"), and a negative one yields eight digits.
        r = ((int)(color.r * 255)).ToString("x2");
        g = ((int)(color.g * 255)).ToString("x2");
        b = ((int)(color.b * 255)).ToString("x2");
        return ("#" + r + g + b);
    }

    /// Compares two colors for approximate equality
    public static bool Approximately(this Color color, Color other)
    {
        // All four channels, alpha included, must pass Mathf.Approximately, whose tolerance scales
        // with the values compared.
        return Mathf.Approximately(color.r, other.r) &&
            Mathf.Approximately(color.g, other.g) &&
            Mathf.Approximately(color.b, other.b) &&
            Mathf.Approximately(color.a, other.a);
    }

    /// Compares two vectors for approximate equality
    public static bool Approximately(this Vector3 vector, Vector3 other)
    {
        // Comparing the squared difference length with zero leaves only Mathf.Approximately's tiny
        // floor as tolerance; the three-argument overload takes an explicit tolerance.
        return Mathf.Approximately((vector - other).sqrMagnitude, 0.0f);
    }

    public static Vector3 ToIntVector(this Vector3 vect)
    {
        // Floor rounds toward negative infinity, so (-0.5, 1.7, 2) becomes (-1, 1, 2) rather than
        // (0, 1, 2), and the result stays a float vector.
        return new Vector3(Mathf.Floor(vect.x), Mathf.Floor(vect.y), Mathf.Floor(vect.z));
    }

    public static int HashInt(this Vector3 vect)
    {
        // Each component is truncated toward zero, then x, y and z are weighted 20, 400 and 8000.
        // For example, (1,2,3) gives 20 + 800 + 24000 = 24820. Components are not range-limited,
        // so (20,0,0) and (0,1,0) both give 400.
        return (int)vect.x * 20 + (int)vect.y * 20 * 20 + (int)vect.z * 20 * 20 * 20;
    }

    private static T IntToEnum32<T>(Int32 value) where T : struct
    {
        return System.Runtime.CompilerServices.Unsafe.As<Int32, T>(ref value);
    }

    /// Takes a generic type T, and checks if a flag is within the
    /// mix of flags using bit operations, and returns true if it
    /// exists
    public static bool HasFlag<T>(this T value, T flags) where T : struct
    {
        Int32 valueInt = Enum32ToInt(value);
        Int32 flagsInt = Enum32ToInt(flags);

        // Every bit of flags must be set in value. A value of 0b0110 with flags 0b0010 gives
        // 0b0010 == flags, so the result is true. With flags 0b1010 it gives 0b0010, so the result
        // is false. A flags of 0 always yields true.
        return (valueInt & flagsInt) == flagsInt;
    }

    /// Takes a generic type T, and checks if ANY flag is within the
    /// mix of flags using bit operations, and returns true if it
    /// exists
    public static bool HasAnyFlag<T>(this T value, T flags) where T : struct
    {
        Int32 valueInt = Enum32ToInt(value);
        Int32 flagsInt = Enum32ToInt(flags);

        // At least one shared bit is enough: 0b0110 and 0b1010 share 0b0010, so the result is
        // true. A flags of 0 always yields false.
        return (valueInt & flagsInt) != 0;
    }

    public static bool HasFlag(this BlockMap.EBlockFlag value, BlockMap.EBlockFlag flag)
    {
        // Uses the enum's own bitwise operators, so no reinterpretation is involved. As with the
        // generic version, all bits of flag must be present.
        return (value & flag) == flag;
    }

    /// Checks if ANY flag is within the mix of block flags using
    /// bit operations, and returns true if it exists
    public static bool HasAnyFlag(this BlockMap.EBlockFlag value, BlockMap.EBlockFlag flag)
    {
        return (value & flag) != 0;
    }

    /// <summary>
    /// Holds a struct value inside a class instance, so every holder of the reference reads and
    /// writes the same value field. The implicit conversion hands back a copy of that value
    /// wherever a T is expected.
    /// </summary>
    internal class Container<T> where T : struct
    {
        internal T value;
        internal Container(T value) { this.value = value; }

        public static implicit operator T(Container<T> c)
        {
            return c.value;
        }
    }

    internal static void Swap<T>(ref T a, ref T b)
    {
        var temp = b;
        b = a;
        a = temp;
    }

    internal static void Sort<T>(ref T a, ref T b) where T : IComparable<T>
    {
        // Afterward a is not greater than b under CompareTo, and equal values stay where they
        // were. With a=5 and b=3 the values are swapped to 3 and 5. For reference types, a must
        // not be null because its CompareTo is called.
        if (a.CompareTo(b) > 0)
        {
            Swap(ref a, ref b);
        }
    }

    internal struct Coordinates
    {
        internal int x;
        internal int y;
    }

    public static bool Color32sAreEqual(Color32 lhs, Color32 rhs)
    {
        // An exact byte-for-byte match on all four channels, unlike the tolerance-based
        // Approximately for Color.
        return (lhs.a == rhs.a && lhs.b == rhs.b && lhs.g == rhs.g && lhs.r == rhs.r);
    }

    public static void Fill<T>(this T[] arr, T value)
    {
        // For a reference-type T, every slot receives the same reference, not separate copies.
        for (int i = 0; i < arr.Length; i++)
        {
            arr[i] = value;
        }
    }

    /// <summary>
    /// In an unchecked context the int version wraps silently: 50000 squared exceeds int.MaxValue
    /// and comes back as -1794967296.
    /// </summary>
    public static int Sqr(int a) { return a * a; }
    public static float Sqr(this float a) { return a * a; }

    // The function will find the highest parent component from the given gameObject.
    internal static T FindComponentInHierarchyUp<T>(GameObject current)
    {
        // Walks from current up through its ancestors and returns the first T found, which is the
        // nearest one. When the chain holds none, the last GetComponent result is returned, and it
        // compares equal to null.
        T monoBehaviorComponent = current.GetComponent<T>();
        // The result is cast to UnityEngine.Object so that a missing component compares as null
        // through UnityEngine.Object's equality.
        while ((object)monoBehaviorComponent as UnityEngine.Object == null && current != null)
        {
            monoBehaviorComponent = current.GetComponent<T>();
            // Moving to the parent, or to null after the root, stops the loop once the root has
            // been checked without a match.
            current = current.transform.parent == null ? null : current.transform.parent.gameObject;
        }
        return monoBehaviorComponent;
    }

    // The function is handy when input object is a child, and the function will
    // search for target object as a parent.
    public static bool FindParent(GameObject child, GameObject parent)
    {
        while (child != null)
        {
            // True when parent is the child itself or any of its ancestors; a null child returns
            // false immediately.
            if (parent == child)
            {
                return true;
            }
            child = child.transform.parent == null ? null : child.transform.parent.gameObject;
        }
        return false;
    }

    // The function is various to find the highest grand parent of a game objects.
    public static GameObject FindTopParent(GameObject child)
    {
        // Climbs until a transform has no parent and returns that root. A root passed in comes
        // back unchanged, and null stays null.
        while (child != null)
        {
            if (child.transform.parent == null)
            {
                break;
            }
            child = child.transform.parent.gameObject;
        }
        return child;
    }

    // It is useful to get an array of target scripts, and search them all scenes,
    // including root gameobjects and their children. It requires to import "using System.Collections.Generic" and
    // "using UnityEngine.SceneManagement".
    public static List<T> FindAllObjectsOfTypeInScenes<T>()
    {
        List<T> _components = new List<T>();
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            // Only scenes that have finished loading are searched; scenes still loading are
            // skipped.
            if (scene.isLoaded)
            {
                foreach (GameObject _gameObject in scene.GetRootGameObjects())
                {
                    // Passing true includes components on inactive objects, and each root
                    // contributes its own components and those of all its descendants.
                    _components.AddRange(_gameObject.GetComponentsInChildren<T>(true));
                }
            }
        }
        return _components;
    }

    public static float GetRawTerrainHeight(Vector3 pos)
    {
        if (Terrain.activeTerrain)
        {
            // SampleHeight is relative to the terrain's origin, so adding the terrain's y gives a
            // world height. With no active terrain, the input y is returned unchanged.
            return Terrain.activeTerrain.SampleHeight(pos) + Terrain.activeTerrain.transform.position.y;
        }

        return pos.y;
    }

    // Returns normal at world position in Terrain
    internal static Vector3 GetTerrainNormal(Vec2 pos)
    {
        // Subtracting the terrain position and dividing by mapWidth turns the position into the
        // 0-to-1 coordinates GetInterpolatedNormal expects. A terrain at the origin with mapWidth
        // 1000 and pos (250, 750) samples at (0.25, 0.75). The same width scales both axes, and an
        // active terrain must exist because none is checked for.
        Vec2 pos2 = (pos - (Vec2)Terrain.activeTerrain.GetPosition()) / (float)MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;
        return Terrain.activeTerrain.terrainData.GetInterpolatedNormal(pos2.x, pos2.z);
    }

    // Returns the numer of roots,
    // NaN for no roots, or if a * c == 0
    internal static int SolveQuadratic(float a, float b, float c, out float x1, out float x2)
    {
        // With a equal to 0 the equation is linear, bx + c = 0.
        if (a == 0.0f)
        {
            if (b == 0.0f)
            {
                // no roots: either c && a == 0, or bx == 0 and x cannot be found
                x1 = float.NaN; x2 = float.NaN;
                return 0; // no roots or all x roots.
            }
            // The single linear root: b=2 and c=-4 give x1 = 2.
            x1 = -c / b; x2 = float.NaN;
            return 1;
        }

        // Discriminant b² − 4ac. For a=1, b=-3, c=2 it is 9 − 8 = 1, which goes to the two-root
        // branch.
        float discriminant = Sqr(b) - 4.0f * a * c;
        if (discriminant < 0.0f) // also fail nan
        {
            // no roots
            x1 = float.NaN; x2 = float.NaN;
            return 0;
        }

        // An exact zero test, so a discriminant that rounding leaves slightly positive goes to the
        // two-root branch with nearly equal roots.
        if (discriminant == 0.0f)
        {
            // one root
            x1 = -b / (2.0f * a); x2 = float.NaN;
            return 1;
        }

        // two roots
        x1 = (-b + Mathf.Sqrt(discriminant)) / (2.0f * a);
        // Continuing a=1, b=-3, c=2: x1 = (3+1)/2 = 2 and x2 = (3−1)/2 = 1. x1 is the larger root
        // when a > 0 and the smaller when a < 0.
        x2 = (-b - Mathf.Sqrt(discriminant)) / (2.0f * a);
        return 2;
    }

    // https://forum.unity.com/threads/tangent-calculation-needed.344241/
    internal static void CalculateMeshTangents(Mesh mesh)
    {
        int[] triangles = mesh.triangles;
        Vector3[] vertices = mesh.vertices;
        Vector2[] uv = mesh.uv;
        Vector3[] normals = mesh.normals;

        // This is the index count, three per triangle, which is why the loop below steps by 3. The
        // uv and normals arrays need one entry per vertex.
        int triangleCount = triangles.Length;
        int vertexCount = vertices.Length;

        Vector3[] tan1 = new Vector3[vertexCount];
        Vector3[] tan2 = new Vector3[vertexCount];

        Vector4[] tangents = new Vector4[vertexCount];

        for (long a = 0; a < triangleCount; a += 3)
        {
            long i1 = triangles[a + 0];
            long i2 = triangles[a + 1];
            long i3 = triangles[a + 2];

            Vector3 v1 = vertices[i1];
            Vector3 v2 = vertices[i2];
            Vector3 v3 = vertices[i3];

            Vector2 w1 = uv[i1];
            Vector2 w2 = uv[i2];
            Vector2 w3 = uv[i3];

            float x1 = v2.x - v1.x;
            float x2 = v3.x - v1.x;
            float y1 = v2.y - v1.y;
            float y2 = v3.y - v1.y;
            float z1 = v2.z - v1.z;
            float z2 = v3.z - v1.z;

            float s1 = w2.x - w1.x;
            float s2 = w3.x - w1.x;
            float t1 = w2.y - w1.y;
            float t2 = w3.y - w1.y;

            // The inverse of the triangle's signed doubled area in UV space. If a triangle's UVs
            // are collinear, the denominator is 0, r becomes infinite, and the sums for its three
            // vertices pick up infinite or NaN components.
            float r = 1.0f / (s1 * t2 - s2 * t1);

            // Solving the 2×2 UV system gives sdir, the object-space direction in which U grows,
            // and tdir, the direction in which V grows.
            Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
            Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);

            // Each vertex sums the directions from every triangle that uses it. Nothing is
            // normalized until the second loop.
            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;

            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;
        }

        for (long a = 0; a < vertexCount; ++a)
        {
            Vector3 n = normals[a];
            Vector3 t = tan1[a];

            // OrthoNormalize normalizes n and then makes t unit length and perpendicular to n,
            // removing the part of the summed tangent that lies along the normal.
            Vector3.OrthoNormalize(ref n, ref t);
            tangents[a].x = t.x;
            tangents[a].y = t.y;
            tangents[a].z = t.z;

            // Handedness: w is -1 when cross(n, t) points away from the summed V direction, as
            // with mirrored UVs. The bitangent is then recovered as cross(n, t)·w.
            tangents[a].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[a]) < 0.0f) ? -1.0f : 1.0f;
        }

        // Replaces the mesh's tangents, one per vertex, in vertex order.
        mesh.tangents = tangents;
    }
    //------------------------------------------------
    internal static int GetPowerOfTwoRoundingDown(int v)
    {
        // The shifts copy the highest set bit into every lower bit, so 100 (0b1100100) becomes 127
        // (0b1111111).
        v |= (v >> 1);
        v |= (v >> 2);
        v |= (v >> 4);
        v |= (v >> 8);
        v |= (v >> 16);
        // XOR with v>>1 clears everything below the top bit: 127 ^ 63 = 64. Exact powers of two
        // map to themselves, and 0 returns 0.
        v ^= (v >> 1);
        return v;
    }

    public static Quaternion Pow(this Quaternion q, float power) {
        Vector3 axis;
        float angle;
        q.ToAngleAxis(out angle, out axis);
        // Scales the angle about the same axis. 90° about up with power 0.5 becomes 45° about up.
        // The angle is used as ToAngleAxis reports it, so a rotation reported as 270° halves to
        // 135°.
        return Quaternion.AngleAxis(angle * power, axis);
    }

    public static Vector4 ToVector4(this Quaternion q) {
        return new Vector4(q.x, q.y, q.z, q.w);
    }

    public static Quaternion FromToRotation(Vector3 v1, Vector3 v2) {
        Vector3 axis = Vector3.Cross(v1, v2);
        // cross(v1, v2) equals |v1||v2|·sinθ along the axis, and this w equals |v1||v2|(1+cosθ).
        // These are proportional to sin(θ/2) and cos(θ/2), so normalizing yields the half-angle
        // quaternion without trigonometry. For v1=(1,0,0) and v2=(0,1,0), the axis is (0,0,1) and
        // w is 1, so the length is √2 and the result is (0,0,0.707,0.707), a 90° turn about z.
        float angle = Mathf.Sqrt(v1.sqrMagnitude * v2.sqrMagnitude) + Vector3.Dot(v1, v2);
        float length = Mathf.Sqrt(Sqr(axis.x) + Sqr(axis.y) + Sqr(axis.z) + Sqr(angle));

        // The length is near zero when the vectors point in opposite directions or one of them is
        // zero. A 180° turn about any perpendicular axis then works: the cross with left is tried
        // first, and up is used when v1 is parallel to left. For v1=(1,0,0), the cross with left
        // is zero, so the turn is about (0,0,1).
        if (length < Epsilon) {
            axis = Vector3.Cross(v1, Vector3.left);
            if (axis.sqrMagnitude < Epsilon) {
                axis = Vector3.Cross(v1, Vector3.up);
            }
            return Quaternion.AngleAxis(180, axis);
        }

        float oneOverLength = 1.0f / length;
        return new Quaternion(axis.x * oneOverLength, axis.y * oneOverLength,
                              axis.z * oneOverLength, angle * oneOverLength);
    }

    public static float GetDuration(this AnimationCurve c) {
        if (c.length == 0) {
            return 0f;
        }
        // An AnimationCurve keeps its keys ordered by time, so the last key's time is the end
        // time; an empty curve returns 0.
        return c.keys[c.length - 1].time;
    }

    public static bool ClosestPointsOnTwoLines(out Vector3 closestPointLine1, out Vector3 closestPointLine2, Vector3 linePoint1, Vector3 lineVec1, Vector3 linePoint2, Vector3 lineVec2) {
        closestPointLine1 = Vector3.zero;
        closestPointLine2 = Vector3.zero;

        float a = Vector3.Dot(lineVec1, lineVec1);
        float b = Vector3.Dot(lineVec1, lineVec2);
        float e = Vector3.Dot(lineVec2, lineVec2);

        // d is zero when the directions are parallel or one of them is zero. Both outputs then
        // stay at zero and false is returned. The directions need not be normalized, and both
        // lines are infinite, not segments.
        float d = a * e - b * b;

        //lines are not parallel
        if (d != 0.0f) {
            Vector3 r = linePoint1 - linePoint2;
            float c = Vector3.Dot(lineVec1, r);
            float f = Vector3.Dot(lineVec2, r);

            float s = (b * f - c * e) / d;
            float t = (a * f - c * b) / d;

            closestPointLine1 = linePoint1 + lineVec1 * s;
            closestPointLine2 = linePoint2 + lineVec2 * t;

            return true;
        } else {
            return false;
        }
    }

    //Save a specific texture to PNG file
    internal static void SaveTextureToPNG(Texture2D texture, string folderPath, String fileName)
    {
        // ReadPixels copies from the currently active render target, starting at its bottom-left
        // corner, so that target must hold the wanted image before this call.
        texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        byte[] data = texture.EncodeToPNG();
        if (!Directory.Exists(folderPath)) {
            Directory.CreateDirectory(folderPath);
        }
        // No separator is inserted between folder and file name, so folderPath must end with one:
        // "Shots/" plus "a" writes "Shots/a.png".
        File.WriteAllBytes(folderPath + fileName + ".png", data);
    }

    //Secure folder file to store large data file locally
    public static void SecureFolder(string folder)
    {
        string pathToSave = Application.dataPath;
        // Everything from the first "Assets" onward is cut, matching in any letter case.
        // "/proj/Assets" plus "Cache" creates "/proj/Cache". If "Assets" is absent, IndexOf
        // returns -1 and Remove throws ArgumentOutOfRangeException.
        pathToSave = pathToSave.Remove(pathToSave.IndexOf("Assets", StringComparison.OrdinalIgnoreCase));
        pathToSave += folder;
        if (!Directory.Exists(pathToSave)) {
            Directory.CreateDirectory(pathToSave);
        }
    }

    public static void SetShaderKeyword(string name, bool value) 
    { 
        // Sets the keyword globally for shaders; SetMaterialKeyword below changes only one
        // material's keywords.
        if (value) {
      		Shader.EnableKeyword(name);
    	} else {
      		Shader.DisableKeyword(name);
    	}
    }

    public static void SetMaterialKeyword(Material mat, string name, bool value) 
    { 
        if (value) {
      		mat.EnableKeyword(name);
    	} else {
      		mat.DisableKeyword(name);
    	}
    }

    // This is a function that converts a spherical harmonic to a flat array
    public static float[] SaveSHData(SphericalHarmonicsL2 sh)
    {
        // A SphericalHarmonicsL2 is indexed by color channel (0 to 2) and coefficient (0 to 8), so
        // the array is laid out channel by channel at channel·9 + coefficient. Red coefficient 4
        // lands at 4, green coefficient 0 at 9, and blue coefficient 8 at 26.
        float[] oushData = new float[27];
        for (int i = 0; i < 3; i++) {
            for (int j = 0; j < 9; j++) {
                oushData[i*9+j] = sh[i, j];
            }
        }

        return oushData;
    }

    // This is a function that converts shs to a spherical harmonic
    public static SphericalHarmonicsL2 LoadSHData(float[] data)
    {
        SphericalHarmonicsL2 sh = new SphericalHarmonicsL2();
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 9; j++)
            {
                // Reads the same layout SaveSHData writes, so the two round-trip. data must hold
                // at least 27 values, and anything past index 26 is ignored.
                sh[i, j] = data[i * 9 + j];
            }
        }

        return sh;
    }

    public static void SetAmbientProbeToGlobalShaderConstants()
    {
        SphericalHarmonicsL2 ambientProbe = RenderSettings.ambientProbe;
        // For each channel, xyz take coefficients 3, 1 and 2, and w takes coefficient 0 minus
        // coefficient 6. Subtracting coefficient 6 here pairs with SHB's z, which holds three
        // times that coefficient, so the two together rebuild 3·c6·z² − c6.
        Shader.SetGlobalVector("kite_SHAr", new Vector4(ambientProbe[0, 3],  ambientProbe[0, 1], ambientProbe[0, 2], ambientProbe[0, 0] - ambientProbe[0, 6]));
        Shader.SetGlobalVector("kite_SHAg", new Vector4(ambientProbe[1, 3],  ambientProbe[1, 1], ambientProbe[1, 2], ambientProbe[1, 0] - ambientProbe[1, 6]));
        Shader.SetGlobalVector("kite_SHAb", new Vector4(ambientProbe[2, 3],  ambientProbe[2, 1], ambientProbe[2, 2], ambientProbe[2, 0] - ambientProbe[2, 6]));

        // SHB holds coefficients 4, 5, 3×6 and 7 for each channel.
        Shader.SetGlobalVector("kite_SHBr", new Vector4(ambientProbe[0, 4], ambientProbe[0, 5], 3 * ambientProbe[0, 6], ambientProbe[0, 7]));
        Shader.SetGlobalVector("kite_SHBg", new Vector4(ambientProbe[1, 4], ambientProbe[1, 5], 3 * ambientProbe[1, 6], ambientProbe[1, 7]));
        Shader.SetGlobalVector("kite_SHBb", new Vector4(ambientProbe[2, 4], ambientProbe[2, 5], 3 * ambientProbe[2, 6], ambientProbe[2, 7]));
        
        // Coefficient 8 for red, green and blue goes into xyz, with w set to 1.
        Shader.SetGlobalVector("kite_SHC", new Vector4(ambientProbe[0, 8], ambientProbe[1, 8], ambientProbe[2, 8], 1.0f));
    }

    public static void DebugDrawCross(Vector3 pos, float width, Color color, bool server = false, float duration = 0f, bool depthTest = true)
    {
        // With server set, the lines go through GameLogic.instance.debugDraw; otherwise they use
        // Debug.DrawLine. Each of the three axis-aligned lines is width long and centered on pos,
        // so width 2 at the origin spans -1 to +1 on every axis.
        if (server) {
            GameLogic.instance.debugDraw.DrawLine(pos + Vector3.down * width * 0.5f, pos + Vector3.up * width * 0.5f, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(pos + Vector3.left * width * 0.5f, pos + Vector3.right * width * 0.5f, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(pos + Vector3.back * width * 0.5f, pos + Vector3.forward * width * 0.5f, color, duration, depthTest);
        }
        else {
            Debug.DrawLine(pos + Vector3.down * width * 0.5f, pos + Vector3.up * width * 0.5f, color, duration, depthTest);
            Debug.DrawLine(pos + Vector3.left * width * 0.5f, pos + Vector3.right * width * 0.5f, color, duration, depthTest);
            Debug.DrawLine(pos + Vector3.back * width * 0.5f, pos + Vector3.forward * width * 0.5f, color, duration, depthTest);
        }
    }

    public static void DebugDrawBounds(Bounds bounds, Color color, bool server = false, float duration = 0f, bool depthTest = true)
    {
        // bounds.size is the full size, and DebugDrawWireBox halves it into extents itself.
        DebugDrawWireBox(bounds.center, bounds.size, color, server, duration, depthTest);
    }

    public static void DebugDrawWireBox(Vector3 center, Vector3 size, Color color, bool server = false, float duration = 0f, bool depthTest = true)
    {
        var extents = size * 0.5f;
        
        // In the corner names, the digits give the sign of x, then z, then y (1 means plus): p100
        // is +x −y −z and p001 is −x +y −z.
        var p000 = center + new Vector3(-extents.x, -extents.y, -extents.z);
        var p100 = center + new Vector3(extents.x, -extents.y, -extents.z);
        var p110 = center + new Vector3(extents.x, -extents.y, extents.z);
        var p010 = center + new Vector3(-extents.x, -extents.y, extents.z);
        
        var p001 = center + new Vector3(-extents.x, extents.y, -extents.z);
        var p101 = center + new Vector3(extents.x, extents.y, -extents.z);
        var p111 = center + new Vector3(extents.x, extents.y, extents.z);
        var p011 = center + new Vector3(-extents.x, extents.y, extents.z);

        if (server) {
            // Twelve edges: four around the bottom face (y minus), four around the top face, then
            // four verticals joining them. The client branch below draws the same set.
            GameLogic.instance.debugDraw.DrawLine(p000, p100, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p100, p110, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p110, p010, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p010, p000, color, duration, depthTest);

            GameLogic.instance.debugDraw.DrawLine(p001, p101, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p101, p111, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p111, p011, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p011, p001, color, duration, depthTest);

            GameLogic.instance.debugDraw.DrawLine(p000, p001, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p100, p101, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p110, p111, color, duration, depthTest);
            GameLogic.instance.debugDraw.DrawLine(p010, p011, color, duration, depthTest);
        }
        else {
            Debug.DrawLine(p000, p100, color, duration, depthTest);
            Debug.DrawLine(p100, p110, color, duration, depthTest);
            Debug.DrawLine(p110, p010, color, duration, depthTest);
            Debug.DrawLine(p010, p000, color, duration, depthTest);

            Debug.DrawLine(p001, p101, color, duration, depthTest);
            Debug.DrawLine(p101, p111, color, duration, depthTest);
            Debug.DrawLine(p111, p011, color, duration, depthTest);
            Debug.DrawLine(p011, p001, color, duration, depthTest);

            Debug.DrawLine(p000, p001, color, duration, depthTest);
            Debug.DrawLine(p100, p101, color, duration, depthTest);
            Debug.DrawLine(p110, p111, color, duration, depthTest);
            Debug.DrawLine(p010, p011, color, duration, depthTest);
        }
    }

    public static float CalculateScatterRadius(float maxScatterRadius) {
        // √(−2·ln u) is the radius step of the Box–Muller transform. With u at its lower bound,
        // bias, it is about 2.208, and 0.4529 × 2.208 ≈ 1.0, so the radius stays at most about
        // maxScatterRadius; u = 1 gives 0.
        return variance * maxScatterRadius * Mathf.Sqrt(-2.0f * Mathf.Log(ServerRandom.Range(bias, 1.0f)));
    }

    public static Vec2 CalculateScatterVector(float maxScatterRadius) {
        // The direction angle is drawn evenly from -180° to 180° and then scaled by a radius from
        // CalculateScatterRadius, so both random draws come from ServerRandom.
        Vec2 scatterDir = Angle.FromDegrees(ServerRandom.Range(-180.0f, 180.0f)).ToDir();
        float scatterRadius = CalculateScatterRadius(maxScatterRadius);
        return scatterDir * scatterRadius;
    }

    // Extensions for Normal Distribution
    private const float variance = 0.4529097f;
    /// <summary>
    /// As the lower bound of the sample passed to Mathf.Log, a value above zero keeps the logarithm
    /// finite.
    /// </summary>
    private const float bias = 0.087378f;      

    public static float Frac(float f)
    {
        // Always in [0, 1), including for negatives: -1.25 gives -1.25 − (−2) = 0.75.
        return f - Mathf.Floor(f);
    }

    public static int Mod(int x, int m)
    {
        m = Mathf.Abs(m);
        int r = x % m;
        // C#'s % keeps the dividend's sign, so adding m moves negatives into [0, m). For example,
        // Mod(-7, 3) gives -1 + 3 = 2. A negative m is treated as its absolute value, and m = 0
        // throws DivideByZeroException.
        return r >= 0 ? r : r + m;
    }

    public static void AddExplosionForce(Vector3 center, float radius, float strength)
    {
        Collider[] colliders = Physics.OverlapSphere(center, radius);
        foreach (var collider in colliders)
        {
            // Rigidbodies are collected from the collider's object and its ancestors, so a body
            // whose several colliders fall inside the sphere gets one impulse per collider.
            var rigidbodies = collider.gameObject.GetComponentsInParent<Rigidbody>();
            foreach (var rb in rigidbodies)
            {
                // The upwards modifier comes from FeedbackPrototype.instance, which must exist,
                // and ForceMode.Impulse applies the force as a single instantaneous kick.
                rb.AddExplosionForce(strength, center, radius, FeedbackPrototype.instance.projectileHitUpwardsModifier, ForceMode.Impulse);
            }
        }
    }

    public static string GetTimeStamp(DateTime dateTime)
    {
        // The year is written without padding and everything else as two digits on a 24-hour
        // clock, so 09:05:03 on day 7 of month 3 ends in "0307_090503".
        return dateTime.Year + dateTime.Month.ToString("00") + dateTime.Day.ToString("00") + "_" + dateTime.Hour.ToString("00") + dateTime.Minute.ToString("00") + dateTime.Second.ToString("00");
    }

    // Provides a particular type's shallow copies to the new copy
    static bool ShouldSkipDeepCopy(FieldInfo fieldInfo, List<Type> excludes = null)
    {
        // Unity types that we want to skip
        if (fieldInfo.FieldType == typeof(GameObject) ||
            fieldInfo.FieldType == typeof(UnitPrototype) ||
            fieldInfo.FieldType == typeof(WeaponPrototype) ||
            fieldInfo.FieldType == typeof(AudioClip) ||
            fieldInfo.FieldType == typeof(AudioClip[]) ||
            fieldInfo.FieldType == typeof(SoundPool.SoundClass) ||
            fieldInfo.FieldType == typeof(AudioMixerGroup) ||
            fieldInfo.FieldType == typeof(Avatar) ||
            fieldInfo.FieldType == typeof(AnimationCurve) ||
            fieldInfo.FieldType == typeof(RuntimeAnimatorController)) {
            // The test is an exact match on the field's declared type. A field declared as a base
            // type, such as UnityEngine.Object, is not matched even when it holds an AudioClip, so
            // it is deep-copied.
            return true;
        }

        // Caller-supplied excludes also require an exact match on the declared type.
        if (excludes != null && excludes.Contains(fieldInfo.FieldType)) {
            return true;
        }
        return false;
    }

    // Will perform a deep copy using reflection instead of hard coding all the things that can be done to followers

    // Note that this will likely use some serious memory.
    // This will not work with cycles, and will not deep copy unity object types. Such object types will instead be skipped or
	// shallow copied so that the reference still points to the same thing (i.e., it does not copy assets)
	// However, it will create an entirely new copy of all other objects.
    public static T DeepCopy<T>(T obj, bool shallowCopySkippedFields = false, List<Type> excludes = null)
    {
        if (obj == null)
        {
            // A null source throws ArgumentException, not ArgumentNullException.
            throw new System.ArgumentException("Deep copy source is null.");
        }

        // When T is a value type, obj arrives boxed and CloneRecursive returns a new boxed copy,
        // which is then unboxed.
        return (T)(CloneRecursive(obj, shallowCopySkippedFields, excludes));
    }

    // Intented for copying over certain properties in a class in an inplace matter, ignores
    // all struct types and only works for class types, and will throw an exception for basic types.
    // ideal for use with ScriptableObject types, where you may want to copy over a subset of what
    // properties that a sobject contains.
    public static void DeepCopy<T>(T src, T dest, bool shallowCopySkippedFields = false, List<Type> excludes = null)
    {
        if (src == null) {
            throw new System.ArgumentException("In place deep copy source is null.");
        }

        if (dest == null) {
            throw new System.ArgumentException("In place deep copy destination is null.");
        }

        // Fields come from src's runtime type, so dest must be that type or a subclass; otherwise
        // FieldInfo.SetValue throws.
        Type type = src.GetType();
        // A value-type dest reaches this method as a copy, so writes to it could not reach the
        // caller; such types fall through to the exception.
        if (type.IsClass) {
            // Boost to full protections so non-public fields are copied too
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // With these flags, GetFields includes private fields declared on type itself but not
            // private fields declared in its base classes, so dest keeps its own values for those.
            var fields = type.GetFields(flags);
            foreach (var fieldInfo in fields) {
                object value = fieldInfo.GetValue(src);

                if (ShouldSkipDeepCopy(fieldInfo, excludes)) {
                    if (shallowCopySkippedFields) {
                        fieldInfo.SetValue(dest, value);
                    }
                    continue;
                }

                // A null source field is not written, so dest keeps whatever that field already
                // held.
                if (value != null)
                {
                    fieldInfo.SetValue(dest, CloneRecursive(value, shallowCopySkippedFields, excludes));
                }
            }
            return;
        }

        throw new System.ArgumentException("In place deep copy attempted on a non-class object");
    }

    private static object CloneRecursive(object obj, bool shallowCopySkippedFields, List<Type> excludes)
    {
        if (obj == null)
        {
            return null;
        }

        Type type = obj.GetType();

        // Primitives, enums and strings are returned as they are, since copying an immutable value
        // gains nothing.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string))
        {
            return obj;
        }

        // Then, clone arrays
        if (type.IsArray)
        {
            System.Array src = obj as System.Array;
            // The copy has the same element type and length, and each element is cloned in turn.
            // GetValue(i) indexes only single-dimension arrays.
            System.Array dest = System.Array.CreateInstance(type.GetElementType(), src.Length);
            for (int i = 0, c = src.Length; i < c; i++)
            {
                object tmp = src.GetValue(i);
                dest.SetValue(CloneRecursive(tmp, shallowCopySkippedFields, excludes), i);
            }
            return dest;
        }

        // And finally, clone classes and structs
        if (type.IsClass || type.IsValueType) {
            // So structs don't necessarily have a default constructor
            object dest;
            // A ScriptableObject has to be made through CreateInstance. Other classes need a
            // public parameterless constructor for Activator.CreateInstance, while value types can
            // always be created this way.
            if (type.IsSubclassOf(typeof(UnityEngine.ScriptableObject))) {
                dest = UnityEngine.ScriptableObject.CreateInstance(type);
            }
            else {
                // Collections such as List<T> are copied through their private backing fields,
                // which the same recursion then handles.
                dest = Activator.CreateInstance(type);
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var fields = type.GetFields(flags);
            foreach (var fieldInfo in fields)
            {
                object value = fieldInfo.GetValue(obj);
                if (ShouldSkipDeepCopy(fieldInfo, excludes)) {
                    if (shallowCopySkippedFields) {
                        fieldInfo.SetValue(dest, value);
                    }
                    continue;
                }
                if (value != null)
                {
                    fieldInfo.SetValue(dest, CloneRecursive(value, shallowCopySkippedFields, excludes));
                }
            }
            // For a struct, dest is a box, and each SetValue wrote into that box, so returning it
            // carries every field.
            return dest;
        }

        throw new System.ArgumentException("Unknown type " + type.ToString() + " found in deep copy method");
    }

    // This is **very** dangerous if you are not careful
    // in particular, assets will still assume that they are the same type
    // **be very careful in how you use this function!**
    public static T DeepCopy<T, S>(S obj, bool shallowCopySkippedFields = false)
    {
        if (obj == null)
        {
            throw new System.ArgumentException("Deep copy source is null.");
        }

        // sourceField starts as the source type's name and grows into a path for error messages,
        // such as "Foo.weapons[2].damage".
        return (T)(CloneRecursive(obj, typeof(T), obj.GetType().Name, shallowCopySkippedFields));
    }

    private static object CloneRecursive(object obj, Type destType, string sourceField, bool shallowCopySkippedFields)
    {
        if (obj == null)
        {
            return null;
        }

        Type type = obj.GetType();

        if (type.IsPrimitive || type.IsEnum || type == typeof(string))
        {
            // The types must match exactly: an int headed for a float field is logged and returns
            // null.
            if (type != destType)
            {
                Debug.LogError("Primitive type clone mismatch in field: " + sourceField);
                return null;
            }
            return obj;
        }

        // Then clone the arrays
        if (type.IsArray)
        {
            if (!destType.IsArray)
            {
                Debug.LogError("Array type clone mismatch in field: " + sourceField);
                return null;
            }

            System.Array src = obj as System.Array;
            // The destination array uses the element type of destType, and each element is cloned
            // against that type with "[i]" added to the path.
            System.Array dest = System.Array.CreateInstance(destType.GetElementType(), src.Length);
            for (int i = 0, c = src.Length; i < c; i++)
            {
                object tmp = src.GetValue(i);
                dest.SetValue(
                    CloneRecursive(
                        tmp, 
                        destType.GetElementType(), 
                        sourceField + "[" + i + "]",
                        shallowCopySkippedFields), i);
            }
            return dest;
        }

        // And lastly, clone classes and structs
        if (type.IsClass || type.IsValueType)
        {
            // So structs don't necessarily have a default constructor
            object dest;
            // The new object has the destination type, but its fields are read from the source
            // type and matched by name.
            if (destType.IsSubclassOf(typeof(UnityEngine.ScriptableObject)))
            {
                dest = UnityEngine.ScriptableObject.CreateInstance(destType);
            }
            else
            {
                dest = Activator.CreateInstance(destType);
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var fields = type.GetFields(flags);
            foreach (var fieldInfo in fields)
            {
                object value = fieldInfo.GetValue(obj);
                // Only the built-in skip list applies here, because this overload takes no
                // excludes.
                if (ShouldSkipDeepCopy(fieldInfo))
                {
                    if (shallowCopySkippedFields)
                    {
                        // GetField(string) without binding flags finds only public fields, so a
                        // non-public source field is logged as not found unless the destination
                        // has a public field of the same name.
                        FieldInfo destinationFieldInfo = destType.GetField(fieldInfo.Name);

                        if (destinationFieldInfo == null)
                        {
                            Debug.LogError("Class shallow field " + fieldInfo.Name + " not found in destination while cloning " + sourceField);
                            continue;
                        }

                        // A shallow copy assigns the same reference, so both declared field types
                        // must be identical.
                        if (destinationFieldInfo.FieldType != fieldInfo.FieldType)
                        {
                            Debug.LogError("Class shallow field " + fieldInfo.Name + " mismatch in destination while cloning " + sourceField);
                            continue;
                        }

                        destinationFieldInfo.SetValue(dest, value);
                    }
                    continue;
                }
                if (value != null)
                {
                    FieldInfo destinationFieldInfo = destType.GetField(fieldInfo.Name);
                    if (destinationFieldInfo == null)
                    {
                        Debug.LogError("Class field " + fieldInfo.Name + " not found in destination while cloning " + sourceField);
                        continue;
                    }

                    // The destination field's declared type becomes the target type for the nested
                    // clone, and a null source value is skipped, leaving that field at its
                    // default.
                    destinationFieldInfo.SetValue(dest, CloneRecursive(value, destinationFieldInfo.FieldType, sourceField + "." + fieldInfo.Name, shallowCopySkippedFields));
                }
            }
            return dest;
        }

        throw new System.ArgumentException("Unknown type " + type.ToString() + " found in deep copy method");
    }

    public static Transform FindChildRecursive(
        GameObject from, 
        string name)
    {
        return FindChildRecursive(from.transform, name);
    }

    public static Transform FindChildRecursive(
        Transform from, 
        string name)
    {
        // Find checks direct children by name, or follows a "/" path. Only when that fails does
        // the search descend child by child, so a deep match under the first child is found before
        // a grandchild under the second.
        Transform foundTransform = from.Find(name);
        if (foundTransform)
        {
            return foundTransform;
        }

        // Children are visited in sibling order, and `if (child)` uses Unity's null test, which
        // also treats destroyed objects as null.
        for (int i = 0, c = from.childCount; i < c; i++) {
            Transform child = from.GetChild(i);

            if (child)
            {
                foundTransform = FindChildRecursive(child, name);
                if (foundTransform)
                {
                    return foundTransform;
                }
            }
        }

        return null;
    }

    public static Transform FindChildRecursiveRegexMatch(Transform parent, Regex regex) {
        
        for (int i = 0, c = parent.childCount; i < c; i++)
        {
            Transform child = parent.GetChild(i);

            if (child) {
                // Pre-order depth-first: each child's name is tested before descending into it,
                // and the starting transform itself is never tested. IsMatch finds the pattern
                // anywhere in the name unless it is anchored.
                if (regex.IsMatch(child.name)) { 
                    return child;
                }

                Transform foundTransform = FindChildRecursiveRegexMatch(child, regex);
                if (null != foundTransform) {
                    return foundTransform;
                }
            }
        }
        return null;
    }


    public static List<Transform> GetAllChildren(Transform parentTransform)
    {
        List<Transform> allTransforms = new List<Transform>();

        for (int i = 0; i < parentTransform.childCount; i++)
        {
            // Only direct children, in sibling order.
            allTransforms.Add(parentTransform.GetChild(i));
        }

        return allTransforms;
    }

    public static T GetComponentInChildren_NoParent<T>(GameObject gameObject) where T : Component
    {
        // By default, GetComponentsInChildren skips inactive objects and lists the object's own
        // components first.
        T[] comps = gameObject.GetComponentsInChildren<T>();

        if (comps.Length > 0)
        {
            // If the first match belongs to a child, it is returned. Otherwise the object itself
            // carries it, and the second match in the list is returned instead.
            if (comps[0].transform != gameObject.transform)
            {
                return comps[0];
            }
        }

        // Cannot find parents
        if (comps.Length > 1)
        {
            return comps[1];
        }

        // Does not exist
        return null;
    }

    public static string NormalizeToAlphaNumericAscii(this string src)
    {
        // Each character outside ASCII letters, digits and underscore becomes one underscore, so
        // "Mk II-β" becomes "Mk_II__".
        Regex rgx = new Regex("[^a-zA-Z0-9_]");
        return rgx.Replace(src, "_");
    }

    public static Vector3 ConvertPointFromWorldToUnitSpace(Vector3 worldSpacePoint, ServerUnit unit)
    {
        // Removes the translation first, then undoes the rotation; scale is not involved.
        // ConvertPointFromUnitToWorldSpace below inverts this exactly.
        return Quaternion.Inverse(unit.ServerRotation) * (worldSpacePoint - unit.ServerPosition);
    }

    public static Vector3 ConvertPointFromUnitToWorldSpace(Vector3 unitSpacePoint, ServerUnit unit)
    {
        return unit.ServerRotation * unitSpacePoint + unit.ServerPosition;
    }

    public static Plane[] GetFrustumPlanes(this Camera camera)
    {
        // Only the four side planes, ordered top, right, bottom, left; there are no near or far
        // planes. Each normal points out of the view volume, so a point inside has negative
        // GetDistanceToPoint for all four.
        Plane[] planes = new Plane[4];

        if (camera.orthographic)
        {
            float verticalSize = camera.orthographicSize;
            float horizontalSize = verticalSize * camera.aspect;

            // top
            Vector3 top = camera.transform.up;
            // The orthographic sides are parallel to the view direction, offset from the camera by
            // orthographicSize vertically and by that size times aspect horizontally.
            planes[0].SetNormalAndPosition(camera.transform.up, camera.transform.position + top * verticalSize);

            // right
            Vector3 right = camera.transform.right;
            planes[1].SetNormalAndPosition(camera.transform.right, camera.transform.position + right * horizontalSize);

            // bot
            Vector3 bot = -camera.transform.up;
            planes[2].SetNormalAndPosition(-camera.transform.up, camera.transform.position + bot * verticalSize);

            // left
            Vector3 left = -camera.transform.right;
            planes[3].SetNormalAndPosition(-camera.transform.right, camera.transform.position + left * horizontalSize);

            return planes;
        }

        float halfFOV = camera.fieldOfView * 0.5f;
        // The horizontal half-angle is derived through tangents: a fieldOfView of 60 with aspect
        // 16/9 gives atan(tan 30° × 1.778), about 45.8°.
        float halfHorizontalFOV = Mathf.Atan(Mathf.Tan(halfFOV * Mathf.Deg2Rad) * camera.aspect) * Mathf.Rad2Deg;

        // top
        Vector3 topNormal = Quaternion.AngleAxis(halfFOV, -camera.transform.right) * camera.transform.up;
        // Tilting up about -right by the half-FOV makes the normal perpendicular to the frustum's
        // top edge. Every perspective side plane passes through the camera position.
        planes[0].SetNormalAndPosition(topNormal, camera.transform.position);

        // right
        Vector3 rightNormal = Quaternion.AngleAxis(halfHorizontalFOV, camera.transform.up) * camera.transform.right;
        planes[1].SetNormalAndPosition(rightNormal, camera.transform.position);

        // bot
        Vector3 botNormal = Quaternion.AngleAxis(halfFOV, camera.transform.right) * -camera.transform.up;
        planes[2].SetNormalAndPosition(botNormal, camera.transform.position);

        // left
        Vector3 leftNormal = Quaternion.AngleAxis(halfHorizontalFOV, -camera.transform.up) * -camera.transform.right;
        planes[3].SetNormalAndPosition(leftNormal, camera.transform.position);

        return planes;
    }

    public static Frustum GetFrustum(this Camera camera)
    {
        return new Frustum(camera.GetFrustumPlanes());
    }

    public static void SetLayerRecursive(this GameObject gameObject, int layer)
    {
        List<GameObject> gameObjects = new List<GameObject> { gameObject };
        // GetComponentsInChildren<Transform>() already includes the object itself and skips
        // inactive children, so inactive descendants keep their layer.
        gameObjects.AddRange(gameObject.GetComponentsInChildren<Transform>().Select(t => t.gameObject));

        foreach (var go in gameObjects) {
            // The layer is written only when it differs, so the root, which appears twice in the
            // list, is handled once.
            if (go.layer != layer) {
                go.layer = layer;
            }
        }
    }

    public static bool ContainsAny(this string sourceString, IEnumerable<string> expressions)
    {
        for (int i = 0; i < expressions.Count(); i++)
        {
            // string.Contains is an ordinal, case-sensitive test. An empty expression matches any
            // source, and an empty list returns false.
            if (sourceString.Contains(expressions.ElementAt(i)))
            {
                return true;
            }
        }

        return false;
    }

    public static bool Approximately (Vector3 v1, Vector3 v2, float epsilon)
    {
        float sqrMagnitude = (v2 - v1).sqrMagnitude;
        // Squared distance compared with epsilon squared avoids a square root. The test is strict,
        // so an epsilon of 0 never matches, and an epsilon of 0.1 matches points less than 0.1
        // apart.
        return (sqrMagnitude < epsilon * epsilon);
    }

    public static bool Approximately (Quaternion q1, Quaternion q2, float epsilon)
    {
        float angle = Quaternion.Angle(q1, q2);

        // Quaternion.Angle is in degrees, so epsilon is also in degrees.
        return (angle < epsilon);
    }

    public static TSource RandomElement<TSource>(this IEnumerable<TSource> source)
    {
        // The sequence is counted, then indexed with a position drawn from ServerRandom, so a
        // source that is not a list is enumerated twice.
        return source.ElementAt(ServerRandom.Range(0, source.Count()));
    }

    #region Wave Extensions
    // Maps a value from (min to max range) to (0.0 to 1.0)
    public static float MapValue(float min, float max, float value)
    {
        return MapValue(min, max, 0.0f, 1.0f, value);
    }

    // Maps a value from (minOld to maxOld range) to (minNew to maxNew range)
    public static float MapValue(float minOld, float maxOld, float minNew, float maxNew, float value)
    {
        // From range 10–20 to 0–1, the value 15 gives 0.5, while 25 gives 1.5 and is clamped to 1.
        // If minOld equals maxOld the ratio is infinite and is clamped to an end, except that
        // value == minOld gives 0/0, which is NaN, and Clamp passes NaN through.
        float percentValue = ((value - minOld) / (maxOld - minOld)) * (maxNew - minNew) + minNew;
        return Mathf.Clamp(percentValue, minNew, maxNew);
    }
    #endregion // !Wave Extensions

    public static void LogMemoryUsage(string label)
    {
        // Dividing by 1024 twice converts bytes to MB. The "#.##" format drops the leading zero,
        // so 0.5 MB prints as ".5" and 0 prints as nothing.
        Debug.LogFormat("Memory usage at [{0}]: Heap: {1:#.##} MB, Used: {2:#.##} MB",
            label,
            Profiler.GetMonoHeapSizeLong() / 1024f / 1024f,
            Profiler.GetMonoUsedSizeLong() / 1024f / 1024f);
    }
}
