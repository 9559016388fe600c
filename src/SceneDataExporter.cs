/*
 * Writes the active, saved scene to a folder as files: a flat JSON list of every active object
 * with its world transform, OBJ meshes, textures and two summary JSON files. ExportSceneData walks
 * each root with ProcessGameObject, which recurses into children and calls ExportMesh,
 * ExportMaterials, ExportLight and ExportCamera for the components it finds. Mesh and texture
 * files go to meshes/ and textures/ subfolders and are referenced by relative paths. The collected
 * SceneData is written to scene_data.json and then reused for modeldata.json and manifest.json.
 * Any exception aborts the export and yields false.
 */
using UnityEngine;
using UnityEditor;
using System.IO;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace WebGLPublisher
{
    /// <summary>
    /// 场景数据导出器 - Unity编辑器模式下提取场景数据
    /// 可以导出模型、材质、贴图、光源、相机等信息
    /// </summary>
    public static class SceneDataExporter
    {
        /// <summary>
        /// 导出当前场景数据
        /// </summary>
        public static bool ExportSceneData(string outputPath)
        {
            try
            {
                Scene activeScene = SceneManager.GetActiveScene();
                // An unsaved scene has an empty path, so the export is refused until the scene is
                // saved.
                if (!activeScene.IsValid() || string.IsNullOrEmpty(activeScene.path))
                {
                    Debug.LogError("当前场景无效或未保存");
                    return false;
                }

                SceneData sceneData = new SceneData
                {
                    sceneName = activeScene.name,
                    objects = new List<SceneObjectData>()
                };

                // 遍历场景中的所有根对象
                GameObject[] rootObjects = activeScene.GetRootGameObjects();
                // Objects are appended parent before children into one flat list; the hierarchy
                // itself is not recorded, which is why world-space transforms are stored for each
                // object.
                foreach (GameObject obj in rootObjects)
                {
                    ProcessGameObject(obj, sceneData.objects, outputPath);
                }

                // 序列化场景数据
                string json = JsonUtility.ToJson(sceneData, true);
                string jsonPath = Path.Combine(outputPath, "scene_data.json");
                // outputPath must already exist unless a mesh export created it through
                // Directory.CreateDirectory on its meshes subfolder; otherwise this throws and the
                // method returns false.
                File.WriteAllText(jsonPath, json);

                // 单独导出modeldata.json配置文件
                ExportModelDataConfig(sceneData, outputPath);

                // 生成清单文件
                ExportAssetManifest(sceneData, outputPath);

                Debug.Log($"场景导出完成: {sceneData.objects.Count} 个对象");
                return true;
            }
            catch (System.Exception e)
            {
                // Files written before the failure stay on disk; only the message is logged.
                Debug.LogError($"导出场景数据失败: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 递归处理GameObject
        /// </summary>
        private static void ProcessGameObject(GameObject obj, List<SceneObjectData> objectList, string outputPath)
        {
            // An inactive object is skipped together with its whole subtree, because the return
            // comes before the loop over children.
            if (!obj.activeInHierarchy) return;

            // All three transform values are world space; lossyScale is an approximation when a
            // rotated parent has non-uniform scale.
            SceneObjectData objData = new SceneObjectData
            {
                name = obj.name,
                position = SerializeVector3(obj.transform.position),
                rotation = SerializeQuaternion(obj.transform.rotation),
                scale = SerializeVector3(obj.transform.lossyScale),
                layer = obj.layer,
                tag = obj.tag
            };

            // 导出网格数据
            MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
            MeshRenderer meshRenderer = obj.GetComponent<MeshRenderer>();
            if (meshFilter != null && meshRenderer != null && meshFilter.sharedMesh != null)
            {
                objData.hasMesh = true;
                objData.meshData = ExportMesh(meshFilter.sharedMesh, outputPath);
                objData.materials = ExportMaterials(meshRenderer.sharedMaterials, outputPath);
            }

            // 导出蒙皮网格数据（如果模型是骨骼动画）
            SkinnedMeshRenderer skinnedMeshRenderer = obj.GetComponent<SkinnedMeshRenderer>();
            // Checked after the MeshFilter branch, so an object carrying both keeps the skinned
            // mesh and its materials. The shared mesh is the unskinned asset, not the current
            // animated pose.
            if (skinnedMeshRenderer != null && skinnedMeshRenderer.sharedMesh != null)
            {
                objData.hasMesh = true;
                objData.meshData = ExportMesh(skinnedMeshRenderer.sharedMesh, outputPath);
                objData.materials = ExportMaterials(skinnedMeshRenderer.sharedMaterials, outputPath);
            }

            // 导出光源数据
            Light light = obj.GetComponent<Light>();
            if (light != null)
            {
                objData.lightData = ExportLight(light);
            }

            // 导出相机数据
            Camera camera = obj.GetComponent<Camera>();
            if (camera != null)
            {
                objData.cameraData = ExportCamera(camera);
            }

            objectList.Add(objData);

            // 递归处理子对象
            foreach (Transform child in obj.transform)
            {
                ProcessGameObject(child.gameObject, objectList, outputPath);
            }
        }

        /// <summary>
        /// 导出网格为OBJ格式
        /// </summary>
        private static MeshData ExportMesh(Mesh mesh, string outputPath)
        {
            MeshData meshData = new MeshData
            {
                name = mesh.name
            };

            // 创建meshes文件夹
            string meshFolder = Path.Combine(outputPath, "meshes");
            Directory.CreateDirectory(meshFolder);

            // 导出OBJ文件
            string meshFileName = $"{SanitizeFileName(mesh.name)}_{mesh.GetInstanceID()}.obj";
            string meshFilePath = Path.Combine(meshFolder, meshFileName);
            
            ExportMeshToOBJ(mesh, meshFilePath);

            meshData.meshFile = $"meshes/{meshFileName}";
            meshData.vertexCount = mesh.vertexCount;
            // Every three indices form one triangle: 36 indices give 12 triangles.
            meshData.triangleCount = mesh.triangles.Length / 3;

            return meshData;
        }

        /// <summary>
        /// 将网格导出为OBJ格式
        /// </summary>
        private static void ExportMeshToOBJ(Mesh mesh, string filePath)
        {
            // This overwrites any existing file at the path. Numbers are written culture-invariant,
            // so the decimal separator is always a dot, as OBJ readers expect.
            using (StreamWriter sw = new StreamWriter(filePath))
            {
                sw.WriteLine("# Exported from Unity");
                sw.WriteLine($"# Mesh: {mesh.name}");
                sw.WriteLine();

                // 导出顶点（转换为右手坐标系）
                foreach (Vector3 vertex in mesh.vertices)
                {
                    // Unity使用左手坐标系，需要翻转X轴转换为右手坐标系
                    sw.WriteLine(System.FormattableString.Invariant($"v {-vertex.x} {vertex.y} {vertex.z}"));
                }

                // 导出法线
                if (mesh.normals != null && mesh.normals.Length > 0)
                {
                    foreach (Vector3 normal in mesh.normals)
                    {
                        // Normals get the same X negation as the vertices so they stay
                        // perpendicular to the mirrored surface.
                        sw.WriteLine(System.FormattableString.Invariant($"vn {-normal.x} {normal.y} {normal.z}"));
                    }
                }

                // 导出UV坐标
                if (mesh.uv != null && mesh.uv.Length > 0)
                {
                    foreach (Vector2 uv in mesh.uv)
                    {
                        // UVs are written unchanged, since mirroring X does not affect texture
                        // space.
                        sw.WriteLine(System.FormattableString.Invariant($"vt {uv.x} {uv.y}"));
                    }
                }

                // 导出面（使用顶点索引）
                int[] triangles = mesh.triangles;
                // Unity keeps the uv and normal arrays the same length as the vertex array, so one
                // index can address all three in the face lines below.
                bool hasUV = mesh.uv != null && mesh.uv.Length > 0;
                bool hasNormals = mesh.normals != null && mesh.normals.Length > 0;

                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // 翻转X轴会改变手性，交换后两个顶点以保持面的朝向
                    int i1 = triangles[i] + 1;
                    // OBJ indices start at 1, hence the +1 on each. Example: triangle indices 0,
                    // 1, 2 become the face line f 1 3 2 after the swap.
                    int i2 = triangles[i + 2] + 1;
                    int i3 = triangles[i + 1] + 1;

                    // The face form must match which attribute lines were written above: v/vt/vn,
                    // v/vt, v//vn or bare v.
                    if (hasUV && hasNormals)
                    {
                        sw.WriteLine($"f {i1}/{i1}/{i1} {i2}/{i2}/{i2} {i3}/{i3}/{i3}");
                    }
                    else if (hasUV)
                    {
                        sw.WriteLine($"f {i1}/{i1} {i2}/{i2} {i3}/{i3}");
                    }
                    else if (hasNormals)
                    {
                        sw.WriteLine($"f {i1}//{i1} {i2}//{i2} {i3}//{i3}");
                    }
                    else
                    {
                        sw.WriteLine($"f {i1} {i2} {i3}");
                    }
                }
            }
        }

        /// <summary>
        /// 导出材质数据
        /// </summary>
        private static List<MaterialData> ExportMaterials(Material[] materials, string outputPath)
        {
            List<MaterialData> materialDataList = new List<MaterialData>();

            // 创建材质和纹理文件夹
            string materialFolder = Path.Combine(outputPath, "materials");
            string textureFolder = Path.Combine(outputPath, "textures");
            Directory.CreateDirectory(materialFolder);
            Directory.CreateDirectory(textureFolder);

            foreach (Material mat in materials)
            {
                // Empty material slots are dropped, so the result can be shorter than the
                // renderer's array and no longer line up with submesh slots.
                if (mat == null) continue;

                MaterialData matData = new MaterialData
                {
                    name = mat.name,
                    shader = mat.shader.name
                };

                // 导出主要属性
                if (mat.HasProperty("_Color"))
                {
                    // A property the shader lacks leaves its field at the default: null color,
                    // null texture paths, and 0 for metallic and smoothness.
                    matData.color = SerializeColor(mat.GetColor("_Color"));
                }

                // 导出主纹理
                if (mat.HasProperty("_MainTex"))
                {
                    // The as-cast yields null for textures that are not Texture2D, such as
                    // cubemaps or render textures, so those are skipped.
                    Texture2D mainTex = mat.GetTexture("_MainTex") as Texture2D;
                    if (mainTex != null)
                    {
                        matData.mainTexture = ExportTexture(mainTex, textureFolder);
                    }
                }

                // 导出法线贴图
                if (mat.HasProperty("_BumpMap"))
                {
                    Texture2D bumpMap = mat.GetTexture("_BumpMap") as Texture2D;
                    if (bumpMap != null)
                    {
                        matData.normalMap = ExportTexture(bumpMap, textureFolder);
                    }
                }

                // 导出PBR属性
                if (mat.HasProperty("_Metallic"))
                {
                    matData.metallic = mat.GetFloat("_Metallic");
                }
                if (mat.HasProperty("_Glossiness") || mat.HasProperty("_Smoothness"))
                {
                    // _Glossiness wins when a shader defines both names.
                    matData.smoothness = mat.HasProperty("_Glossiness") 
                        ? mat.GetFloat("_Glossiness") 
                        : mat.GetFloat("_Smoothness");
                }

                materialDataList.Add(matData);
            }

            return materialDataList;
        }

        /// <summary>
        /// 导出纹理为PNG
        /// </summary>
        private static string ExportTexture(Texture2D texture, string texturesFolder)
        {
            if (texture == null) return null;

            try
            {
                // 使用texture.name和instanceID作为文件名，因为GetAssetPath在WebGL构建时可能返回空
                string texturePath = AssetDatabase.GetAssetPath(texture);
                
                // 尝试直接从纹理对象获取数据（更可靠的方法）
                if (texture.isReadable)
                {
                    // Readable textures are re-encoded from their pixel data to PNG, whatever
                    // format the source asset had.
                    string textureFileName = $"{SanitizeFileName(texture.name)}_{texture.GetInstanceID()}.png";
                    string textureFilePath = Path.Combine(texturesFolder, textureFileName);
                    
                    byte[] textureData = texture.EncodeToPNG();
                    File.WriteAllBytes(textureFilePath, textureData);
                    
                    return $"textures/{textureFileName}";
                }
                else if (!string.IsNullOrEmpty(texturePath) && File.Exists(texturePath))
                {
                    // 如果纹理不可读，尝试复制原始文件
                    string extension = Path.GetExtension(texturePath);
                    // Non-readable textures are copied from their source asset file with its
                    // original extension, so the result may not be PNG. GetAssetPath gives a
                    // project-relative path, which File.Exists resolves against the working
                    // directory.
                    string textureFileName = $"{SanitizeFileName(texture.name)}_{texture.GetInstanceID()}{extension}";
                    string textureFilePath = Path.Combine(texturesFolder, textureFileName);
                    
                    File.Copy(texturePath, textureFilePath, true);
                    
                    return $"textures/{textureFileName}";
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged as warnings and yield null, so one bad texture does not stop
                // the rest of the export.
                Debug.LogWarning($"导出纹理失败 {texture.name}: {e.Message}");
            }

            // Also reached for a non-readable texture that has no asset file, leaving the material
            // without that texture path.
            return null;
        }

        /// <summary>
        /// 导出光源数据
        /// </summary>
        private static LightData ExportLight(Light light)
        {
            // Range and spotAngle are copied for every light type; readers pick the ones that
            // apply from type, which is the enum name such as Point or Spot.
            return new LightData
            {
                type = light.type.ToString(),
                color = SerializeColor(light.color),
                intensity = light.intensity,
                range = light.range,
                spotAngle = light.spotAngle
            };
        }

        /// <summary>
        /// 导出相机数据
        /// </summary>
        private static CameraData ExportCamera(Camera camera)
        {
            // Perspective and orthographic values are both written; the orthographic flag tells
            // which set is in effect.
            return new CameraData
            {
                fieldOfView = camera.fieldOfView,
                nearClipPlane = camera.nearClipPlane,
                farClipPlane = camera.farClipPlane,
                orthographic = camera.orthographic,
                orthographicSize = camera.orthographicSize,
                clearColor = SerializeColor(camera.backgroundColor)
            };
        }

        /// <summary>
        /// 导出modeldata.json配置文件
        /// </summary>
        private static void ExportModelDataConfig(SceneData sceneData, string outputPath)
        {
            var modelDataConfig = new ModelDataConfig
            {
                version = "1.0",
                sceneName = sceneData.sceneName,
                models = new List<ModelInfo>()
            };

            // 整理所有带网格的对象
            foreach (var obj in sceneData.objects)
            {
                // Only objects with a mesh become models. The list can be empty, and the file is
                // still written.
                if (obj.hasMesh && obj.meshData != null)
                {
                    // New arrays holding the same values; rotation keeps all four quaternion
                    // components in x, y, z, w order.
                    var modelInfo = new ModelInfo
                    {
                        name = obj.name,
                        path = obj.meshData.meshFile,  // 使用相对路径，不包含models文件夹前缀
                        position = new float[] { obj.position[0], obj.position[1], obj.position[2] },
                        rotation = new float[] { obj.rotation[0], obj.rotation[1], obj.rotation[2], obj.rotation[3] },
                        scale = new float[] { obj.scale[0], obj.scale[1], obj.scale[2] }
                    };

                    // 导出材质信息
                    if (obj.materials != null && obj.materials.Count > 0)
                    {
                        // Stays null when the object has no material data; each entry keeps only
                        // the name, main texture path and color of a material.
                        modelInfo.materials = new List<MaterialInfo>();
                        foreach (var mat in obj.materials)
                        {
                            var matInfo = new MaterialInfo
                            {
                                name = mat.name,
                                texture = mat.mainTexture,
                                color = mat.color
                            };
                            modelInfo.materials.Add(matInfo);
                        }
                    }

                    modelDataConfig.models.Add(modelInfo);
                }
            }

            // 序列化并保存
            string json = JsonUtility.ToJson(modelDataConfig, true);
            string configPath = Path.Combine(outputPath, "modeldata.json");
            File.WriteAllText(configPath, json);

            Debug.Log($"已导出modeldata.json配置文件，包含 {modelDataConfig.models.Count} 个模型");
        }

        /// <summary>
        /// 导出资源清单
        /// </summary>
        private static void ExportAssetManifest(SceneData sceneData, string outputPath)
        {
            var manifest = new AssetManifest
            {
                version = "1.0",
                unityVersion = Application.unityVersion,
                exportDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                objectCount = sceneData.objects.Count
            };

            string json = JsonUtility.ToJson(manifest, true);
            string manifestPath = Path.Combine(outputPath, "manifest.json");
            File.WriteAllText(manifestPath, json);
        }

        // 序列化辅助方法
        private static float[] SerializeVector3(Vector3 v)
        {
            return new float[] { v.x, v.y, v.z };
        }

        private static float[] SerializeQuaternion(Quaternion q)
        {
            return new float[] { q.x, q.y, q.z, q.w };
        }

        private static float[] SerializeColor(Color c)
        {
            return new float[] { c.r, c.g, c.b, c.a };
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, so
        /// Arm/Left becomes Arm_Left; a null or empty name becomes unnamed.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return "unnamed";
                
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }
    }

    // 数据结构定义
    [System.Serializable]
    public class SceneData
    {
        public string sceneName;
        public List<SceneObjectData> objects;
    }

    /// <summary>
    /// One entry per exported object. hasMesh tells whether meshData and materials were filled,
    /// while lightData and cameraData are set only for objects with those components.
    /// </summary>
    [System.Serializable]
    public class SceneObjectData
    {
        public string name;
        public float[] position;
        public float[] rotation;
        public float[] scale;
        public int layer;
        public string tag;
        public bool hasMesh;
        public MeshData meshData;
        public List<MaterialData> materials;
        public LightData lightData;
        public CameraData cameraData;
    }

    /// <summary>
    /// meshFile is relative to the export folder, for example meshes/Cube_-1234.obj, and is copied
    /// unchanged into ModelInfo.path.
    /// </summary>
    [System.Serializable]
    public class MeshData
    {
        public string name;
        public string meshFile;  // OBJ文件路径
        public int vertexCount;
        public int triangleCount;
    }

    /// <summary>
    /// color is [r, g, b, a]. Texture paths are relative to the export folder and null when no
    /// texture was exported; a copied non-readable texture may keep a non-PNG extension.
    /// </summary>
    [System.Serializable]
    public class MaterialData
    {
        public string name;
        public string shader;
        public float[] color;
        public string mainTexture;  // PNG文件路径
        public string normalMap;    // PNG文件路径
        public float metallic;
        public float smoothness;
    }

    [System.Serializable]
    public class LightData
    {
        public string type;
        public float[] color;
        public float intensity;
        public float range;
        public float spotAngle;
    }

    [System.Serializable]
    public class CameraData
    {
        public float fieldOfView;
        public float nearClipPlane;
        public float farClipPlane;
        public bool orthographic;
        public float orthographicSize;
        public float[] clearColor;
    }

    [System.Serializable]
    public class AssetManifest
    {
        public string version;
        public string unityVersion;
        public string exportDate;
        public int objectCount;
    }

    /// <summary>
    /// Written to modeldata.json; ExportModelDataConfig fills it only with objects that have a
    /// mesh.
    /// </summary>
    [System.Serializable]
    public class ModelDataConfig
    {
        public string version;
        public string sceneName;
        public List<ModelInfo> models;
    }

    [System.Serializable]
    public class ModelInfo
    {
        public string name;          // 模型名称
        public string path;          // OBJ文件路径
        public float[] position;     // 位置 [x, y, z]
        public float[] rotation;     // 旋转四元数 [x, y, z, w]
        public float[] scale;        // 缩放 [x, y, z]
        public List<MaterialInfo> materials;  // 材质列表
    }

    [System.Serializable]
    public class MaterialInfo
    {
        public string name;          // 材质名称
        public string texture;       // 纹理路径
        public float[] color;        // 颜色 [r, g, b, a]
    }
}
