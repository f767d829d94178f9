/*
 * Builds a Unity GameObject with a MeshFilter and MeshRenderer from OBJ and MTL text embedded in
 * the assembly. LoadEmbedded first checks a static cache keyed by the OBJ suffix. On a miss it
 * reads both resources with ReadEmbedded, turns the MTL into a name-to-Material map with ParseMtl,
 * and builds the mesh with ParseObj, one submesh per material name. ParseMtl gives each
 * non-emissive material a procedural texture from CreateRustyTexture. After the first successful
 * load, later objects for the same model share one Mesh instance and one set of Material
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TruckHelmetCams
{
    internal static class ObjModelLoader
    {
        /// <summary>
        /// Keyed by the OBJ resource suffix, ignoring case. It holds the mesh and materials of the
        /// last full load so later objects can reuse them.
        /// </summary>
        private static readonly Dictionary<string, (Mesh mesh, Material[] mats)> Cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The two public entry points differ only in their resource suffixes and default object
        /// name.
        /// </summary>
        public static GameObject LoadEmbeddedMonitor(string name = "TruckHelmetCamCRT")
            => LoadEmbedded("truck_crt_monitor.obj", "truck_crt_monitor.mtl", name);

        public static GameObject LoadEmbeddedHeadCam(string name = "HelmetCamHeadProp")
            => LoadEmbedded("helmet_cam_prop.obj", "helmet_cam_prop.mtl", name);

        private static GameObject LoadEmbedded(string objSuffix, string mtlSuffix, string name)
        {
            // Fast path: reuse cached mesh from prior loads.
            if (Cache.TryGetValue(objSuffix, out var cached) && cached.mesh != null)
            {
                var reuse = new GameObject(name);
                var mf = reuse.AddComponent<MeshFilter>();
                mf.sharedMesh = cached.mesh;
                var mr = reuse.AddComponent<MeshRenderer>();
                // These Material objects are shared with every earlier instance, so changing a
                // property on one changes the look of all of them.
                mr.sharedMaterials = cached.mats;
                return reuse;
            }

            var asm = Assembly.GetExecutingAssembly();
            string objText = ReadEmbedded(asm, objSuffix);
            string mtlText = ReadEmbedded(asm, mtlSuffix);
            // A missing OBJ returns null to the caller. A missing MTL only means every submesh
            // gets a plain material from ParseObj.
            if (string.IsNullOrEmpty(objText)) return null;

            var matMap = !string.IsNullOrEmpty(mtlText)
                ? ParseMtl(mtlText)
                : new Dictionary<string, Material>();

            var result = ParseObj(name, objText, matMap);
            var mf2 = result.GetComponent<MeshFilter>();
            var mr2 = result.GetComponent<MeshRenderer>();
            if (mf2 != null && mr2 != null && mf2.sharedMesh != null)
            {
                // The cached materials are read back from the renderer, so they match the submesh
                // order that ParseObj produced.
                Cache[objSuffix] = (mf2.sharedMesh, mr2.sharedMaterials);
            }
            return result;
        }

        /// <summary>
        /// Manifest names carry a namespace prefix, so the match is on the end of the name,
        /// ignoring case. The first name found that ends with the suffix is used, and null is
        /// returned when none matches or the stream is null.
        /// </summary>
        private static string ReadEmbedded(Assembly asm, string suffix)
        {
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (res.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using var s = asm.GetManifestResourceStream(res);
                    if (s == null) return null;
                    using var r = new StreamReader(s);
                    return r.ReadToEnd();
                }
            }
            return null;
        }

        // Procedural rusty texture generator.
        private static Texture2D CreateRustyTexture(Color baseColor, float rustAmount, float grimeAmount, int seed)
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point; // chunky rust grain
            var px = new Color[size * size];

            Color rustDeep  = new Color(0.26f, 0.12f, 0.06f, 1f);
            Color rustLight = new Color(0.45f, 0.21f, 0.09f, 1f);
            Color grimeBlack = new Color(0.07f, 0.08f, 0.07f, 1f);

            // The seed moves where the noise is sampled, so each seed gives a different pattern.
            // For example, seed 1 gives ox 37.1 and oy 53.7, and seed 3 gives 11.3 and 61.1.
            float ox = seed * 37.1f % 100f;
            float oy = seed * 53.7f % 100f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (float)x / size;
                    float ny = (float)y / size;

                    // 3-octave perlin noise for large-scale + medium + fine detail
                    float n1 = Mathf.PerlinNoise(nx * 4.5f + ox, ny * 4.5f + oy);
                    float n2 = Mathf.PerlinNoise(nx * 11f + ox * 1.7f, ny * 11f + oy * 1.3f);
                    float n3 = Mathf.PerlinNoise(nx * 24f + ox * 2.3f, ny * 24f + oy * 2.1f);
                    // The weights sum to 1.0, so rust is a weighted average of the three samples,
                    // dominated by the coarse one.
                    float rust = n1 * 0.55f + n2 * 0.30f + n3 * 0.15f;

                    // Horizontal streaking grime along seams
                    float streak = Mathf.PerlinNoise(nx * 14f + ox, ny * 2.5f + oy);

                    Color c = baseColor;

                    // Apply dark grime streaks
                    float grimeMask = Mathf.Clamp01((streak - 0.35f) * 1.6f) * grimeAmount;
                    c = Color.Lerp(c, grimeBlack, grimeMask);

                    // Apply rust patches
                    if (rustAmount > 0.01f)
                    {
                        // More rust lowers the threshold. With rustAmount 0.55 the threshold is
                        // 0.426, so a rust value of 0.5 gives 0.074*4.2 = 0.311, times 0.55 =
                        // 0.171. The blend never goes above rustAmount.
                        float rustMask = Mathf.Clamp01((rust - (0.58f - rustAmount * 0.28f)) * 4.2f) * rustAmount;
                        // The medium-scale sample chooses the shade between deep and light rust.
                        Color rc = Color.Lerp(rustDeep, rustLight, n2);
                        c = Color.Lerp(c, rc, rustMask);
                    }

                    // chunky noise variation on the whole surface
                    float jitter = (n3 - 0.5f) * 0.10f;
                    c.r = Mathf.Clamp01(c.r + jitter);
                    c.g = Mathf.Clamp01(c.g + jitter);
                    c.b = Mathf.Clamp01(c.b + jitter);
                    c.a = 1f;
                    px[y * size + x] = c;
                }
            }
            tex.SetPixels(px);
            // Apply uploads the pixels and rebuilds the mip chain created above.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Only newmtl, Kd and Ke statements are read; all others are ignored. Names are matched
        /// ignoring case, and a repeated name replaces the earlier dictionary entry, though the
        /// earlier material is still finalized.
        /// </summary>
        private static Dictionary<string, Material> ParseMtl(string mtlText)
        {
            var result = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            // Falls back to a sprite shader when Standard is not found.
            Shader std = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            Material cur = null;
            string curName = "";
            Color curKd = Color.gray;
            bool isEmissive = false;
            int matIdx = 0;

            // Runs when the next newmtl starts and once after the loop, so the texture is built
            // from the material's final Kd. Emissive materials keep their flat color and get no
            // texture.
            void FinalizeCurrent()
            {
                if (cur == null || isEmissive) return;

                // Determine rust + grime parameters based on material name
                float rust = 0.55f;
                float grime = 0.55f;
                // These are case-sensitive Contains checks, and the first match wins. A name such
                // as "SteelRubber" gets the Rubber values, and a name matching none keeps
                // 0.55/0.55.
                if (curName.Contains("Rubber"))
                {
                    rust = 0.15f; grime = 0.60f;
                }
                else if (curName.Contains("HazardYellow"))
                {
                    rust = 0.40f; grime = 0.50f;
                }
                else if (curName.Contains("ScreenBack"))
                {
                    rust = 0.05f; grime = 0.30f;
                }
                else if (curName.Contains("Gunmetal"))
                {
                    rust = 0.70f; grime = 0.60f;
                }
                else if (curName.Contains("Steel"))
                {
                    rust = 0.50f; grime = 0.50f;
                }

                // The pre-increment gives textured materials seeds 1, 2, 3… in file order.
                // Emissive materials do not use up a seed.
                var rusty = CreateRustyTexture(curKd, rust, grime, ++matIdx);
                if (cur.HasProperty("_MainTex")) cur.SetTexture("_MainTex", rusty);
                // Kd is already baked into the texture, so leaving _Color at Kd would multiply the
                // color in a second time.
                if (cur.HasProperty("_Color")) cur.SetColor("_Color", Color.white); // multiply by white — texture is the source of base color
                if (cur.HasProperty("_Glossiness")) cur.SetFloat("_Glossiness", 0.2f);
                if (cur.HasProperty("_Metallic")) cur.SetFloat("_Metallic", 0.30f);
            }

            foreach (var raw in mtlText.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with a keyword but no value are skipped, which also keeps parts[1] below
                // in range.
                if (parts.Length < 2) continue;
                // Lowercasing the keyword lets "Kd", "KD" and "kd" all match.
                switch (parts[0].ToLowerInvariant())
                {
                    case "newmtl":
                        FinalizeCurrent();
                        curName = parts[1];
                        curKd = Color.gray;
                        isEmissive = false;
                        cur = new Material(std) { name = curName };
                        result[curName] = cur;
                        break;
                    case "kd":
                        // A Kd line that comes before any newmtl is ignored.
                        if (cur != null && parts.Length >= 4 && TryColor(parts, out var col))
                        {
                            curKd = col;
                            if (cur.HasProperty("_Color")) cur.SetColor("_Color", col);
                        }
                        break;
                    case "ke":
                        if (cur != null && parts.Length >= 4 && TryColor(parts, out var emission))
                        {
                            // A near-black Ke does not count as emission, so that material still
                            // gets the rust texture. A real emission color is doubled.
                            if (emission.r > 0.01f || emission.g > 0.01f || emission.b > 0.01f)
                            {
                                isEmissive = true;
                                cur.EnableKeyword("_EMISSION");
                                if (cur.HasProperty("_EmissionColor")) cur.SetColor("_EmissionColor", emission * 2f);
                            }
                        }
                        break;
                }
            }
            FinalizeCurrent();
            return result;
        }

        /// <summary>
        /// Reads indices 1 to 3 using the invariant culture, so a decimal point parses the same in
        /// every locale. On any failure c stays white and the method returns false.
        /// </summary>
        private static bool TryColor(string[] p, out Color c)
        {
            c = Color.white;
            if (float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float g)
                && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
            {
                c = new Color(r, g, b, 1f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every face corner becomes its own vertex, so the vertex count equals the total number of
        /// corners. X is negated for positions and normals to turn OBJ space into Unity's mirrored
        /// space, and the triangle winding is reversed below so front faces stay visible.
        /// </summary>
        private static GameObject ParseObj(string name, string objText, Dictionary<string, Material> matMap)
        {
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var norms = new List<Vector3>();
            var faceVertices = new List<Vector3>();
            var faceUvs = new List<Vector2>();
            var faceNormals = new List<Vector3>();
            var matFaces = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var matOrder = new List<string>();
            // Faces that come before any usemtl go into a "default" submesh.
            string currentMat = "default";

            foreach (var raw in objText.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                // Unlike ParseMtl, these keywords are matched case-sensitively.
                switch (parts[0])
                {
                    case "v":
                        if (parts.Length >= 4)
                        {
                            // float.Parse throws on text that is not a number, and the exception
                            // goes up through LoadEmbedded.
                            float x = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float y = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            float z = float.Parse(parts[3], CultureInfo.InvariantCulture);
                            positions.Add(new Vector3(-x, y, z));
                        }
                        break;
                    case "vt":
                        if (parts.Length >= 3)
                        {
                            float u = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float v = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            uvs.Add(new Vector2(u, v));
                        }
                        break;
                    case "vn":
                        if (parts.Length >= 4)
                        {
                            float x = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float y = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            float z = float.Parse(parts[3], CultureInfo.InvariantCulture);
                            norms.Add(new Vector3(-x, y, z));
                        }
                        break;
                    case "usemtl":
                        currentMat = parts[1];
                        if (!matFaces.ContainsKey(currentMat))
                        {
                            matFaces[currentMat] = new List<int>();
                            matOrder.Add(currentMat);
                        }
                        break;
                    case "f":
                        // A face needs at least three corners; shorter f lines are dropped.
                        if (parts.Length < 4) break;
                        if (!matFaces.ContainsKey(currentMat))
                        {
                            matFaces[currentMat] = new List<int>();
                            matOrder.Add(currentMat);
                        }
                        var idxList = matFaces[currentMat];
                        int baseIdx = faceVertices.Count;
                        int count = parts.Length - 1;
                        for (int i = 1; i <= count; i++)
                        {
                            var v = parts[i].Split('/');
                            // OBJ indices start at 1. An index outside the positions read so far
                            // gives Vector3.zero.
                            int vi = int.Parse(v[0], CultureInfo.InvariantCulture) - 1;
                            faceVertices.Add(vi >= 0 && vi < positions.Count ? positions[vi] : Vector3.zero);
                            // In "v//n" the texture part is empty, TryParse fails, and the UV
                            // becomes zero. A missing normal becomes Vector3.up.
                            if (v.Length >= 2 && int.TryParse(v[1], out int ti) && ti - 1 >= 0 && ti - 1 < uvs.Count)
                                faceUvs.Add(uvs[ti - 1]);
                            else faceUvs.Add(Vector2.zero);
                            if (v.Length >= 3 && int.TryParse(v[2], out int ni) && ni - 1 >= 0 && ni - 1 < norms.Count)
                                faceNormals.Add(norms[ni - 1]);
                            else faceNormals.Add(Vector3.up);
                        }
                        // Triangulate using fan from first vertex
                        for (int i = 1; i < count - 1; i++)
                        {
                            idxList.Add(baseIdx);       // 0
                            idxList.Add(baseIdx + (i + 1)); // i+1
                            idxList.Add(baseIdx + i);   // i
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(faceVertices);
            mesh.SetUVs(0, faceUvs);
            mesh.SetNormals(faceNormals);

            // Submesh i is the i-th distinct usemtl name in order of first use, and mats[i] lines
            // up with it for the renderer.
            mesh.subMeshCount = matOrder.Count;
            var mats = new Material[matOrder.Count];
            Shader std = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            for (int i = 0; i < matOrder.Count; i++)
            {
                mesh.SetTriangles(matFaces[matOrder[i]], i);
                // A name with no entry from the MTL gets a new plain material.
                mats[i] = matMap.TryGetValue(matOrder[i], out var m) ? m : new Material(std);
            }

            mesh.RecalculateBounds();
            var go = new GameObject(name);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            return go;
        }
    }
}
