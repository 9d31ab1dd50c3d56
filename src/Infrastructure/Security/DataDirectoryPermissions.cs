using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Stops other Windows users on the same PC from opening the files our machine keys protect.
///
/// Failures to apply ACLs are logged and skipped rather than thrown, because refusing
/// there would strand a perfectly working install.
/// </summary>
public static class DataDirectoryPermissions
{
  /// <summary>
  /// Locks the root first, then every subfolder, then every file; a missing or blank path is a
  /// silent no-op, not an error.
  /// </summary>
  public static void ApplyTree(string directory, ILogger? logger = null)
  {
    if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
      return;

    // The root is locked before the walk so it is tightened even if enumeration below it later
    // fails.
    TryLockDirectory(directory, logger);

    // Enumeration is lazy, so a denied subfolder throws mid-walk; entries already visited stay
    // locked, the rest are left as they were.
    try
    {
      foreach (var sub in Directory.EnumerateDirectories(directory, "*",
                 SearchOption.AllDirectories))
        TryLockDirectory(sub, logger);

      foreach (var file in Directory.EnumerateFiles(directory, "*",
                 SearchOption.AllDirectories))
        TryLockFile(file, logger);
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
    {
      // A folder inside the tree denies this account; stop the walk and report it.
      logger?.LogError(ex,
        "Could not walk {Path} to tighten permissions; a folder inside denies this account.", directory);
    }
  }

  /// <summary>
  /// Owner-only folder plus SYSTEM (the service account/SCM).
  /// Hiding the path slows casual shoulder-surfing on tills; owner-only ACL is the real line.
  /// </summary>
  public static void TryLockDirectory(string directory, ILogger? logger = null)
  {
    // Any failure here is only logged, so callers must not assume the folder is locked after this
    // returns.
    try
    {
      if (OperatingSystem.IsWindows())
        LockDirectoryWindows(directory);
      else
        File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
    catch (Exception ex)
    {
      logger?.LogWarning(ex, "Could not tighten permissions on directory {Path}", directory);
    }
  }

  /// <summary>Owner read/write (+ SYSTEM). No broad "Users" ACEs.</summary>
  public static void TryLockFile(string path, ILogger? logger = null)
  {
    // A file that vanished between enumeration and locking is skipped quietly.
    if (!File.Exists(path))
      return;

    try
    {
      if (OperatingSystem.IsWindows())
        LockFileWindows(path);
      else
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    catch (Exception ex)
    {
      logger?.LogWarning(ex, "Could not tighten permissions on file {Path}", path);
    }
  }

  /// <summary>
  /// The platform attribute keeps the Windows ACL API calls confined to the
  /// OperatingSystem.IsWindows branch.
  /// </summary>
  [SupportedOSPlatform("windows")]
  private static void LockDirectoryWindows(string directory)
  {
    var info = new DirectoryInfo(directory);
    var acl = info.GetAccessControl();

    // Break inheritance from the parent folder and drop the inherited grants.
    acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

    // Access rules are added after protection is set, so the result is exactly the current user
    // plus SYSTEM with no inherited grants.
    foreach (var rule in CurrentUserAndSystemRules(isDirectory: true))
      acl.AddAccessRule(rule);

    info.SetAccessControl(acl);
    // Attributes are written only when they change, which avoids touching the folder on every
    // start.
    var attributes = info.Attributes | FileAttributes.Hidden | FileAttributes.System;
    if (info.Attributes != attributes)
      info.Attributes = attributes;
  }

  [SupportedOSPlatform("windows")]
  private static void LockFileWindows(string path)
  {
    var info = new FileInfo(path);
    var acl = info.GetAccessControl();
    // Same rule as folders: inheritance is cut and the inherited grants are dropped, not copied.
    acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

    foreach (var rule in CurrentUserAndSystemRules(isDirectory: false))
      acl.AddAccessRule(rule);

    info.SetAccessControl(acl);
  }

  [SupportedOSPlatform("windows")]
  private static System.Collections.Generic.IEnumerable<System.Security.AccessControl.FileSystemAccessRule>
    CurrentUserAndSystemRules(bool isDirectory)
  {
    // With no user SID no rules are yielded, so the protected ACL would be left with none added.
    var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
    if (sid is null)
      yield break;

    // Folder rules propagate to new children so files created later inherit owner-plus-SYSTEM;
    // file rules cannot inherit.
    var inherit = isDirectory
      ? System.Security.AccessControl.InheritanceFlags.ContainerInherit
        | System.Security.AccessControl.InheritanceFlags.ObjectInherit
      : System.Security.AccessControl.InheritanceFlags.None;

    yield return new System.Security.AccessControl.FileSystemAccessRule(
      sid,
      System.Security.AccessControl.FileSystemRights.FullControl,
      inherit,
      System.Security.AccessControl.PropagationFlags.None,
      System.Security.AccessControl.AccessControlType.Allow);

    var system = new System.Security.Principal.SecurityIdentifier(
      System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
    yield return new System.Security.AccessControl.FileSystemAccessRule(
      system,
      System.Security.AccessControl.FileSystemRights.FullControl,
      inherit,
      System.Security.AccessControl.PropagationFlags.None,
      System.Security.AccessControl.AccessControlType.Allow);
  }
}
