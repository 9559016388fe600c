// Stand-in for the Unity Editor program itself: not Unity rebuilt. It opens a project folder with a
// small demo scene (the user's content, not the plug-in's), loads the plug-in as Unity does, runs
// editor frames and reads commands, one a line, from standard input; dialogs and panels read their
// answers from the same input.
//   dotnet run --project stubs/EditorHost -- PROJECT_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using WebGLPublisher;

namespace EditorHost
{
    public static class Program
    {
        private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(2);

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/EditorHost -- PROJECT_FOLDER");
                Environment.Exit(2);
            }
            OpenProject(args[0]);
            LoadPlugin();
            string line;
            while ((line = Console.ReadLine()) != null && Execute(line.Trim())) { }
            EditorDriver.CloseAll();
        }

        /// <summary>Makes the folder a Unity project if it is not one, makes it current and opens the demo scene.</summary>
        public static void OpenProject(string folder)
        {
            // Unity also makes a Packages folder and a Library cache for a new project; only these
            // two folders are made here.
            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            Directory.CreateDirectory(Path.Combine(folder, "ProjectSettings"));
            Directory.SetCurrentDirectory(folder);

            // An existing project is not read back: the demo scene is rebuilt and saved over
            // Assets/Scenes/Demo.unity on every start, whereas Unity opens the project as it was
            // saved.
            Scene scene = SceneManager.CreateScene("Demo");
            SceneManager.SetActiveScene(scene);
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 1, -10);
            camera.AddComponent<Camera>();
            GameObject light = new GameObject("Directional Light");
            light.transform.rotation = new Quaternion(0.41f, -0.23f, 0.11f, 0.87f);
            light.AddComponent<Light>().type = LightType.Directional;

            Texture2D checker = new Texture2D(4, 4) { name = "Checker" };
            Color[] pixels = new Color[16];
            for (int i = 0; i < 16; i++) pixels[i] = (i + i / 4) % 2 == 0 ? Color.white : Color.gray;
            checker.SetPixels(pixels);
            Material material = new Material(Shader.Find("Standard")) { name = "Cube Material" };
            material.SetColor("_Color", Color.white);
            material.SetTexture("_MainTex", checker);
            GameObject cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            cube.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            GameObject child = new GameObject("Cube Child");
            child.transform.position = new Vector3(0, 1, 0);
            child.transform.SetParent(cube.transform);

            EditorSceneManager.SaveScene(scene, "Assets/Scenes/Demo.unity");
        }

        /// <summary>A unit cube: four corners, a normal and UVs on each face.</summary>
        private static Mesh CubeMesh()
        {
            // Corner i has x, y, z = bits 0, 1, 2 of i.
            int[][] faces = { new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 } };
            Vector2[] corners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            foreach (int[] face in faces)
            {
                int first = vertices.Count;
                Vector3 normal = new Vector3();
                for (int k = 0; k < 4; k++)
                {
                    Vector3 v = new Vector3((face[k] & 1) - 0.5f, (face[k] >> 1 & 1) - 0.5f, (face[k] >> 2 & 1) - 0.5f);
                    vertices.Add(v);
                    uv.Add(corners[k]);
                    normal = new Vector3(normal.x + v.x / 2, normal.y + v.y / 2, normal.z + v.z / 2);
                }
                for (int k = 0; k < 4; k++) normals.Add(normal);
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            return new Mesh { name = "Cube", vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        }

        /// <summary>Loads the plug-in's assembly as Unity does, then runs editor frames until idle.</summary>
        public static void LoadPlugin()
        {
            // Unity compiles the project's editor scripts and loads the result; here the plug-in's
            // assembly is the one already built into this program.
            EditorDriver.LoadAssembly(typeof(WebGLPublisherWindow).Assembly);
            EditorDriver.WaitUntilIdle(WaitLimit);
        }

        /// <summary>Runs one command; false for quit.</summary>
        public static bool Execute(string line)
        {
            string[] parts = line.Split(' ', 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "":
                    break;
                case "menu":
                    if (!EditorApplication.ExecuteMenuItem(argument)) Console.WriteLine($"[Host] no menu item '{argument}'");
                    break;
                case "show":
                    Print();
                    break;
                case "click":
                    EditorDriver.QueueClick(argument);
                    Print();
                    EditorDriver.RunFrame();
                    break;
                case "type":
                    string[] field = argument.Split(' ', 2);
                    EditorDriver.QueueText(field[0], field.Length > 1 ? field[1] : "");
                    break;
                case "wait":
                    if (!EditorDriver.WaitUntilIdle(WaitLimit)) Console.WriteLine("[Host] still busy after 2 minutes");
                    break;
                case "focus":
                    if (!EditorDriver.Focus(argument)) Console.WriteLine($"[Host] no window titled '{argument}'");
                    break;
                case "close":
                    EditorWindow.focusedWindow?.Close();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine($"[Host] unknown command '{parts[0]}': menu, show, click, type, wait, focus, close, quit");
                    break;
            }
            return true;
        }

        private static void Print()
        {
            EditorWindow window = EditorWindow.focusedWindow;
            if (window == null)
            {
                Console.WriteLine("[Host] no window is open");
                return;
            }
            List<string> controls = EditorDriver.Draw();
            Console.WriteLine($"== {window.titleContent.text} ==");
            foreach (string control in controls) Console.WriteLine("  " + control);
        }
    }
}
