// Stand-in for the UnityEngine.InputSystem package's namespace: src only imports it, the legacy Input class does the work.
namespace UnityEngine.InputSystem
{
    // A namespace with no type is not written to the assembly, so the using directives would fail; this keeps it there.
    internal static class NamespaceHolder
    {
    }
}
