using System.Reflection.PortableExecutable;
using System.Text;
using JalreRel.Shared;
using Xunit;

namespace JalreRel.Shared.Tests;

/// <summary>
/// The editors run on a temporary copy of the built JalreRel.Shared.dll, a real PE file with .text,
/// .rsrc and .reloc sections, and the result is read back with System.Reflection.PortableExecutable.
/// </summary>
public sealed class ResourceEditorTests : IDisposable
{
    private const int RtIcon = 3;
    private const int RtGroupIcon = 14;
    private const int RtVersion = 16;

    private readonly string _folder = Directory.CreateTempSubdirectory("jalrerel-tests-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void VersionStampWritesBothLanguagesWithNormalizedVersion()
    {
        var exe = CopyPeFile();
        var metadata = new ExeVersionMetadata
        {
            FileDescription = "Demo setup",
            ProductName = "Demo",
            FileVersion = "2.5beta.7",
            ProductVersion = "2.5",
            CompanyName = "Demo Company",
            OriginalFilename = "Setup.exe"
        };

        Assert.True(ExeVersionResourceEditor.TryUpdate(exe, metadata));

        var resources = ReadResources(exe);
        foreach (var language in new[] { 0, 1033 })
        {
            var version = resources[(RtVersion, 1, language)];
            var fixedInfo = version.AsSpan().IndexOf(BitConverter.GetBytes(0xFEEF04BDu));
            Assert.Equal((2u << 16) | 5u, BitConverter.ToUInt32(version, fixedInfo + 8));
            Assert.Equal(7u << 16, BitConverter.ToUInt32(version, fixedInfo + 12));
            var text = Encoding.Unicode.GetString(version);
            foreach (var value in new[] { "2.5.7.0", "Demo setup", "Demo Company", "Setup.exe", "Setup" })
            {
                Assert.Contains("\0" + value + "\0", text);
            }
        }

        // The rest of the image is untouched: the assembly's metadata still reads.
        using var reader = new PEReader(File.OpenRead(exe));
        Assert.True(reader.HasMetadata);
        Assert.NotEmpty(reader.GetMetadata().GetContent());
    }

    [Fact]
    public void VersionStampKeepsAppendedDataAndRefusesWhereTheResourcesOutgrowIt()
    {
        var payload = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        var metadata = new ExeVersionMetadata { ProductName = "Demo", FileVersion = "3.1" };

        // The first stamp grows the resource section, so the data that began after the old image
        // would be overwritten: the editor reports false and leaves the file as it was.
        var grown = CopyPeFile();
        File.AppendAllBytes(grown, payload);
        var before = File.ReadAllBytes(grown);
        Assert.False(ExeVersionResourceEditor.TryUpdate(grown, metadata));
        Assert.Equal(before, File.ReadAllBytes(grown));

        // A second stamp fits in the grown section, so the appended data comes back byte for byte.
        var stamped = CopyPeFile();
        Assert.True(ExeVersionResourceEditor.TryUpdate(stamped, metadata));
        var image = File.ReadAllBytes(stamped);
        File.AppendAllBytes(stamped, payload);
        Assert.True(ExeVersionResourceEditor.TryUpdate(stamped, new ExeVersionMetadata { ProductName = "Other" }));
        var result = File.ReadAllBytes(stamped);
        Assert.Equal(image.Length + payload.Length, result.Length);
        Assert.Equal(payload, result[image.Length..]);
        Assert.Contains("\0Other\0", Encoding.Unicode.GetString(ReadResources(stamped)[(RtVersion, 1, 1033)]));

        Assert.False(ExeVersionResourceEditor.TryUpdate(Path.Combine(_folder, "missing.exe"), metadata));
    }

    [Fact]
    public void IconUpdateWritesEachImageAndAGroupPointingAtThem()
    {
        var exe = CopyPeFile();
        var original = ReadResources(exe);
        byte[][] images = [Enumerable.Repeat((byte)0x11, 40).ToArray(), Enumerable.Repeat((byte)0x22, 70).ToArray()];

        Assert.True(ExeIconResourceEditor.TryUpdate(exe, WriteIcon(images, images.Select(i => i.Length).ToArray())));

        var resources = ReadResources(exe);
        Assert.Equal(images[0], resources[(RtIcon, 1, 0)]);
        Assert.Equal(images[1], resources[(RtIcon, 2, 0)]);
        var group = resources[(RtGroupIcon, 32512, 0)];
        Assert.Equal(6 + 2 * 14, group.Length);
        Assert.Equal(2, BitConverter.ToUInt16(group, 4));
        Assert.Equal(70u, BitConverter.ToUInt32(group, 6 + 14 + 8));
        Assert.Equal(2, BitConverter.ToUInt16(group, 6 + 14 + 12));
        // The resources the file had before stay as they were.
        foreach (var pair in original)
        {
            Assert.Equal(pair.Value, resources[pair.Key]);
        }
    }

    [Fact]
    public void IconUpdateDropsBrokenEntriesAndRejectsAFileThatIsNoIcon()
    {
        var exe = CopyPeFile();
        byte[][] images = [[1, 2, 3, 4], [5, 6, 7, 8], [9, 10, 11, 12]];
        // The second entry claims more bytes than the file holds.
        Assert.True(ExeIconResourceEditor.TryUpdate(exe, WriteIcon(images, [4, 5000, 4])));
        var ids = ReadResources(exe).Keys.Where(k => k.Type == RtIcon).Select(k => k.Name).Order();
        Assert.Equal([1, 3], ids);

        var before = File.ReadAllBytes(exe);
        // A cursor file has the same layout, with type 2 in place of 1.
        var notAnIcon = WriteIcon(images, [4, 4, 4]);
        var bytes = File.ReadAllBytes(notAnIcon);
        bytes[2] = 2;
        File.WriteAllBytes(notAnIcon, bytes);
        Assert.False(ExeIconResourceEditor.TryUpdate(exe, notAnIcon));
        Assert.Equal(before, File.ReadAllBytes(exe));
    }

    private string CopyPeFile()
    {
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(typeof(ExeVersionResourceEditor).Assembly.Location, path);
        return path;
    }

    /// <summary>
    /// Writes an .ico: the ICONDIR header, one 16-byte entry per image with the given byte count,
    /// then the images one after another.
    /// </summary>
    private string WriteIcon(byte[][] images, int[] declaredSizes)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)images.Length);
        var offset = 6 + 16 * images.Length;
        for (var i = 0; i < images.Length; i++)
        {
            writer.Write([(byte)(16 * (i + 1)), (byte)(16 * (i + 1)), (byte)0, (byte)0]);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(declaredSizes[i]);
            writer.Write(offset);
            offset += images[i].Length;
        }

        foreach (var image in images)
        {
            writer.Write(image);
        }

        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".ico");
        File.WriteAllBytes(path, stream.ToArray());
        return path;
    }

    /// <summary>
    /// Walks the three levels of the resource directory (types, names, languages) down to the data.
    /// </summary>
    private static Dictionary<(int Type, int Name, int Language), byte[]> ReadResources(string path)
    {
        using var reader = new PEReader(File.OpenRead(path));
        var table = reader.PEHeaders.PEHeader!.ResourceTableDirectory;
        var directory = reader.GetSectionData(table.RelativeVirtualAddress).GetContent().ToArray();
        var resources = new Dictionary<(int, int, int), byte[]>();
        foreach (var (type, names) in Entries(directory, 0))
        {
            foreach (var (name, languages) in Entries(directory, names))
            {
                foreach (var (language, leaf) in Entries(directory, languages))
                {
                    var data = reader.GetSectionData(BitConverter.ToInt32(directory, leaf));
                    resources[(type, name, language)] = data.GetContent(0, BitConverter.ToInt32(directory, leaf + 4)).ToArray();
                }
            }
        }

        return resources;
    }

    private static IEnumerable<(int Id, int Offset)> Entries(byte[] directory, int offset)
    {
        var count = BitConverter.ToUInt16(directory, offset + 12) + BitConverter.ToUInt16(directory, offset + 14);
        for (var i = 0; i < count; i++)
        {
            var entry = offset + 16 + (8 * i);
            yield return (BitConverter.ToInt32(directory, entry), BitConverter.ToInt32(directory, entry + 4) & 0x7FFFFFFF);
        }
    }
}
