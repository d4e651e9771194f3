/*
 * Replaces the icon images in an executable with those from a .ico file, using the Win32
 * resource-update calls. TryUpdate checks both paths. ReadIco then parses the icon directory and
 * copies out each image, and BuildGroupIcon turns the same entries into a group-icon directory.
 * Inside one BeginUpdateResource/EndUpdateResource session, each image is written as its own icon
 * resource, followed by the group that refers to the images by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace JalreRel.Shared;

public static class ExeIconResourceEditor
{
    /// <summary>
    /// Resource types are passed as integer ids in place of type-name strings: 3 marks a single
    /// icon image and 14 marks a group-icon directory.
    /// </summary>
    private static readonly IntPtr RT_ICON = new IntPtr(3);
    private static readonly IntPtr RT_GROUP_ICON = new IntPtr(14);
    private static readonly IntPtr GROUP_ICON_APP = new IntPtr(32512);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateResource(
        IntPtr hUpdate,
        IntPtr lpType,
        IntPtr lpName,
        ushort wLanguage,
        byte[] lpData,
        uint cbData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

    public static bool TryUpdate(string exePath, string icoPath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(icoPath) || !File.Exists(icoPath))
        {
            return false;
        }

        try
        {
            var entries = ReadIco(icoPath);
            if (entries.Count == 0)
            {
                return false;
            }

            var groupData = BuildGroupIcon(entries);
            var handle = BeginUpdateResource(exePath, false);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            // Because of the |= below, this ends true when at least one UpdateResource call
            // succeeds, not only when all of them do.
            var succeeded = false;
            try
            {
                foreach (var entry in entries)
                {
                    succeeded |= UpdateResource(
                        handle,
                        RT_ICON,
                        new IntPtr(entry.ResourceId),
                        0,
                        entry.ImageData,
                        (uint)entry.ImageData.Length);
                }

                succeeded |= UpdateResource(
                    handle,
                    RT_GROUP_ICON,
                    GROUP_ICON_APP,
                    0,
                    groupData,
                    (uint)groupData.Length);
            }
            finally
            {
                // Commits the queued writes when anything succeeded. When every call failed,
                // fDiscard is true and the file is left as it was.
                EndUpdateResource(handle, !succeeded);
            }

            return succeeded;
        }
        catch
        {
            // Any exception is reported as false, including an EndOfStreamException from a
            // truncated .ico directory.
            return false;
        }
    }

    private static bool FileEndsWith(string path, byte[] suffix)
    {
        try
        {
            if (suffix.Length == 0)
            {
                return true;
            }

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length < suffix.Length)
            {
                return false;
            }

            fs.Seek(-suffix.Length, SeekOrigin.End);
            var buffer = new byte[suffix.Length];
            if (fs.Read(buffer, 0, buffer.Length) != suffix.Length)
            {
                return false;
            }

            for (var i = 0; i < suffix.Length; i++)
            {
                if (buffer[i] != suffix[i])
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the .ico layout: a 6-byte header (reserved 0, type 1, image count), then one 16-byte
    /// directory entry per image. A wrong header or a zero count yields an empty list, which
    /// TryUpdate treats as failure.
    /// </summary>
    private static List<IcoEntry> ReadIco(string icoPath)
    {
        var bytes = File.ReadAllBytes(icoPath);
        using var ms = new MemoryStream(bytes);
        using var br = new BinaryReader(ms);
        var reserved = br.ReadUInt16();
        var type = br.ReadUInt16();
        var count = br.ReadUInt16();
        if (reserved != 0 || type != 1 || count == 0)
        {
            return new List<IcoEntry>();
        }

        var entries = new List<IcoEntry>();
        for (var i = 0; i < count; i++)
        {
            // ResourceId comes from the directory position before any filtering, so ids run from 1
            // to count. A ushort count keeps i + 1 within range of the checked cast.
            var entry = new IcoEntry
            {
                Width = br.ReadByte(),
                Height = br.ReadByte(),
                ColorCount = br.ReadByte(),
                Reserved = br.ReadByte(),
                Planes = br.ReadUInt16(),
                BitCount = br.ReadUInt16(),
                BytesInRes = br.ReadUInt32(),
                ImageOffset = br.ReadUInt32(),
                ResourceId = checked((ushort)(i + 1))
            };
            entries.Add(entry);
        }

        foreach (var entry in entries)
        {
            if (entry.ImageOffset + entry.BytesInRes > bytes.Length)
            {
                continue;
            }

            entry.ImageData = new byte[entry.BytesInRes];
            Buffer.BlockCopy(bytes, (int)entry.ImageOffset, entry.ImageData, 0, (int)entry.BytesInRes);
        }

        // Entries whose offset plus size ran past the file never got data and are dropped here.
        // This leaves gaps: with three entries and the second out of range, ids 1 and 3 remain,
        // and the group directory refers to those same ids.
        entries.RemoveAll(e => e.ImageData.Length == 0);
        return entries;
    }

    /// <summary>
    /// Writes the same 6-byte header with the count after filtering. Each 14-byte entry then
    /// repeats the .ico entry fields but puts the 2-byte resource id where the .ico file has its
    /// 4-byte image offset.
    /// </summary>
    private static byte[] BuildGroupIcon(IReadOnlyList<IcoEntry> entries)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((ushort)0);
        bw.Write((ushort)1);
        bw.Write((ushort)entries.Count);
        foreach (var entry in entries)
        {
            bw.Write(entry.Width);
            bw.Write(entry.Height);
            bw.Write(entry.ColorCount);
            bw.Write(entry.Reserved);
            bw.Write(entry.Planes);
            bw.Write(entry.BitCount);
            bw.Write(entry.BytesInRes);
            bw.Write(entry.ResourceId);
        }

        return ms.ToArray();
    }

    private sealed class IcoEntry
    {
        public byte Width;
        public byte Height;
        public byte ColorCount;
        public byte Reserved;
        public ushort Planes;
        public ushort BitCount;
        public uint BytesInRes;
        public uint ImageOffset;
        public ushort ResourceId;
        public byte[] ImageData = Array.Empty<byte>();
    }
}
