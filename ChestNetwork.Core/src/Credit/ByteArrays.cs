namespace ChestNetwork.Core.Credit;

/// <summary>Compares byte arrays by their content rather than by reference.</summary>
internal static class ByteArrays
{
    public static readonly IEqualityComparer<byte[]> Comparer = new ContentComparer();

    private sealed class ContentComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y) =>
            x != null ? y != null && x.AsSpan().SequenceEqual(y) : y == null;

        /// <summary>
        /// Hashes by length alone; arrays that Equals matches always share a length, so the two
        /// stay consistent.
        /// </summary>
        public int GetHashCode(byte[] bytes) => bytes.Length;
    }
}
