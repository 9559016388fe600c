// Stand-in for the Unity Editor's own loop, written for the editor host and the tests: loads a
// plug-in assembly as Unity does, draws the focused window, queues clicks and text for it, and
// runs editor frames (delayCall, then update). Not Unity rebuilt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace UnityEditor
{
    public static class EditorDriver
    {
        private static readonly HashSet<Type> Initialized = new HashSet<Type>();
        private static readonly Dictionary<string, string> QueuedText = new Dictionary<string, string>();
        private static string queuedClick;

        /// <summary>Runs each [InitializeOnLoad] static constructor (again, on a later load, as a domain reload does) and each [InitializeOnLoadMethod].</summary>
        public static void LoadAssembly(Assembly assembly)
        {
            if (!EditorApplication.Loaded.Contains(assembly)) EditorApplication.Loaded.Add(assembly);
            Type[] types = assembly.GetTypes();
            foreach (Type type in types.Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute), false)))
            {
                if (Initialized.Add(type)) Run(() => RuntimeHelpers.RunClassConstructor(type.TypeHandle));
                else Run(() => RunStaticConstructorAgain(type));
            }
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                         .Where(m => m.IsDefined(typeof(InitializeOnLoadMethodAttribute), false)))
            {
                Run(() => method.Invoke(null, null));
            }
        }

        /// <summary>The runtime runs a static constructor once, so its body is called directly.</summary>
        private static void RunStaticConstructorAgain(Type type)
        {
            DynamicMethod reload = new DynamicMethod("Reload", null, Type.EmptyTypes, type.Module, true);
            ILGenerator il = reload.GetILGenerator();
            il.Emit(OpCodes.Call, type.TypeInitializer);
            il.Emit(OpCodes.Ret);
            ((Action)reload.CreateDelegate(typeof(Action)))();
        }

        /// <summary>The enabled button or toggle of that name is clicked during the next draw.</summary>
        public static void QueueClick(string name) => queuedClick = name;

        /// <summary>The field of that name returns the text during the next draw.</summary>
        public static void QueueText(string name, string text) => QueuedText[name] = text;

        /// <summary>Draws the focused window and returns its controls, a line each.</summary>
        public static List<string> Draw()
        {
            EditorWindow window = EditorWindow.focusedWindow;
            if (window == null) return new List<string>();
            if (queuedClick != null || QueuedText.Count > 0)
            {
                // A first pass finds the controls that the queued names match.
                DrawOnce(window);
                if (queuedClick != null) GUIRecorder.ClickedControl = Find(queuedClick, "button", "toggle");
                foreach (KeyValuePair<string, string> text in QueuedText)
                {
                    GUIRecorder.TypedText[Find(text.Key, "text", "password", "textarea")] = text.Value;
                }
            }
            queuedClick = null;
            QueuedText.Clear();
            DrawOnce(window);
            GUIRecorder.ClickedControl = default;
            GUIRecorder.TypedText.Clear();
            return GUIRecorder.Controls.Select(GUIRecorder.Line).ToList();
        }

        private static void DrawOnce(EditorWindow window)
        {
            GUIRecorder.Begin();
            window.Call("OnGUI");
        }

        /// <summary>The last control whose label equals the name, else the first whose label holds it.</summary>
        private static (string, int) Find(string name, params string[] kinds)
        {
            List<GUIRecorder.Control> controls = GUIRecorder.Controls;
            bool Fits(GUIRecorder.Control c) => kinds.Any(k => c.Kind.StartsWith(k));
            int index = controls.FindLastIndex(c => Fits(c) && c.Label == name);
            if (index < 0) index = controls.FindIndex(c => Fits(c) && c.Label.Contains(name));
            if (index < 0) Console.WriteLine($"[Editor] no control named '{name}'");
            return index < 0 ? default : (controls[index].Label, controls[index].Occurrence);
        }

        public static void RunFrame()
        {
            EditorApplication.CallbackFunction calls = EditorApplication.delayCall;
            EditorApplication.delayCall = null;
            Invoke(calls);
            Invoke(EditorApplication.update);
        }

        /// <summary>Runs frames until neither delayCall nor update has work left; false when the limit came first.</summary>
        public static bool WaitUntilIdle(TimeSpan limit)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (EditorApplication.delayCall != null || EditorApplication.update != null)
            {
                if (watch.Elapsed > limit) return false;
                RunFrame();
                Thread.Sleep(10);
            }
            return true;
        }

        public static bool Focus(string title)
        {
            EditorWindow window = EditorWindow.Open.FirstOrDefault(w => w.titleContent.text == title);
            window?.Focus();
            return window != null;
        }

        public static void CloseAll()
        {
            foreach (EditorWindow window in EditorWindow.Open.ToList()) window.Close();
        }

        private static void Invoke(EditorApplication.CallbackFunction callbacks)
        {
            if (callbacks == null) return;
            foreach (EditorApplication.CallbackFunction callback in callbacks.GetInvocationList())
            {
                Run(() => callback());
            }
        }

        /// <summary>An exception is logged, as Unity logs it, and the editor goes on.</summary>
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException || e is TypeInitializationException ? e.InnerException ?? e : e;
                Console.WriteLine($"[Exception] {cause}");
            }
        }
    }
}
