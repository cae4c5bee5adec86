/*
 * End-to-end xUnit tests for the conv tool. Each test writes small synthetic DDS files into its
 * own temporary folder, runs conv.dll there as a child process, and then checks the bytes of the
 * index image and palette files it writes, along with its console text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Conv.Tests
{
    public class ConvTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh, empty
        /// folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("conv").FullName;

        // Runs the built conv.dll as a user does, in the test's own folder, and returns what it printed.
        string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "conv.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info)!;
            // Reading stderr in the background means a full error pipe cannot stall the child
            // while stdout is read to its end.
            process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // A hung tool fails the test after 60 seconds instead of blocking the run.
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        // A 32-bit DDS: a 128-byte header with height at byte 12 and width at byte 16, then 4 bytes a pixel.
        byte[] WriteDds(string name, params byte[][] pixels)
        {
            // Height is 1 and width is the pixel count, so three pixels give a 140-byte file.
            byte[] data = new byte[128 + 4 * pixels.Length];
            Encoding.ASCII.GetBytes("DDS ").CopyTo(data, 0);
            BitConverter.GetBytes(1).CopyTo(data, 12);
            BitConverter.GetBytes(pixels.Length).CopyTo(data, 16);
            for (int i = 0; i < pixels.Length; i++) pixels[i].CopyTo(data, 128 + 4 * i);
            File.WriteAllBytes(Path.Combine(dir, name), data);
            return data;
        }

        static byte[][] DistinctColours(int count) =>
            Enumerable.Range(0, count).Select(k => new byte[] { (byte)k, (byte)(k >> 8), 0, 0 }).ToArray();

        byte[] Read(string name) => File.ReadAllBytes(Path.Combine(dir, name));

        [Fact]
        public void ConvertsAtGivenToleranceAndNamesOutputs()
        {
            byte[] source = WriteDds("x_ARGB_ru.dds", new byte[] { 1, 2, 3, 4 }, new byte[] { 5, 6, 7, 8 }, new byte[] { 1, 2, 3, 4 });
            // A name carrying the _ARGB_ru suffix yields x.dds and x_plt.dds, while y.dds below
            // yields names with _OUT.
            Run("x_ARGB_ru.dds");

            byte[] image = Read("x.dds");
            Assert.Equal(new byte[] { 0x44, 0x44, 0x53, 0x20, 0x7C, 0, 0, 0, 0x07, 0x10, 0x08, 0 }, image[..12]);
            Assert.Equal(source[12..20], image[12..20]);
            Assert.Equal(new byte[] { 0, 1, 0 }, image[128..]);
            byte[] palette = Read("x_plt.dds");
            // The palette file is 128 + 256 × 4 = 1152 bytes.
            Assert.Equal(1152, palette.Length);
            // Entries hold each source pixel's bytes reversed, so {1,2,3,4} becomes {4,3,2,1}.
            Assert.Equal(new byte[] { 4, 3, 2, 1, 8, 7, 6, 5 }, palette[128..136]);
            Assert.All(palette[136..], b => Assert.Equal(0, b));

            WriteDds("y.dds", new byte[] { 10, 10, 10, 10 }, new byte[] { 11, 10, 10, 10 }, new byte[] { 12, 10, 10, 10 });
            Run("y.dds", "1");
            // At tolerance 1, pixel 11 matches 10 and reuses entry 0, while 12 is 2 away and gets
            // entry 1.
            Assert.Equal(new byte[] { 0, 0, 1 }, Read("y_OUT.dds")[128..]);
            Assert.True(File.Exists(Path.Combine(dir, "y_OUT_plt.dds")));
        }

        [Fact]
        public void PaletteHolds256ColoursAndOverflowsAt257()
        {
            WriteDds("full.dds", DistinctColours(256));
            Assert.DoesNotContain("Палитра", Run("full.dds"));
            Assert.Equal(255, Read("full_OUT.dds")[^1]);
            // Entry 255 starts at 128 + 255 × 4 = 1148 and holds colour 255 reversed.
            Assert.Equal(new byte[] { 0, 0, 0, 0xFF }, Read("full_OUT_plt.dds")[1148..]);

            WriteDds("over.dds", DistinctColours(257));
            Assert.Contains("Палитра превысила максимальный размер", Run("over.dds", "0"));
            Assert.False(File.Exists(Path.Combine(dir, "over_OUT_plt.dds")));
        }

        [Fact]
        public void AutomaticToleranceRisesUntilPaletteFits()
        {
            WriteDds("z.dds", DistinctColours(257));
            // A tolerance of -1 lets the tool raise it by itself when 257 colours overflow.
            Assert.Contains("Палитра не была сформирована. Увеличиваем допуск до 1", Run("z.dds", "-1"));
            Assert.True(File.Exists(Path.Combine(dir, "z_OUT.dds")));
            Assert.True(File.Exists(Path.Combine(dir, "z_OUT_plt.dds")));
        }

        [Fact]
        public void MissingFilePrintsErrorAndWritesNothing()
        {
            Assert.Contains("Could not find file", Run("missing.dds"));
            // A missing input must leave the folder empty.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Contains("Не указан файл. Использование утилиты - conv.exe <файл> [допуск]", Run());
        }
    }
}
