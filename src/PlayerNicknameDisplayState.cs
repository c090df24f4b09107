using Launcher.Auth;

namespace Launcher.UI
{
    public static class PlayerNicknameDisplayState
    {
        /// <summary>
        /// The name is hidden only while there is no player data; a player without a nickname
        /// still shows the Uuid or "Unknown".
        /// </summary>
        public static bool ShouldHide(PlayerData playerData)
        {
            return playerData == null;
        }
    }
}
