/*
 * Opens registry subkeys under the current-user or local-machine hive. With logSteps set, the path
 * is split on backslashes and opened one segment at a time by the recursive GetSubKey, which logs
 * the first missing segment; if that walk yields null, one direct OpenSubKey on the whole path is
 * tried instead. Without logSteps only the direct lookup runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.Win32;

namespace Jalsatro.Extensions
{
    public static class RegistryHelper
    {
        private static readonly ILog log = LogManager.GetLogger("RegistryHelper");

        private static RegistryKey GetSubKey(RegistryKey key, string keyPath, bool writeable, bool logSteps)
        {
            if (!logSteps)
                return key.OpenSubKey(keyPath, writeable);

            var keyParts = keyPath.Split('\\');
            var openedKey = GetSubKey(key, keyParts, writeable);
            if (openedKey == null)
            {
                log.WarnFormat("Falling back to direct lookup on key: {0}", keyPath);
                return key.OpenSubKey(keyPath, writeable);
            }
            return openedKey;
        }

        public static RegistryKey GetCurrentUserKey(string keyPath, bool writeable = false, bool logSteps = true)
        {
            using (var registryKey = Registry.CurrentUser)
            {
                return GetSubKey(registryKey, keyPath, writeable, logSteps);
            }
        }

        public static RegistryKey GetLocalMachineKey( string keyPath, bool writeable = false, bool logSteps = true)
        {
            using (var registryKey = Registry.LocalMachine)
            {
                return GetSubKey(registryKey, keyPath, writeable, logSteps);
            }
        }

        public static RegistryKey GetSubKey(RegistryKey rootKey, IEnumerable<string> childPaths, bool writeable)
        {
            // A path of no segments returns rootKey itself; splitting a string on backslash always
            // gives at least one segment, so the string overload never reaches this.
            if (false == childPaths.Any())
            {
                return rootKey;
            }

            var currentKey = childPaths.First();
            var subKey = rootKey.OpenSubKey(currentKey, writeable);
            // For A\B\C, the frames for A and B dispose their key once the deeper call returns,
            // while the C frame has one segment left and hands its key back open.
            try
            {
                if (subKey == null)
                {
                    log.WarnFormat("Registry key lookup failed on key: {0}", currentKey);
                    return null;
                }
                var remainingKeys = childPaths.Skip(1);
                if (remainingKeys.Any())
                {
                    return GetSubKey(subKey, remainingKeys, writeable);
                }
                return subKey;
            }
            finally
            {
                //don't dispose the key we're returning from a recursive stack
                if (childPaths.Count() > 1 && subKey != null)
                    subKey.Dispose();
            }
        }       


    }
}
