/*
 * Builds a small scene in code, exports it with SceneDataExporter, and reads back the OBJ, PNG and
 * JSON files it writes. The first test runs under the German culture, where a number formatted
 * with the current culture would show a comma. The second test checks that an unsaved scene gives
 * false and leaves the folder empty.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace WebGLPublisher.Tests
{
    public class SceneDataExporterTests : TestProject
    {
        /// <summary>
        /// Makes a camera, a directional light, a one-triangle quad with UVs and a textured
        /// material, a child of the quad, and an inactive object with its own child. A null path
        /// leaves the scene unsaved.
        /// </summary>
        private static void OpenScene(string path)
        {
            Scene scene = SceneManager.CreateScene("Export");
            SceneManager.SetActiveScene(scene);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            new GameObject("Sun").AddComponent<Light>().type = LightType.Directional;

            GameObject quad = new GameObject("Quad");
            quad.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = "QuadMesh",
                vertices = new[] { new Vector3(0.5f, -0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f) },
                normals = new[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) },
                uv = new[] { new Vector2(0.25f, 0), new Vector2(1, 0), new Vector2(0, 1) },
                triangles = new[] { 0, 1, 2 }
            };
            Material material = new Material(Shader.Find("Standard")) { name = "Checker" };
            material.SetColor("_Color", new Color(1, 0.5f, 0));
            material.SetTexture("_MainTex", new Texture2D(2, 2) { name = "CheckerTex" });
            quad.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            // Child keeps local scale 1, yet its exported scale is asserted as 2,2,2, so the
            // export includes the parent's scale.
            quad.transform.localScale = new Vector3(2, 2, 2);
            new GameObject("Child").transform.SetParent(quad.transform);
            // Hidden is inactive, so neither it nor Under Hidden may appear among the exported
            // objects. That leaves four, the count the manifest must report.
            GameObject hidden = new GameObject("Hidden");
            hidden.SetActive(false);
            new GameObject("Under Hidden").transform.SetParent(hidden.transform);
            if (path != null) EditorSceneManager.SaveScene(scene, path);
        }

        [Fact]
        public void SavedSceneIsExportedWithInvariantNumbers()
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Confirms that the culture switch took effect: 0.5 formats as 0,5.
                Assert.Equal("0,5", 0.5f.ToString());
                OpenScene("Assets/Scenes/Export.unity");
                Directory.CreateDirectory("out");

                Assert.True(SceneDataExporter.ExportSceneData("out"));

                string obj = File.ReadAllText(Directory.GetFiles("out/meshes", "QuadMesh_*.obj").Single());
                // -0.5 and 0.25 must use a decimal point despite the German culture. The face
                // lists triangle 0,1,2 as 1,3,2: the indices become 1-based and the second and
                // third swap places.
                Assert.Contains("v -0.5 -0.5 0.5", obj);
                Assert.Contains("vt 0.25 0", obj);
                Assert.Contains("f 1/1/1 3/3/3 2/2/2", obj);
                Assert.Single(Directory.GetFiles("out/textures", "CheckerTex_*.png"));
                SceneData scene = JsonUtility.FromJson<SceneData>(File.ReadAllText("out/scene_data.json"));
                // Objects are listed in this order, each child after its parent, with the inactive
                // pair left out.
                Assert.Equal(new[] { "Main Camera", "Sun", "Quad", "Child" }, scene.objects.Select(o => o.name));
                Assert.Equal(new[] { 2f, 2f, 2f }, scene.objects.Single(o => o.name == "Child").scale);
                ModelDataConfig models = JsonUtility.FromJson<ModelDataConfig>(File.ReadAllText("out/modeldata.json"));
                Assert.Equal("Quad", models.models.Single().name);
                // The material refers to its texture by a path under textures/, matching the
                // CheckerTex_*.png file written.
                Assert.StartsWith("textures/CheckerTex_", models.models.Single().materials.Single().texture);
                Assert.Equal(4, JsonUtility.FromJson<AssetManifest>(File.ReadAllText("out/manifest.json")).objectCount);
            }
            finally
            {
                // Restores the culture so later tests format numbers as before.
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void UnsavedSceneIsRefused()
        {
            OpenScene(null);
            Directory.CreateDirectory("out");

            Assert.False(SceneDataExporter.ExportSceneData("out"));
            // A refused export writes nothing at all into the target folder.
            Assert.Empty(Directory.GetFileSystemEntries("out"));
        }
    }
}
