/// <summary>One code of a deflate Huffman table: the code bits and how many of them there are.</summary>
internal struct CodeEntry {
    /// <summary>
    /// The first bit sent is the most significant of the low Length bits.
    /// </summary>
    internal int Code;
    internal int Length;
}

/// <summary>A decoding tree: a leaf holds a symbol, an inner node its two subtrees (next bit 0 or 1).</summary>
internal sealed class HuffmanTree {
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanTree Zero;
    internal HuffmanTree One;
}

/// <summary>The literal/length tree and the distance tree of one deflate block.</summary>
internal sealed class TreePair {
    internal HuffmanTree LiteralTree;
    internal HuffmanTree DistanceTree;
}

/// <summary>A growing list of ints (the run-length encoded code lengths).</summary>
internal sealed class IntBuffer {
    /// <summary>
    /// Starts at 16 slots and doubles when full.
    /// </summary>
    private int[] items = new int[16];
    private int count;

    internal void Add(int value) {
        if (count == items.Length) {
            System.Array.Resize(ref items, items.Length * 2);
        }
        items[count++] = value;
    }

    /// <summary>
    /// Copies only the used part, never the spare slots.
    /// </summary>
    internal int[] ToArray() {
        int[] result = new int[count];
        System.Array.Copy(items, result, count);
        return result;
    }
}
