/*
 * Writes a version-information resource, built from an ExeVersionMetadata, into an executable.
 * TryUpdate first snapshots the whole file and has ReadPeOverlay find any bytes stored after the
 * last section. BuildVersionResource then serialises the metadata as nested blocks through
 * WriteBlock. The resource is written under two language ids in one update session. Afterwards the
 * saved trailing bytes are written back at their old offset, or the original file is restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace JalreRel.Shared;

/// <summary>
/// Plain inputs for the resource. Version strings are normalised later, and a blank InternalName
/// falls back to OriginalFilename.
/// </summary>
public sealed class ExeVersionMetadata
{
    public string FileDescription { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string FileVersion { get; set; } = "1.0.0.0";
    public string ProductVersion { get; set; } = "1.0.0";
    public string Copyright { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string OriginalFilename { get; set; } = "";
    public string InternalName { get; set; } = "";
}

public static class ExeVersionResourceEditor
{
    private const int RT_VERSION = 16;
    private const int VERSION_ID = 1;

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

    public static bool TryUpdate(string exePath, ExeVersionMetadata metadata)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return false;
        }

        try
        {
            // Read before the update, so that both the trailing bytes and the complete original
            // file are available to the restore step below.
            var original = File.ReadAllBytes(exePath);
            var overlay = ReadPeOverlay(original);
            var resource = BuildVersionResource(metadata);
            var handle = BeginUpdateResource(exePath, false);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            var updated = false;
            try
            {
                updated = UpdateResource(handle, new IntPtr(RT_VERSION), new IntPtr(VERSION_ID), 0, resource, (uint)resource.Length);
                // The same bytes are written for language 0 and language 1033. Because the call
                // comes before ||, the second write runs even when the first succeeded, and
                // updated is true if either call succeeded.
                updated = UpdateResource(handle, new IntPtr(RT_VERSION), new IntPtr(VERSION_ID), 1033, resource, (uint)resource.Length) || updated;
            }
            finally
            {
                EndUpdateResource(handle, !updated);
            }

            if (!updated)
            {
                return false;
            }

            // The file is cut back to the original overlay offset before the saved bytes are
            // written there again. Where the rewritten image reaches past that offset, the original
            // file is put back, so the overlay is not lost.
            if (overlay.Data.Length > 0)
            {
                using var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                if (fs.Length > overlay.Offset)
                {
                    fs.SetLength(0);
                    fs.Write(original, 0, original.Length);
                    return false;
                }

                fs.SetLength(overlay.Offset);
                fs.Position = overlay.Offset;
                fs.Write(overlay.Data, 0, overlay.Data.Length);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the MZ stamp and reads the PE header offset at byte 60, then checks the PE\0\0
    /// signature. It then walks the 40-byte section headers, which follow the 24-byte signature and
    /// file header plus the optional header. The image ends at the largest PointerToRawData +
    /// SizeOfRawData. For example, sections ending at 0x3000 in a 0x3400-byte file give Offset
    /// 0x3000 and 0x400 bytes of data. Every malformed or overlay-free case returns an empty
    /// result.
    /// </summary>
    private static PeOverlayInfo ReadPeOverlay(byte[] bytes)
    {
        try
        {
            if (bytes.Length < 64 || bytes[0] != 'M' || bytes[1] != 'Z')
            {
                return new PeOverlayInfo();
            }

            var peOffset = BitConverter.ToInt32(bytes, 60);
            if (peOffset <= 0 || peOffset + 24 >= bytes.Length)
            {
                return new PeOverlayInfo();
            }

            if (bytes[peOffset] != 'P' || bytes[peOffset + 1] != 'E' || bytes[peOffset + 2] != 0 || bytes[peOffset + 3] != 0)
            {
                return new PeOverlayInfo();
            }

            var numberOfSections = BitConverter.ToUInt16(bytes, peOffset + 6);
            var sizeOfOptionalHeader = BitConverter.ToUInt16(bytes, peOffset + 20);
            var sectionTable = peOffset + 24 + sizeOfOptionalHeader;
            var endOfImage = 0;

            for (var i = 0; i < numberOfSections; i++)
            {
                var sectionOffset = sectionTable + (i * 40);
                if (sectionOffset + 40 > bytes.Length)
                {
                    break;
                }

                var sizeOfRawData = BitConverter.ToInt32(bytes, sectionOffset + 16);
                var pointerToRawData = BitConverter.ToInt32(bytes, sectionOffset + 20);
                if (pointerToRawData > 0 && sizeOfRawData > 0)
                {
                    endOfImage = Math.Max(endOfImage, pointerToRawData + sizeOfRawData);
                }
            }

            if (endOfImage <= 0 || endOfImage >= bytes.Length)
            {
                return new PeOverlayInfo();
            }

            var overlay = new byte[bytes.Length - endOfImage];
            Buffer.BlockCopy(bytes, endOfImage, overlay, 0, overlay.Length);
            return new PeOverlayInfo
            {
                Offset = endOfImage,
                Data = overlay
            };
        }
        catch
        {
            return new PeOverlayInfo();
        }
    }

    private static byte[] BuildVersionResource(ExeVersionMetadata metadata)
    {
        var fileVersion = NormalizeVersion(metadata.FileVersion);
        var productVersion = NormalizeVersion(metadata.ProductVersion);
        var originalFilename = Safe(metadata.OriginalFilename);
        // InternalName falls back to OriginalFilename without its extension, so "tool.exe" gives
        // "tool".
        var internalName = string.IsNullOrWhiteSpace(metadata.InternalName)
            ? (string.IsNullOrWhiteSpace(originalFilename) ? string.Empty : Path.GetFileNameWithoutExtension(originalFilename))
            : Safe(metadata.InternalName);

        var strings = new Dictionary<string, string>
        {
            ["CompanyName"] = Safe(metadata.CompanyName),
            ["FileDescription"] = Safe(metadata.FileDescription),
            ["FileVersion"] = fileVersion.Text,
            ["ProductName"] = Safe(metadata.ProductName),
            ["ProductVersion"] = string.IsNullOrWhiteSpace(metadata.ProductVersion) ? productVersion.Text : Safe(metadata.ProductVersion),
            ["LegalCopyright"] = Safe(metadata.Copyright)
        };

        // Blank names are left out of the table entirely rather than written as empty strings.
        if (!string.IsNullOrWhiteSpace(internalName))
        {
            strings["InternalName"] = internalName;
        }

        if (!string.IsNullOrWhiteSpace(originalFilename))
        {
            strings["OriginalFilename"] = originalFilename;
        }

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.Unicode);

        // 52 is the fixed info's value length, since WriteFixedFileInfo writes 13 four-byte
        // fields. The key 040904B0 joins hex 0409 and 04B0, which are the 1033 and 1200 written
        // into Translation, whose value length of 4 covers those two ushorts.
        WriteBlock(bw, "VS_VERSION_INFO", 0, () => WriteFixedFileInfo(bw, fileVersion, productVersion), () =>
        {
            WriteBlock(bw, "StringFileInfo", 1, null, () =>
            {
                WriteBlock(bw, "040904B0", 1, null, () =>
                {
                    foreach (var pair in strings)
                    {
                        WriteStringBlock(bw, pair.Key, pair.Value);
                    }
                });
            });

            WriteBlock(bw, "VarFileInfo", 1, null, () =>
            {
                WriteBlock(bw, "Translation", 0, () =>
                {
                    bw.Write((ushort)1033);
                    bw.Write((ushort)1200);
                }, null, 4);
            });
        }, 52);

        return ms.ToArray();
    }

    /// <summary>
    /// Writes the length, value-length and type words, then the key as a null-terminated UTF-16
    /// string, then the value and the children, each starting on a four-byte boundary. The length
    /// word is written as 0 and patched at the end. Nested blocks therefore finish before their
    /// parent measures itself, and each length includes its trailing padding.
    /// </summary>
    private static void WriteBlock(BinaryWriter bw, string key, ushort valueType, Action? valueWriter, Action? childrenWriter, int explicitValueLength = 0)
    {
        AlignDword(bw);
        var blockStart = bw.BaseStream.Position;
        bw.Write((ushort)0);
        bw.Write((ushort)explicitValueLength);
        bw.Write(valueType);
        WriteUnicodeNullString(bw, key);
        AlignDword(bw);
        valueWriter?.Invoke();
        AlignDword(bw);
        childrenWriter?.Invoke();
        AlignDword(bw);
        var blockEnd = bw.BaseStream.Position;
        bw.BaseStream.Position = blockStart;
        bw.Write((ushort)(blockEnd - blockStart));
        bw.BaseStream.Position = blockEnd;
    }

    private static void WriteStringBlock(BinaryWriter bw, string key, string value)
    {
        value ??= string.Empty;
        // For text, the value length counts characters including the terminator, so "abc" gives 4.
        WriteBlock(bw, key, 1, () => WriteUnicodeNullString(bw, value), null, value.Length + 1);
    }

    /// <summary>
    /// Writes the signature and structure version, then the file and product versions as two DWORDs
    /// each, then seven more fields as fixed constants.
    /// </summary>
    private static void WriteFixedFileInfo(BinaryWriter bw, VersionParts fileVersion, VersionParts productVersion)
    {
        bw.Write(0xFEEF04BDu);
        bw.Write(0x00010000u);
        bw.Write(MakeVersionDword(fileVersion.Major, fileVersion.Minor));
        bw.Write(MakeVersionDword(fileVersion.Build, fileVersion.Revision));
        bw.Write(MakeVersionDword(productVersion.Major, productVersion.Minor));
        bw.Write(MakeVersionDword(productVersion.Build, productVersion.Revision));
        bw.Write(0x0000003Fu);
        bw.Write(0x00000000u);
        bw.Write(0x00040004u);
        bw.Write(0x00000001u);
        bw.Write(0x00000000u);
        bw.Write(0x00000000u);
        bw.Write(0x00000000u);
    }

    private static uint MakeVersionDword(int high, int low)
    {
        // Each part is masked to 16 bits and the high part goes first, so 2 and 5 give 0x00020005.
        return (uint)(((high & 0xFFFF) << 16) | (low & 0xFFFF));
    }

    private static void WriteUnicodeNullString(BinaryWriter bw, string value)
    {
        // With the writer's UTF-16 encoding each char takes two bytes, so the terminator adds two
        // zero bytes.
        foreach (var ch in value)
        {
            bw.Write(ch);
        }

        bw.Write('\0');
    }

    private static void AlignDword(BinaryWriter bw)
    {
        while ((bw.BaseStream.Position % 4) != 0)
        {
            bw.Write((byte)0);
        }
    }

    private static string Safe(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static VersionParts NormalizeVersion(string? value)
    {
        var values = new List<int>();
        if (!string.IsNullOrWhiteSpace(value))
        {
            foreach (var part in value.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var digits = new string(part.TakeWhile(char.IsDigit).ToArray());
                if (!int.TryParse(digits, out var number))
                {
                    break;
                }

                values.Add(Math.Clamp(number, 0, 65535));
                if (values.Count == 4)
                {
                    break;
                }
            }
        }

        while (values.Count < 4)
        {
            values.Add(0);
        }

        if (values.All(v => v == 0))
        {
            values[0] = 1;
        }

        return new VersionParts(values[0], values[1], values[2], values[3], string.Join('.', values));
    }

    private sealed class PeOverlayInfo
    {
        public long Offset { get; init; }
        public byte[] Data { get; init; } = Array.Empty<byte>();
    }

    private readonly record struct VersionParts(int Major, int Minor, int Build, int Revision, string Text);
}
