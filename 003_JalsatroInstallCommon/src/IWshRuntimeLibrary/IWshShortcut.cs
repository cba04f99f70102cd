/*
 * COM interop declaration of a shell shortcut object. Callers set TargetPath, Arguments,
 * WorkingDirectory, Description and IconLocation, then call Save to write the shortcut. ComImport
 * with TypeIdentifier marks it as an embeddable type, matched by its Guid. Each DispId names the
 * dispatch member that a property or method maps to.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
  /// <summary>
  /// FullName is the default member, matching DispId 0, and has only a getter.
  /// </summary>
  [DefaultMember("FullName")]
  [ComImport]
  [TypeIdentifier]
  [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
  public interface IWshShortcut
  {
    [DispId(0)]
    string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    /// <summary>
    /// Strings cross as BSTRs in both directions. Changing a DispId sends the call to a different
    /// member of the object.
    /// </summary>
    [DispId(1000)]
    string Arguments { [MethodImpl(MethodImplOptions.InternalCall), DispId(1000)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1000)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(1001)]
    string Description { [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(1003)]
    string IconLocation { [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(1005)]
    string TargetPath { [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(1007)]
    string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall), DispId(1007)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1007)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    /// <summary>
    /// Property values set above reach the shortcut file only when Save is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(2001)]
    void Save();
  }
}
