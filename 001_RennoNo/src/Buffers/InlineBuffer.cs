/*
 * Holds three T values inline in one struct, reached by index 0 to 2.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers;

[StructLayout(LayoutKind.Auto)]
[InlineArray(3)]
internal struct InlineBuffer<T> {
    private T _element;
}
