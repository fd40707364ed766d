/*
 * Writes a Motion-JPEG AVI file incrementally. The constructor writes the RIFF and header lists
 * with zero placeholders for sizes and frame counts. Each WriteFrameJpeg call appends an
 * already-encoded JPEG as a "00dc" chunk in the movi list and records its offset and size. Finish
 * then appends the idx1 index and seeks back to patch the placeholders. Frames must be written
 * before Finish, after which writing throws, and Dispose runs Finish if it has not been called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelreLin.Desktop.Capture;

/// <summary>写出 MJPEG AVI（RIFF），便于浏览器/播放器按 movi 顺序解码。</summary>
public sealed class MjpegAviWriter : IDisposable
{
    private readonly FileStream _fs;
    private readonly BinaryWriter _bw;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly long _moviDataStart;
    private readonly List<(int Offset, int Size)> _index = [];
    private bool _finished;

    public MjpegAviWriter(string path, int width, int height, int fps)
    {
        // Dimensions are rounded down to even and kept at least 2: 1921 becomes 1920, and 1
        // becomes 2.
        _width = Math.Max(2, width & ~1);
        _height = Math.Max(2, height & ~1);
        // fps is clamped to 1..60. At 30 fps the header gets 1000000 / 30 = 33333 microseconds per
        // frame.
        _fps = Math.Clamp(fps, 1, 60);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // ReadWrite access is needed because Finish seeks back to patch header fields that were
        // already written.
        _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        _bw = new BinaryWriter(_fs, Encoding.ASCII, leaveOpen: true);
        WriteHeaders();
        // Index offsets are measured from here, the first byte after the "movi" tag.
        _moviDataStart = _fs.Position;
    }

    public int FrameCount => _index.Count;

    public void WriteFrameJpeg(byte[] jpeg)
    {
        ObjectDisposedException.ThrowIf(_finished, this);

        var chunkOffset = (int)(_fs.Position - _moviDataStart);
        var padded = jpeg.Length;
        // Chunk data is padded to an even length. A 1001-byte JPEG writes 8 header bytes, 1001
        // data bytes and one zero byte, and the index records 1002.
        if ((padded & 1) != 0)
        {
            padded += 1;
        }

        WriteFourCC("00dc");
        _bw.Write(jpeg.Length);
        _bw.Write(jpeg);
        if ((jpeg.Length & 1) != 0)
        {
            _bw.Write((byte)0);
        }

        _index.Add((chunkOffset, padded));
    }

    public void Finish()
    {
        if (_finished)
        {
            return;
        }

        var moviEnd = _fs.Position;
        // The movi list size covers the "movi" tag plus all chunks. Its size field sits 8 bytes
        // before _moviDataStart, just in front of that tag.
        var moviLen = (int)(moviEnd - _moviDataStart + 4);
        _fs.Position = _moviDataStart - 8;
        _bw.Write(moviLen);
        _fs.Position = moviEnd;

        WriteFourCC("idx1");
        // Each index entry is 16 bytes: tag, flag value 16, chunk offset and padded size.
        _bw.Write(_index.Count * 16);
        foreach (var (offset, size) in _index)
        {
            WriteFourCC("00dc");
            _bw.Write(16);
            _bw.Write(offset);
            _bw.Write(size);
        }

        var totalEnd = _fs.Position;
        _fs.Position = 4;
        // The RIFF size at offset 4 excludes the 8-byte RIFF tag and size field themselves.
        _bw.Write((int)(totalEnd - 8));

        // Offsets 48 and 140 are the zero placeholders written for the total frame count in avih
        // and the stream length in strh.
        _fs.Position = 48;
        _bw.Write(_index.Count);
        _fs.Position = 140;
        _bw.Write(_index.Count);

        _bw.Flush();
        _fs.Flush();
        _finished = true;
    }

    public void Dispose()
    {
        // A failure inside Finish is swallowed so the writer and the file stream are still
        // disposed.
        if (!_finished)
        {
            try
            {
                Finish();
            }
            catch
            {
            }
        }

        _bw.Dispose();
        _fs.Dispose();
    }

    private void WriteHeaders()
    {
        WriteFourCC("RIFF");
        _bw.Write(0);
        WriteFourCC("AVI ");

        WriteFourCC("LIST");
        // 192 = 4 for "hdrl" + 64 for the avih chunk + 124 for the strl list. The 116 below is
        // likewise 4 + 64 for strh + 48 for strf.
        _bw.Write(192);
        WriteFourCC("hdrl");
        WriteFourCC("avih");
        _bw.Write(56);
        var microSecPerFrame = 1_000_000 / _fps;
        _bw.Write(microSecPerFrame);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(16);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(1);
        _bw.Write(0);
        _bw.Write(_width);
        _bw.Write(_height);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(0);

        WriteFourCC("LIST");
        _bw.Write(116);
        WriteFourCC("strl");
        WriteFourCC("strh");
        _bw.Write(56);
        WriteFourCC("vids");
        WriteFourCC("MJPG");
        _bw.Write(0);
        _bw.Write((short)0);
        _bw.Write((short)0);
        _bw.Write(0);
        _bw.Write(1);
        _bw.Write(_fps);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(-1);
        _bw.Write(0);
        _bw.Write((short)0);
        _bw.Write((short)0);
        _bw.Write((short)_width);
        _bw.Write((short)_height);

        WriteFourCC("strf");
        _bw.Write(40);
        _bw.Write(40);
        _bw.Write(_width);
        _bw.Write(_height);
        _bw.Write((short)1);
        _bw.Write((short)24);
        WriteFourCC("MJPG");
        _bw.Write(Math.Max(1, _width * _height * 3));
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(0);
        _bw.Write(0);

        WriteFourCC("LIST");
        // The movi size is unknown until Finish patches it.
        _bw.Write(0);
        WriteFourCC("movi");
    }

    private void WriteFourCC(string four) => _bw.Write(Encoding.ASCII.GetBytes(four));
}
