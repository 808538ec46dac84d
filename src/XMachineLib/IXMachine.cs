using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace XMachineLib 
{
	/// <summary>
	/// Early-bound COM interface, built as the script machine's own interop assembly and referenced
	/// (not embedded) by its users. The DispIds and attributes must
	/// match the COM type library, so they cannot be renumbered.
	/// </summary>
	[ComImport]
	[Guid("6DFB38EE-D30F-437C-BD08-557EC8E24306")]
	public interface IXMachine 
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(1610743808)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object Evaluate( [MarshalAs(UnmanagedType.Struct)] object _source, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] params object[] args );
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(1610743809)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object Call( [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] params object[] args );
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(1610743819)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object CreateBlock( [MarshalAs(UnmanagedType.BStr)] string _source );
	}
}
