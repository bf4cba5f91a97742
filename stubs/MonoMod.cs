// Stand-in for MonoMod's HookEndpointManager. Nothing is patched at run time: the hooks are kept by
// method, and the stand-in game methods that can be hooked run through them with Run.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out var list))
            {
                hooks[method] = list = new List<Delegate>();
            }
            list.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out var list))
            {
                list.Remove(hook);
            }
        }

        // Calls the last hook with orig, which calls the hook before it, and last the original
        public static void Run<T>(MethodBase method, T self, Action<T> original)
        {
            var call = original;
            if (hooks.TryGetValue(method, out var list))
            {
                foreach (Action<Action<T>, T> hook in list)
                {
                    var orig = call;
                    call = s => hook(orig, s);
                }
            }
            call(self);
        }
    }
}
