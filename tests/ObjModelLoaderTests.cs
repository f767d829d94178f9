/*
 * Checks ObjModelLoader's private ParseObj and ParseMtl through reflection, then the cache behind
 * its public LoadEmbeddedMonitor. ParseObj turns OBJ text into a GameObject with a MeshFilter and
 * MeshRenderer. The tests read back its triangles, vertices, UVs, normals and materials.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TruckHelmetCams.Tests
{
    public class ObjModelLoaderTests
    {
        /// <summary>
        /// Finds a non-public static method by name and invokes it with the given arguments.
        /// </summary>
        private static object Call(string method, params object[] args) =>
            typeof(ObjModelLoader).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Uses the name "t" and an empty material map when none is given.
        /// </summary>
        private static GameObject Obj(string text, Dictionary<string, Material> mats = null) =>
            (GameObject)Call("ParseObj", "t", text, mats ?? new Dictionary<string, Material>());

        private static Mesh MeshOf(GameObject go) => go.GetComponent<MeshFilter>().sharedMesh;
        private static Material[] MatsOf(GameObject go) => go.GetComponent<MeshRenderer>().sharedMaterials;

        [Fact]
        public void ParseObj_FansFacesWithReversedWindingMirrorsXAndDefaultsMissingCorners()
        {
            // The first face has four corners; fanning from its first corner gives (0,1,2) and
            // (0,2,3), stored reversed as 0,2,1 and 0,3,2. The second face's five corners start at
            // index 4 and give 4,6,5, then 4,7,6, then 4,8,7. Each face corner becomes its own
            // vertex, so there are nine vertices.
            Mesh mesh = MeshOf(Obj("v 1 2 3\nv 4 5 6\nv 7 8 9\nv 1 0 0\nv 2 0 1\nvt 0.25 0.5\nvt 0.75 1\nvn 1 0 0\n" +
                "f 1/1/1 2/2/1 3/1/1 4/2/1\nf 5 4/3 3//2 2/2 9/1/1"));

            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6, 4, 8, 7 }, mesh.GetTriangles(0));
            Vector3 p1 = new(-1, 2, 3), p2 = new(-4, 5, 6), p3 = new(-7, 8, 9), p4 = new(-1, 0, 0), p5 = new(-2, 0, 1);
            // X is negated, so v 1 2 3 becomes (-1, 2, 3). Corner 9 points past the five vertices
            // and becomes zero.
            Assert.Equal(new[] { p1, p2, p3, p4, p5, p4, p3, p2, Vector3.zero }, mesh.vertices);
            Vector2 t1 = new(0.25f, 0.5f), t2 = new(0.75f, 1f);
            // Corners with no UV index ("5", "3//2") or an index past the two UVs ("4/3") get
            // zero.
            Assert.Equal(new[] { t1, t2, t1, t2, Vector2.zero, Vector2.zero, Vector2.zero, t2, t1 }, mesh.uv);
            Vector3 n = new(-1, 0, 0), up = Vector3.up;
            // Normals are mirrored in x like positions. Corners without a valid normal index get
            // Vector3.up.
            Assert.Equal(new[] { n, n, n, n, up, up, up, up, n }, mesh.normals);
        }

        [Fact]
        public void ParseObj_PairsSubmeshesWithMaterialsInFirstUseOrderStartingWithDefault()
        {
            var b = new Material(Shader.Find("Standard")) { name = "B" };
            var map = new Dictionary<string, Material> { ["B"] = b, ["Unused"] = new Material(Shader.Find("Standard")) };
            // Faces before any usemtl go to submesh 0 with a default material. B becomes submesh 1
            // and Missing, absent from the map, becomes submesh 2. Going back to B appends to
            // submesh 1, and since each face adds three vertices, the fourth face's 9 to 11 land
            // there.
            GameObject go = Obj("v 1 0 0\nv 0 1 0\nv 0 0 1\nf 1 2 3\nusemtl B\nf 1 2 3\nusemtl Missing\nf 1 2 3\nusemtl B\nf 3 2 1", map);

            Mesh mesh = MeshOf(go);
            Assert.Equal(3, mesh.subMeshCount);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 3, 5, 4, 9, 11, 10 }, mesh.GetTriangles(1));
            Assert.Equal(new[] { 6, 8, 7 }, mesh.GetTriangles(2));
            Material[] mats = MatsOf(go);
            Assert.Equal(3, mats.Length);
            Assert.Same(b, mats[1]);
            foreach (Material plain in new[] { mats[0], mats[2] })
            {
                // Both defaults are fresh materials, not taken from the map, and "Unused" is never
                // assigned.
                Assert.DoesNotContain(plain, map.Values);
                Assert.True(plain.HasProperty("_Color"));
                Assert.Null(plain.mainTexture);
            }
        }

        [Fact]
        public void ParseMtl_EmissiveKeepsKdAndGlowsWhilePlainGetsTextureAndWhite()
        {
            // The Kd before any newmtl creates no entry. Led's Ke is nonzero, so it keeps Kd as
            // its color and glows at twice Ke. Dim's Ke of 0.005 still counts as not emissive.
            // Non-emissive materials get a texture and white color instead of Kd.
            var mats = (Dictionary<string, Material>)Call("ParseMtl",
                "Kd 0.9 0.9 0.9\nnewmtl Led\nKd 0.1 0.9 0.2\nKe 0.5 0.25 0\nnewmtl Paint\nKd 0.3 0.4 0.5\nnewmtl Dim\nKe 0 0 0.005\n");

            Assert.Equal(new[] { "Led", "Paint", "Dim" }, mats.Keys);
            Material led = mats["Led"];
            Assert.Equal(new Color(0.1f, 0.9f, 0.2f), led.GetColor("_Color"));
            Assert.True(led.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(new Color(0.5f, 0.25f, 0f) * 2f, led.GetColor("_EmissionColor"));
            Assert.Null(led.mainTexture);
            foreach (Material plain in new[] { mats["Paint"], mats["Dim"] })
            {
                Assert.IsType<Texture2D>(plain.GetTexture("_MainTex"));
                Assert.Equal(Color.white, plain.GetColor("_Color"));
                Assert.False(plain.IsKeywordEnabled("_EMISSION"));
            }
        }

        [Fact]
        public void LoadEmbeddedMonitor_BuildsTheModelOnceAndReusesTheCachedMesh()
        {
            // Clearing the private static Cache makes the first load build the mesh.
            using var w = new World(runStart: false);
            ((IDictionary)typeof(ObjModelLoader).GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

            GameObject first = ObjModelLoader.LoadEmbeddedMonitor("First");
            Mesh mesh = MeshOf(first);
            Assert.Equal(3, mesh.subMeshCount);
            Assert.All(Enumerable.Range(0, 3), i => Assert.NotEmpty(mesh.GetTriangles(i)));
            Assert.Equal(new[] { "Body_Gunmetal", "ScreenBack", "PowerLed" }, MatsOf(first).Select(m => m.name));
            Assert.True(MatsOf(first)[2].IsKeywordEnabled("_EMISSION"));

            // The second load returns a new object with the requested name, sharing the same Mesh
            // and equal materials.
            GameObject second = ObjModelLoader.LoadEmbeddedMonitor("Second");
            Assert.Equal("Second", second.name);
            Assert.Same(mesh, MeshOf(second));
            Assert.Equal(MatsOf(first), MatsOf(second));
        }
    }
}
