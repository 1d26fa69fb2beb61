using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using BepInEx;
using ShiftSlip;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Harmony patches are process-wide, so tests that load the plug-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShiftSlip.Tests;

/// <summary>
/// Each test gets the plug-in loaded into the stand-in game, with its own BepInEx folder.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("shiftslip").FullName;

    protected HostTest()
    {
        Paths.BepInExRootPath = Root;
        Game = new StandInGame();
    }

    protected StandInGame Game { get; private set; }

    internal static Shift Active => Plugin.Instance.Active;

    protected string ConfigPath => Path.Combine(Root, "config", Plugin.Id + ".cfg");

    /// <summary>
    /// Ends the game and starts it again, after changing one line of the config file.
    /// </summary>
    protected void Restart(string line, string replacement)
    {
        Game.Dispose();
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(line, replacement));
        Game = new StandInGame();
    }

    protected static void Press(Key key)
    {
        Keyboard.current.Press(key);
        Engine.Frame();
    }

    /// <summary>
    /// A salvage floor is generated and the next frame sees it.
    /// </summary>
    protected void Floor(string site = "Swiftbroom Academy")
    {
        Game.Floor(site);
        Engine.Frame();
    }

    public void Dispose()
    {
        Game.Dispose();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Reads an RGB PNG back, checking every chunk's CRC; the zlib stream checks its own Adler-32.
    /// </summary>
    internal static (int Width, int Height, byte[] Pixels) ReadPng(byte[] file)
    {
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, file[..8]);
        byte[] header = null;
        var data = new MemoryStream();
        for (var at = 8; at < file.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 8 + length)),
                Crc32.HashToUInt32(file.AsSpan(at + 4, length + 4)));
            var tag = Encoding.ASCII.GetString(file, at + 4, 4);
            if (tag == "IHDR")
            {
                header = file[(at + 8)..(at + 8 + length)];
            }
            else if (tag == "IDAT")
            {
                data.Write(file, at + 8, length);
            }

            at += length + 12;
        }

        var width = BinaryPrimitives.ReadInt32BigEndian(header);
        var height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));
        Assert.Equal(new byte[] { 8, 2, 0, 0, 0 }, header[8..]);
        data.Position = 0;
        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(data, CompressionMode.Decompress))
        {
            zlib.CopyTo(raw);
        }

        // Every row is a filter byte of 0 and then the row's RGB bytes.
        var rows = raw.ToArray();
        Assert.Equal(height * (1 + width * 3), rows.Length);
        var pixels = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            Assert.Equal(0, rows[y * (1 + width * 3)]);
            Array.Copy(rows, y * (1 + width * 3) + 1, pixels, y * width * 3, width * 3);
        }

        return (width, height, pixels);
    }
}
