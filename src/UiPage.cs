using UnityEngine;

namespace Launcher.UI
{
    /// <summary>
    /// Base of the pages that the router opens.
    /// </summary>
    public abstract class UiPage : MonoBehaviour
    {
    }
}
