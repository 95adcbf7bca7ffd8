/*
 * Hands unmanaged callers a new MyClass through its COM interface as an out parameter.
 */
using System.Runtime.InteropServices;

namespace BCUsignature
{
    public static class Exports
    {
        public static void GetClass([MarshalAs(UnmanagedType.Interface)] out IMyClass pInterface)
        {
            pInterface = new MyClass();
        }
    }

}
