/*
 * Collects named routed RPC handlers under the stable hash of their names and installs them into a
 * ZRoutedRpc function table as one block. TryAttach refuses the whole block if any hash is already
 * taken, and undoes a partial install before rethrowing. Detach removes only entries that still
 * hold this object's own handlers.
 */
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    internal sealed class DungeonRoutes
    {
        private readonly Dictionary<int, (string Name, RoutedMethodBase Method)> _routes
            = new Dictionary<int, (string Name, RoutedMethodBase Method)>();

        internal void Add(string name, RoutedMethodBase handler)
        {
            // Dictionary.Add throws on a repeated name, or on two names with the same stable hash.
            _routes.Add(name.GetStableHashCode(), (name, handler));
        }

        // Checks every route before adding any, so the block attaches whole or not at all.
        internal bool TryAttach(ZRoutedRpc rpc)
        {
            foreach (KeyValuePair<int, (string Name, RoutedMethodBase Method)> pair in _routes)
            {
                if (!rpc.m_functions.ContainsKey(pair.Key)) continue;
                string name = pair.Value.Name;
                // Warns once per clashing name and leaves the table untouched.
                MwLog.WarnOnce("dungeons route " + name, "Dungeon network handlers are unavailable while "
                    + name + " is already registered.");
                return false;
            }

            try
            {
                foreach (KeyValuePair<int, (string Name, RoutedMethodBase Method)> pair in _routes)
                    rpc.m_functions.Add(pair.Key, pair.Value.Method);
                foreach ((string Name, RoutedMethodBase Method) route in _routes.Values)
                    RoutedRpcGuard.Register(route.Name);
                return true;
            }
            catch { Detach(rpc); throw; }
        }

        internal void Detach(ZRoutedRpc rpc)
        {
            // An entry since replaced by another handler is left in place.
            foreach (KeyValuePair<int, (string Name, RoutedMethodBase Method)> pair in _routes)
                if (rpc.m_functions.TryGetValue(pair.Key, out RoutedMethodBase current)
                    && ReferenceEquals(current, pair.Value.Method))
                    rpc.m_functions.Remove(pair.Key);
        }
    }
}
