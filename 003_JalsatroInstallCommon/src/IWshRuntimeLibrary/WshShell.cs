using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
  /// <summary>
  /// COM interop declaration of the Windows Script Host shell object, bound late through
  /// IDispatch; only the member this library calls is declared.
  /// </summary>
  [ComImport]
  [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IWshShell3
  {
    /// <summary>
    /// Loads the .lnk or .url file at the path, or a new shortcut if none exists yet.
    /// </summary>
    [DispId(1002)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
  }

  [ComImport]
  [Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
  [ClassInterface(ClassInterfaceType.None)]
  public class WshShell : IWshShell3
  {
    [DispId(1002)]
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    public virtual extern object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
  }
}
