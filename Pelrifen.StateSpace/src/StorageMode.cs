/*
 * Chooses where exploration data lives, from all in memory, through streaming to disk, to disk
 * with eviction; the enum is stored as a byte, and each member's Description attribute carries its
 * explanatory text.
 */
using System;
using System.ComponentModel;

namespace Pelrifen.StateSpace
{
    public enum StorageMode : byte
    {
        [Description("Keep all data in memory, including the state vectors of all partitions.")]
        Memory,
        [Description("Stream the model matrix to disk, but keep the current partition's state vector in memory during exploration.")]
        Hybrid,
        [Description("Stream the model matrix and state vector to disk. When running low on memory, evict infrequently-used parts of the current partition's state vector from memory.")]
        Disk,
    }
}
