/*
 * Runs GenerateIcon.exe to write an icon to a temporary path, splits the file into its embedded
 * images by reading the icon directory, and checks both the icon layout and that the desktop
 * client's exe contains each image byte for byte. WriteIcon does the run and the split, and both
 * tests share it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class GenerateIconTests
{
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Reads the image count at offset 4. Each 16-byte directory entry starts at offset 6 and gives
    /// the image's byte length at +8 and its file offset at +12. For entry 2 those are bytes 46 and
    /// 50.
    /// </summary>
    private static byte[][] WriteIcon(out byte[] icon)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ico");
        string output;
        Assert.Equal(0, ProgramRun.Run("GenerateIcon.exe", "\"" + path + "\"", new byte[0], out output));
        icon = File.ReadAllBytes(path);
        File.Delete(path);
        byte[][] images = new byte[BitConverter.ToInt16(icon, 4)][];
        for (int i = 0; i < images.Length; i++)
        {
            int entry = 6 + 16 * i;
            images[i] = icon.Skip(BitConverter.ToInt32(icon, entry + 12)).Take(BitConverter.ToInt32(icon, entry + 8)).ToArray();
        }
        return images;
    }

    [Fact]
    public void WritesSixSizedPngEntriesToTheGivenPath()
    {
        byte[] icon;
        byte[][] images = WriteIcon(out icon);
        Assert.Equal(new short[] { 0, 1, 6 }, new[] { BitConverter.ToInt16(icon, 0), BitConverter.ToInt16(icon, 2), BitConverter.ToInt16(icon, 4) });
        int[] sizes = { 256, 128, 64, 48, 32, 16 };
        for (int i = 0; i < sizes.Length; i++)
        {
            // A directory width byte holds the size modulo 256, so a 256 image is stored as 0.
            Assert.Equal(sizes[i] % 256, icon[6 + 16 * i]);
            Assert.Equal(PngSignature, images[i].Take(8).ToArray());
            // IHDR's width, big-endian, at byte 16 of the PNG.
            Assert.Equal(sizes[i], (images[i][18] << 8) | images[i][19]);
        }
        // The last image must end exactly at the end of the file, with nothing after it.
        Assert.Equal(icon.Length, BitConverter.ToInt32(icon, 6 + 16 * 5 + 12) + images[5].Length);
    }

    [Fact]
    public void NomSodExeCarriesTheGeneratedIcon()
    {
        byte[] icon;
        byte[][] images = WriteIcon(out icon);
        byte[] exe = File.ReadAllBytes(ProgramRun.PathOf("NomSodDesktop.exe"));
        foreach (byte[] image in images)
        {
            Assert.True(IndexOf(exe, image) >= 0);
        }
    }

    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= haystack.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && haystack[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}
