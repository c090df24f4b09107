using System;

namespace Launcher.Auth
{
    [Serializable]
    public class PlayerData
    {
        public string Uuid;
        public string Nickname;
    }
}
