using Cysharp.Threading.Tasks;
using Launcher.UI.Architecture;
using UnityEngine;

namespace Launcher.UI
{
    /// <summary>
    /// Opens pages and popups by route key. The views are the GameObjects under the router, and
    /// every key is resolved to a view id through the route table.
    /// </summary>
    public class UiRouter : MonoBehaviour
    {
        [SerializeField] private LauncherRouteTableAsset _routeTable;

        /// <summary>
        /// Shows the page and hides every other view, which are the page shown before and its
        /// popups.
        /// </summary>
        public UniTask OpenPageAsync(string routeKey)
        {
            GameObject page = FindView(routeKey);
            if (page == null)
            {
                return UniTask.CompletedTask;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject view = transform.GetChild(i).gameObject;
                if (view != page)
                {
                    view.SetActive(false);
                }
            }

            page.SetActive(true);
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Shows the view over the current page.
        /// </summary>
        public UniTask OpenPopupAsync(string routeKey)
        {
            SetViewActive(routeKey, true);
            return UniTask.CompletedTask;
        }

        public UniTask CloseViewAsync(string routeKey)
        {
            SetViewActive(routeKey, false);
            return UniTask.CompletedTask;
        }

        private void SetViewActive(string routeKey, bool active)
        {
            GameObject view = FindView(routeKey);
            if (view != null)
            {
                view.SetActive(active);
            }
        }

        private GameObject FindView(string routeKey)
        {
            ILauncherRouteTable routeTable = _routeTable;
            if (routeTable == null || !routeTable.TryGetViewId(routeKey, out string viewId))
            {
                Debug.LogError("[UiRouter] No route for " + routeKey);
                return null;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).gameObject.name == viewId)
                {
                    return transform.GetChild(i).gameObject;
                }
            }

            Debug.LogError("[UiRouter] No view named " + viewId);
            return null;
        }
    }
}
