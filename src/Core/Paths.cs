/*
 * Builds the app's data folder under the user's local application data directory; Log builds its
 * file path from it.
 */
using System;
using System.IO;

namespace SupportConsole.Core
{
    public static class Paths
    {
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "원격지원관리"
                );
            }
        }
    }
}
