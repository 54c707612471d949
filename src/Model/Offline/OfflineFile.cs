/*
 * Holds one file record of an offline package: its lowercase hex hash, the length and start offset
 * of its data, and a stream limited to that data.
 */
using System.IO;

namespace ZalroTra.GuiTest.Model.Offline;

internal class OfflineFile
{
    internal string Hash;
    internal long PackSize;
    internal long PackOffset;
    internal Stream PackStream;

    internal OfflineFile(string hash, long packSize, long packOffset, Stream stream)
    {
        this.Hash = hash;
        this.PackSize = packSize;
        this.PackOffset = packOffset;
        this.PackStream = stream;
    }
}
