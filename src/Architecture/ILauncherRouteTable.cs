/*
 * Resolves string route keys to view ids from a list serialized in a ScriptableObject asset.
 * Lookup is a linear scan with ordinal, case-sensitive comparison, and the first entry whose key
 * matches decides the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Launcher.UI.Architecture
{
    /// <summary>
    /// Single source of truth for route key to view mapping.
    /// </summary>
    public interface ILauncherRouteTable
    {
        bool TryGetViewId(string routeKey, out string viewId);
    }

    /// <summary>
    /// Runtime route table asset.
    /// </summary>
    [CreateAssetMenu(menuName = "Launcher/UI/Route Table", fileName = "LauncherRouteTable")]
    public sealed class LauncherRouteTableAsset : ScriptableObject, ILauncherRouteTable
    {
        [Serializable]
        private struct RouteEntry
        {
            public string RouteKey;
            public string ViewId;
        }

        [SerializeField] private List<RouteEntry> _routes = new List<RouteEntry>();

        public bool TryGetViewId(string routeKey, out string viewId)
        {
            viewId = null;

            // Null, empty or whitespace keys never match, even if an entry has such a key.
            if (string.IsNullOrWhiteSpace(routeKey))
            {
                return false;
            }

            foreach (RouteEntry route in _routes)
            {
                if (!string.Equals(route.RouteKey, routeKey, StringComparison.Ordinal))
                {
                    continue;
                }

                // A matching entry with a blank ViewId ends the search with false, and later
                // entries with the same key are not consulted; for example ("home", "") placed
                // before ("home", "Main") makes "home" unresolvable.
                if (string.IsNullOrWhiteSpace(route.ViewId))
                {
                    return false;
                }

                viewId = route.ViewId;
                return true;
            }

            return false;
        }
    }
}
