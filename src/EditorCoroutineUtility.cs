using System;
using System.Collections;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;

namespace WebGLPublisher
{
    /// <summary>
    /// 编辑器协程工具 - 在编辑器模式下由 EditorApplication.update 驱动协程
    /// </summary>
    public static class EditorCoroutineUtility
    {
        /// <summary>
        /// A running routine is a stack: the top is the nested IEnumerator being run now.
        /// </summary>
        private class EditorCoroutine
        {
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public AsyncOperation waitingFor;
        }

        private static readonly List<EditorCoroutine> running = new List<EditorCoroutine>();

        /// <summary>
        /// 启动协程（owner 为所属窗口，可为 null）
        /// </summary>
        public static void StartCoroutine(IEnumerator routine, object owner)
        {
            EditorCoroutine coroutine = new EditorCoroutine();
            coroutine.stack.Push(routine);
            // update is joined only while a routine runs, and left once none does.
            if (running.Count == 0)
            {
                EditorApplication.update += Update;
            }
            running.Add(coroutine);
        }

        /// <summary>
        /// 每帧推进所有协程
        /// </summary>
        private static void Update()
        {
            foreach (EditorCoroutine coroutine in running.ToArray())
            {
                // A yielded AsyncOperation is waited for until it is done.
                if (coroutine.waitingFor != null && !coroutine.waitingFor.isDone)
                {
                    continue;
                }
                coroutine.waitingFor = null;

                bool alive;
                try
                {
                    alive = Step(coroutine);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[EditorCoroutine] 协程执行出错，已停止: {e}");
                    alive = false;
                }
                if (!alive)
                {
                    running.Remove(coroutine);
                }
            }

            if (running.Count == 0)
            {
                EditorApplication.update -= Update;
            }
        }

        /// <summary>
        /// 推进协程直到它需要等待；协程结束时返回 false
        /// </summary>
        private static bool Step(EditorCoroutine coroutine)
        {
            while (coroutine.stack.Count > 0)
            {
                IEnumerator top = coroutine.stack.Peek();
                if (!top.MoveNext())
                {
                    coroutine.stack.Pop();
                    continue;
                }
                // A yielded IEnumerator runs to its end before its caller goes on.
                if (top.Current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                // Anything else (null, WaitForSeconds) waits one editor frame.
                coroutine.waitingFor = top.Current as AsyncOperation;
                return true;
            }
            return false;
        }
    }
}
