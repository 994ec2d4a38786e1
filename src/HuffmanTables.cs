/*
 * Builds and queries the deflate format's Huffman data: the static constructor fills the fixed
 * literal/length and distance codes and the length and distance base tables with their extra-bit
 * counts once. The helpers form a pipeline. ComputeCodeLengths turns symbol frequencies into
 * length-limited code lengths, CreateCodeEntries assigns canonical codes to those lengths, and
 * BuildTreePair turns the entries into bit-by-bit decoding trees. GetLengthCode and
 * GetDistanceCode map match values to a symbol plus extra bits. RunLengthEncode shortens a
 * code-length sequence with the repeat symbols 16, 17 and 18.
 */
using System;

/// <summary>
/// Static Huffman tables and helpers for the deflate format.
/// </summary>
internal sealed class HuffmanTables {
    internal static CodeEntry[] FixedLiteralEntries;
    internal static CodeEntry[] FixedDistanceEntries;
    internal static TreePair FixedTrees;
    /// <summary>
    /// Order in which the code-length code lengths are stored in a dynamic block header.
    /// </summary>
    internal static readonly int[] CodeLengthOrder;
    internal static readonly int[] LengthBase;
    internal static readonly int[] LengthExtraBits;
    internal static readonly int[] DistanceBase;
    internal static readonly int[] DistanceExtraBits;

    static HuffmanTables() {
        FixedLiteralEntries = new CodeEntry[288];
        FixedDistanceEntries = new CodeEntry[32];

        // The fixed entries must be filled before FixedTrees is built at the end of this
        // constructor, since BuildTreePair reads their lengths and codes.
        CodeLengthOrder = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        LengthBase = new int[] {
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258
        };

        // Indexes 0-7 and 28 (length 258) keep 0 extra bits; the loop raises the count every four
        // symbols, so indexes 8-11 get 1, 12-15 get 2, and so on up to 5 for 24-27.
        LengthExtraBits = new int[29];
        int lengthExtra = 0;
        for (int i = 8; i < 28; i++) {
            if (i % 4 == 0) {
                lengthExtra++;
            }
            LengthExtraBits[i] = lengthExtra;
        }

        DistanceBase = new int[] {
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577
        };

        // Indexes 0-3 keep 0 extra bits; the count rises every two symbols, so 4-5 get 1, 6-7 get
        // 2, up to 13 for 28-29.
        DistanceExtraBits = new int[30];
        int distanceExtra = 0;
        for (int i = 4; i < 30; i++) {
            if (i % 2 == 0) {
                distanceExtra++;
            }
            DistanceExtraBits[i] = distanceExtra;
        }

        // Fixed literal/length code: 0-143 use 8 bits from 48, 144-255 use 9 bits from 400,
        // 256-279 use 7 bits from 0, and 280-287 use 8 bits from 192.
        for (int i = 0; i <= 143; i++) {
            FixedLiteralEntries[i].Code = 48 + i;
            FixedLiteralEntries[i].Length = 8;
        }
        for (int i = 144; i <= 255; i++) {
            FixedLiteralEntries[i].Code = 400 + i - 144;
            FixedLiteralEntries[i].Length = 9;
        }
        for (int i = 256; i <= 279; i++) {
            FixedLiteralEntries[i].Code = i - 256;
            FixedLiteralEntries[i].Length = 7;
        }
        for (int i = 280; i <= 287; i++) {
            FixedLiteralEntries[i].Code = 192 + i - 280;
            FixedLiteralEntries[i].Length = 8;
        }
        for (int i = 0; i <= 31; i++) {
            FixedDistanceEntries[i].Code = i;
            FixedDistanceEntries[i].Length = 5;
        }

        FixedTrees = BuildTreePair(FixedLiteralEntries, FixedDistanceEntries);
    }

    /// <summary>
    /// Total bits for the given code lengths; lengths must be at least as long as frequencies.
    /// </summary>
    internal static int ComputeWeightedSum(int[] frequencies, int[] lengths) {
        int sum = 0;
        for (int i = 0; i < frequencies.Length; i++) {
            sum = sum + frequencies[i] * lengths[i];
        }
        return sum;
    }

    /// <summary>
    /// Counts only Huffman code bits under the fixed code, not extra bits or block headers; arrays
    /// longer than 288 or 32 entries would overrun the fixed tables.
    /// </summary>
    internal static int ComputeTotalBits(int[] literalFrequencies, int[] distanceFrequencies) {
        int total = 0;
        for (int i = 0; i < literalFrequencies.Length; i++) {
            total += literalFrequencies[i] * FixedLiteralEntries[i].Length;
        }
        for (int i = 0; i < distanceFrequencies.Length; i++) {
            total += distanceFrequencies[i] * FixedDistanceEntries[i].Length;
        }
        return total;
    }

    internal static CodeEntry[] CreateCodeEntries(int[] lengths) {
        CodeEntry[] entries = new CodeEntry[lengths.Length];
        for (int i = 0; i < lengths.Length; i++) {
            entries[i].Length = lengths[i];
        }
        AssignCanonicalCodes(entries);
        return entries;
    }

    /// <summary>
    /// Throws on an empty array, since entries[0] is read first.
    /// </summary>
    internal static void AssignCanonicalCodes(CodeEntry[] entries) {
        int maxLength = entries[0].Length;
        for (int i = 1; i < entries.Length; i++) {
            if (maxLength < entries[i].Length) {
                maxLength = entries[i].Length;
            }
        }

        int[] lengthCounts = new int[maxLength + 1];
        for (int i = 0; i < entries.Length; i++) {
            lengthCounts[entries[i].Length]++;
        }

        int[] nextCode = new int[maxLength + 1];
        int code = 0;
        // Unused symbols (length 0) must not take up code space, so their count is cleared before
        // codes are stepped.
        lengthCounts[0] = 0;
        // Parses as (code + count) << 1. Example: lengths {2,1,3,3} give counts {0,1,1,2}, so
        // nextCode[1]=0, nextCode[2]=(0+1)<<1=2, nextCode[3]=(2+1)<<1=6. The symbols then get
        // codes 2, 0, 6 and 7.
        for (int bits = 1; bits <= maxLength; bits++) {
            code = code + lengthCounts[bits - 1] << 1;
            nextCode[bits] = code;
        }

        // Symbols of equal length get consecutive codes in symbol order, which is what makes the
        // code canonical.
        for (int i = 0; i < entries.Length; i++) {
            int length = entries[i].Length;
            if (length != 0) {
                entries[i].Code = nextCode[length];
                nextCode[length]++;
            }
        }
    }

    internal static TreePair BuildTreePair(CodeEntry[] literalEntries, CodeEntry[] distanceEntries) {
        TreePair pair = new TreePair();
        pair.LiteralTree = BuildHuffmanTree(literalEntries);
        pair.DistanceTree = BuildHuffmanTree(distanceEntries);
        return pair;
    }

    internal static HuffmanTree BuildHuffmanTree(CodeEntry[] entries) {
        // Symbols with length 0 are left out, so each node keeps its original index as Symbol.
        TreeNode[] nodes = new TreeNode[entries.Length];
        int count = 0;
        for (int i = 0; i < entries.Length; i++) {
            if (entries[i].Length <= 0) {
                continue;
            }
            TreeNode node = default(TreeNode);
            node.Entry = entries[i];
            node.Symbol = (ushort)i;
            nodes[count++] = node;
        }
        return BuildSubtree(nodes, count, 0, 0);
    }

    /// <summary>
    /// Recursively splits the nodes by the bit at this depth, reading codes from the most
    /// significant bit. A node becomes a leaf when its whole code equals the prefix walked so far.
    /// With no nodes, the result is a non-leaf with no children.
    /// </summary>
    private static HuffmanTree BuildSubtree(TreeNode[] nodes, int count, int prefix, int depth) {
        TreeNode[] zeroNodes = new TreeNode[count];
        TreeNode[] oneNodes = new TreeNode[count];
        HuffmanTree tree = new HuffmanTree();
        tree.IsLeaf = false;
        int oneCount = 0;
        int zeroCount = 0;

        for (int i = 0; i < count; i++) {
            TreeNode node = nodes[i];
            if (node.Entry.Length == depth && node.Entry.Code == prefix) {
                tree.IsLeaf = true;
                tree.Symbol = node.Symbol;
            } else if ((node.Entry.Code >> node.Entry.Length - depth - 1 & 1) != 0) {
                oneNodes[oneCount++] = node;
            } else {
                zeroNodes[zeroCount++] = node;
            }
        }

        // Once a leaf is found, any other nodes in this group are dropped.
        if (tree.IsLeaf) {
            return tree;
        }
        if (zeroCount > 0) {
            tree.Zero = BuildSubtree(zeroNodes, zeroCount, prefix << 1, depth + 1);
        }
        if (oneCount > 0) {
            tree.One = BuildSubtree(oneNodes, oneCount, prefix << 1 | 1, depth + 1);
        }
        return tree;
    }

    /// <summary>
    /// Symbol must be a length symbol from 257 to 285.
    /// </summary>
    internal static void GetLengthInfo(int symbol, out int baseLength, out int extraBits) {
        baseLength = LengthBase[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    /// <summary>
    /// Length must lie between 3 and 258. A miss makes BinarySearch return the complement of the
    /// next larger base, so ~index - 1 is the greatest base below it. Example: 20 falls between 19
    /// (index 12) and 23, giving symbol 269, extra value 1 and 2 extra bits.
    /// </summary>
    internal static void GetLengthCode(int length, out int symbol, out int extraValue, out int extraBits) {
        int index = Array.BinarySearch<int>(LengthBase, length);
        if (index < 0) {
            index = ~index - 1;
        }
        symbol = index + 257;
        extraValue = length - LengthBase[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// Same search as GetLengthCode over distances 1 to 32768. Example: distance 6 lies between
    /// bases 5 and 7, giving symbol 4, extra value 1 and 1 extra bit.
    /// </summary>
    internal static void GetDistanceCode(int distance, out int symbol, out int extraValue, out int extraBits) {
        int index = Array.BinarySearch<int>(DistanceBase, distance);
        if (index < 0) {
            index = ~index - 1;
        }
        symbol = index;
        extraValue = distance - DistanceBase[index];
        extraBits = DistanceExtraBits[index];
    }

    internal static int[] ComputeCodeLengths(int[] frequencies, int maxBits) => HuffmanBuilder.BuildLengthLimited(frequencies, maxBits);

    internal static int[] ComputeDefaultCodeLengths(int[] frequencies) => HuffmanBuilder.BuildLengthLimited(frequencies, 15);

    /// <summary>
    /// Width of the extra value that follows the repeat symbols 16, 17 and 18 in RunLengthEncode's
    /// output; other symbols have none.
    /// </summary>
    internal static int GetCodeLengthExtraBits(int symbol) {
        switch (symbol) {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Output interleaves symbols and their extra values in one array, so readers must use
    /// GetCodeLengthExtraBits to tell them apart.
    /// </summary>
    internal static int[] RunLengthEncode(int[] lengths, int offset, int count) {
        IntBuffer output = new IntBuffer();
        int position = 0;

        while (position < count) {
            if (lengths[offset + position] == 0) {
                int run = 0;
                do {
                    run++;
                } while (position + run < count && run < 138 && lengths[offset + position + run] == 0);

                // Runs of 1-2 zeros are written literally, 3-10 as 17 plus run-3, and 11-138 as 18
                // plus run-11.
                if (run < 3) {
                    if (run >= 1) output.Add(0);
                    if (run >= 2) output.Add(0);
                } else if (run < 11) {
                    output.Add(17);
                    output.Add(run - 3);
                } else {
                    output.Add(18);
                    output.Add(run - 11);
                }
                position += run;
                continue;
            }

            // A nonzero length is always written once literally before any repeat, because symbol
            // 16 copies the previous length.
            int value = lengths[offset + position++];
            output.Add(value);

            int repeat = 0;
            // Up to 6 following copies are counted; fewer than 3 are left to be written literally
            // on later passes. Example: 5,5,5,5,5 yields 5 then 16,1.
            while (position + repeat < count && repeat < 6 && lengths[offset + position + repeat] == value) {
                repeat++;
            }
            if (repeat < 3) {
                continue;
            }
            output.Add(16);
            output.Add(repeat - 3);
            position += repeat;
        }

        return output.ToArray();
    }

    private sealed class HuffmanBuilder {
        /// <summary>
        /// Sorts frequencies ascending while carrying the original indexes along, drops the
        /// zero-frequency symbols, and maps the computed lengths back to their original positions.
        /// Unused symbols end up with length 0, and a single used symbol gets length 1.
        /// </summary>
        internal static int[] BuildLengthLimited(int[] frequencies, int maxBits) {
            int[] indices = new int[frequencies.Length];
            int[] sorted = new int[frequencies.Length];
            for (int i = 0; i < indices.Length; i++) {
                indices[i] = i;
            }
            Array.Copy(frequencies, sorted, frequencies.Length);
            Array.Sort<int, int>(sorted, indices);

            int zeroCount = 0;
            while (zeroCount < sorted.Length && sorted[zeroCount] == 0) {
                zeroCount++;
            }

            int[] weights = new int[sorted.Length - zeroCount];
            Array.Copy(sorted, zeroCount, weights, 0, weights.Length);

            int[] codeLengths;
            if (weights.Length == 0) {
                codeLengths = new int[0];
            } else if (weights.Length == 1) {
                codeLengths = new int[1];
                codeLengths[0] = 1;
            } else {
                codeLengths = PackageMerge(weights, maxBits);
            }

            int[] result = new int[frequencies.Length];
            for (int i = 0; i < codeLengths.Length; i++) {
                result[indices[i + zeroCount]] = codeLengths[i];
            }
            return result;
        }

        /// <summary>
        /// Level 0 holds the sorted weights; each later level pairs adjacent items of the level
        /// below into packages and merges them with the weights. Walking back from the top level,
        /// each row's first 2*selected items are scanned. Items matching the next weight lengthen
        /// that symbol by one, and the remaining items are counted as packages, which set how many
        /// items the next lower level contributes.
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits) {
            int symbolCount = weights.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = weights;

            int[] packages = new int[weights.Length / 2];
            for (int i = 0; i < packages.Length; i++) {
                packages[i] = weights[i * 2] + weights[i * 2 + 1];
            }

            for (int level = 1; level < maxBits; level++) {
                int[] merged = MergeSorted(packages, weights);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++) {
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
                }
            }

            int[] lengths = new int[symbolCount];
            int selected = symbolCount - 1;
            for (int level = maxBits - 1; level >= 0; level--) {
                int[] row = levels[level];
                int packageCount = 0;
                int symbol = 0;
                for (int i = 0; i < selected * 2; i++) {
                    if (symbol < weights.Length && weights[symbol] == row[i]) {
                        lengths[symbol]++;
                        symbol++;
                    } else {
                        packageCount++;
                    }
                }
                selected = packageCount;
            }
            return lengths;
        }

        private static int[] MergeSorted(int[] packages, int[] weights) => null;
    }

    /// <summary>
    /// Pairs an entry with its symbol index, since BuildHuffmanTree drops unused symbols and the
    /// array position is lost.
    /// </summary>
    private struct TreeNode {
        internal CodeEntry Entry;
        internal ushort Symbol;
    }
}
