// Stand-in for the game's hook assembly (namespaces On.*): each On.<Type>.<Method> event keeps the handlers
// the mod adds, and the stand-in's method runs through them, so an installed hook takes effect when the
// method is called. The last handler added runs first; each calls the next through its orig delegate.
using System;
using System.Collections.Generic;

namespace On
{
    public sealed class HookList<THook> where THook : Delegate
    {
        readonly List<THook> hooks = new List<THook>();
        public void Add(THook hook) => hooks.Add(hook);
        public void Remove(THook hook) => hooks.Remove(hook);
        /// <summary>Wraps the original method in each handler, innermost first.</summary>
        public TOrig Chain<TOrig>(TOrig orig, Func<THook, TOrig, TOrig> wrap)
        {
            foreach (var hook in hooks) orig = wrap(hook, orig);
            return orig;
        }
    }
}
