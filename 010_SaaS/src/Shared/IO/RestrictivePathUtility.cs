/*
 * Resolves relative paths under a root folder and refuses any that resolve outside it by throwing
 * SecurityException.
 */
using System;
using System.IO;
using System.Security;

namespace SaaS.Shared.IO
{
    public static class RestrictivePathUtility
    {
        public static string GetFullPathForFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentNullException(nameof(folder));
            }

            var fullPath = Path.GetFullPath(folder);
            // The trailing separator makes the later prefix test match whole folder names, so
            // C:\data2\x does not pass for the root C:\data\.
            return fullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullPath
                : fullPath + Path.DirectorySeparatorChar;
        }

        public static string Combine(string rootFolder, string relativePath)
        {
            var root = GetFullPathForFolder(rootFolder);
            // Rooted paths are refused up front because Path.Combine would discard the root and
            // return them unchanged.
            if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            {
                throw new SecurityException("The path is outside of the allowed folder.");
            }

            // GetFullPath collapses .. segments before the check, so a\..\..\x is judged by where
            // it resolves to.
            var combined = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("The path is outside of the allowed folder.");
            }

            return combined;
        }
    }
}
