/*
 * Sets the remote desktop control's connection bar text by calling a COM property setter directly
 * through its vtable. The slot is found once, lazily, by reading the MsTscAx.dll type library in
 * the system directory and locating the ConnectionBarText put method on the interface with this
 * GUID. TrySet queries the control for that interface, invokes the slot, and reports the outcome
 * as a boolean.
 */
using System.Runtime.InteropServices;

namespace CloudDesktop.Client;

internal static class RdpConnectionBar
{
    private static readonly Guid InterfaceId = new("b3378d90-0728-45c7-8ed7-b6159fb92219");
    /// <summary>
    /// Resolved on the first TrySet. A failed resolution is cached by Lazy, so later calls rethrow
    /// it and TrySet returns false.
    /// </summary>
    private static readonly Lazy<int> SetterSlot = new(ResolveSetterSlot);

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void LoadTypeLibEx(string file, int registration, out System.Runtime.InteropServices.ComTypes.ITypeLib library);

    private static int ResolveSetterSlot()
    {
        LoadTypeLibEx(Path.Combine(Environment.SystemDirectory, "MsTscAx.dll"), 2, out var library);
        try
        {
            var identifier = InterfaceId;
            library.GetTypeInfoOfGuid(ref identifier, out var information);
            try
            {
                information.GetTypeAttr(out var attributes);
                try
                {
                    var definition = Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.TYPEATTR>(attributes);
                    for (int index = 0; index < definition.cFuncs; index++)
                    {
                        information.GetFuncDesc(index, out var descriptionPointer);
                        try
                        {
                            var description = Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.FUNCDESC>(descriptionPointer);
                            // Only property setters are considered, since a getter shares the
                            // name.
                            if (description.invkind != System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT) continue;
                            information.GetDocumentation(description.memid, out string name, out _, out _, out _);
                            // oVft is a byte offset, so dividing by the pointer size gives the
                            // slot; on 64-bit, offset 200 is slot 25. The minimum of three
                            // pointers keeps the slot past the IUnknown methods.
                            if (name == "ConnectionBarText" && description.cParams == 1 && description.oVft >= nint.Size * 3)
                                return description.oVft / nint.Size;
                        }
                        finally { information.ReleaseFuncDesc(descriptionPointer); }
                    }
                }
                finally { information.ReleaseTypeAttr(attributes); }
            }
            finally { Marshal.ReleaseComObject(information); }
        }
        finally { Marshal.ReleaseComObject(library); }
        // Reached when no one-argument ConnectionBarText setter exists.
        throw new NotSupportedException("Connection bar text is unavailable");
    }

    internal static bool TrySet(object control, string text)
    {
        nint address = IntPtr.Zero, implementation = IntPtr.Zero;
        try
        {
            int slot = SetterSlot.Value;
            address = Marshal.GetIUnknownForObject(control);
            var identifier = InterfaceId;
            // A control that does not expose the interface yields false rather than an exception.
            if (Marshal.QueryInterface(address, in identifier, out implementation) < 0) return false;
            var virtualTable = Marshal.ReadIntPtr(implementation);
            // Reads the function pointer at the resolved slot from the interface's vtable.
            var method = Marshal.ReadIntPtr(virtualTable, slot * nint.Size);
            var put = Marshal.GetDelegateForFunctionPointer<PutText>(method);
            // The call returns an HRESULT, where a non-negative value means success.
            return put(implementation, text) >= 0;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or NotSupportedException or ArgumentException)
        { return false; }
        finally
        {
            // Releases both references taken above, including on early return.
            if (implementation != IntPtr.Zero) Marshal.Release(implementation);
            if (address != IntPtr.Zero) Marshal.Release(address);
        }
    }

    /// <summary>
    /// Stdcall with the string marshalled as a BSTR, matching a COM property setter taking the
    /// interface pointer first.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PutText(nint instance, [MarshalAs(UnmanagedType.BStr)] string text);
}
