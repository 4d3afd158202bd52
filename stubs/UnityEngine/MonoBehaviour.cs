// Stand-in for the Unity engine's behaviours, objects and player loop: not Unity, only what lets the launcher's scripts run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject;
        /// <summary>
        /// A disabled behaviour gets no Start nor Update.
        /// </summary>
        public bool enabled = true;
        private bool started;
        /// <summary>
        /// Running coroutines, each a stack of the IEnumerators it waits on.
        /// </summary>
        private List<Stack<IEnumerator>> routines = new List<Stack<IEnumerator>>();

        public void StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            routines.Add(stack);
            Step(stack);
        }
        public void StopAllCoroutines()
        {
            routines.Clear();
        }
        /// <summary>
        /// Runs a coroutine up to its next yield that waits for a frame.
        /// </summary>
        private void Step(Stack<IEnumerator> stack)
        {
            try
            {
                while (stack.Count > 0 && routines.Contains(stack))
                {
                    if (!stack.Peek().MoveNext()) stack.Pop();
                    else if (stack.Peek().Current is IEnumerator wait) stack.Push(wait);
                    else return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            routines.Remove(stack);
        }
        internal void Call(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : MonoBehaviour
        {
            return GameObject.all.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<T>().ToArray();
        }

        /// <summary>
        /// Runs one frame of the player loop: Start once, Update, then a step of the coroutines.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour.enabled)
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Call("Start");
                    }
                    behaviour.Call("Update");
                }
                foreach (Stack<IEnumerator> stack in behaviour.routines.ToArray())
                    behaviour.Step(stack);
            }
        }
    }

    public class GameObject
    {
        internal static List<GameObject> all = new List<GameObject>();
        internal List<MonoBehaviour> components = new List<MonoBehaviour>();
        public string name;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }
        public void SetActive(bool value)
        {
            activeSelf = value;
        }
        /// <summary>
        /// Creates the component, fills its null UnityEvent fields as the serializer does, then calls its Awake.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            foreach (FieldInfo field in typeof(T).GetFields())
                if (typeof(Events.UnityEventBase).IsAssignableFrom(field.FieldType) && field.GetValue(component) == null)
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
            components.Add(component);
            component.Call("Awake");
            return component;
        }
    }

    /// <summary>
    /// A yield that keeps its coroutine waiting while keepWaiting is true.
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public class WaitUntil : CustomYieldInstruction
    {
        private Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }
    public class WaitWhile : CustomYieldInstruction
    {
        private Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }
    public class WaitForSeconds : CustomYieldInstruction
    {
        private DateTime end;
        public WaitForSeconds(float seconds) { end = DateTime.Now.AddSeconds(seconds); }
        public override bool keepWaiting { get { return DateTime.Now < end; } }
    }
}

namespace TMPro { internal class Placeholder { } }
namespace UnityEngine.UI { internal class Placeholder { } }
namespace UnityEngine.EventSystems { internal class Placeholder { } }
