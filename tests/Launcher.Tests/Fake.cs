/*
 * Implements each interface T with a DispatchProxy so that a test can stand in for it. Every call
 * on Proxy ends in Invoke: event subscriptions are kept in _handlers, and any other call is added
 * to Calls and answered from Returns. Tests fill Returns before they act, fire events with Raise,
 * and then read what the code under test called through Last and WasCalled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Launcher.Tests
{
    /// <summary>
    /// A test's own implementation of an interface: records calls, answers from Returns (else the
    /// type's default) and raises the events it was given.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

        public List<(string Name, object[] Args)> Calls { get; } = new List<(string, object[])>();
        public Dictionary<string, object> Returns { get; } = new Dictionary<string, object>();
        public T Proxy => (T)(object)this;

        public static Fake<T> Create()
        {
            return (Fake<T>)(object)Create<T, Fake<T>>();
        }

        public void Raise(string eventName, params object[] args)
        {
            // Throws KeyNotFoundException when nothing ever subscribed to the event, so a test
            // that raises an event before the code under test has subscribed fails here.
            _handlers[eventName].DynamicInvoke(args);
        }

        /// <summary>The first argument of the last call of the method.</summary>
        public object Last(string methodName)
        {
            // Throws InvalidOperationException when the method was never called, and
            // IndexOutOfRangeException when it takes no arguments.
            return Calls.Last(call => call.Name == methodName).Args[0];
        }

        public bool WasCalled(string methodName)
        {
            return Calls.Any(call => call.Name == methodName);
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name.StartsWith("add_") || method.Name.StartsWith("remove_"))
            {
                // For "add_OnUpdateFailed" the event name is "OnUpdateFailed". Subscriptions are
                // not added to Calls.
                string eventName = method.Name.Substring(method.Name.IndexOf('_') + 1);
                _handlers.TryGetValue(eventName, out Delegate handlers);
                _handlers[eventName] = method.Name.StartsWith("add_")
                    ? Delegate.Combine(handlers, (Delegate)args[0])
                    : Delegate.Remove(handlers, (Delegate)args[0]);
                return null;
            }

            Calls.Add((method.Name, args));
            // A property getter such as get_IsUpdating is looked up as "IsUpdating". Overloads of
            // one method share a single Returns entry.
            string key = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            if (Returns.TryGetValue(key, out object value))
            {
                return value;
            }

            // Without an entry, a bool gives false, a number gives 0, and void or a reference type
            // gives null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
