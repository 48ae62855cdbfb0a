namespace Toolpaths.Core
{
    /// <summary>
    /// A lightweight pointer to a specific position in the history log for random access.
    /// </summary>
    public readonly struct HistoryLogPointer
    {
        /// <summary>
        /// A tile coordinate plus the snapshot index within it; BufferOffset and BufferLength mark
        /// the slice of the buffer holding that entry.
        /// </summary>
        public int TileX { get; }
        public int TileY { get; }
        public int SnapshotIndex { get; }
        public int BufferOffset { get; }
        public int BufferLength { get; }

        public HistoryLogPointer(int tileX, int tileY, int snapshotIndex, int bufferOffset, int bufferLength)
        {
            this.TileX = tileX;
            this.TileY = tileY;
            this.SnapshotIndex = snapshotIndex;
            this.BufferOffset = bufferOffset;
            this.BufferLength = bufferLength;
        }
    }
}
