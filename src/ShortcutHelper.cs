/*
 * Creates a Windows .lnk shortcut through the WScript.Shell COM object, late-bound with dynamic,
 * and throws InvalidOperationException when that ProgID is not registered.
 */
using System;

namespace AutoUpdate
{
    public static class ShortcutHelper
    {
        public static void CreateLnk(string lnkPath, string targetPath, string workingDirectory, string description, string iconPath)
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("WScript.Shell không khả dụng.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            var shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = description;
            // The ",0" suffix selects the first icon inside iconPath.
            shortcut.IconLocation = iconPath + ",0";
            shortcut.Save();
        }
    }
}
