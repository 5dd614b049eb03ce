// Stand-in for MelonLoader: the loader's folders; UserData lies in the game folder the launcher sets.
using System;
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        internal static string GameRootDirectory = AppContext.BaseDirectory;

        /// <summary>&lt;game folder&gt;/UserData, created when missing.</summary>
        public static string UserDataDirectory
        {
            get
            {
                var dir = Path.Combine(GameRootDirectory, "UserData");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
