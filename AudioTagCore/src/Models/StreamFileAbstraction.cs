using System.IO;

namespace AudioTagCore.Models;

/// <summary>
/// Lets TagLib# read and write a caller's stream. TagLib# closing the stream leaves it open;
/// disposing this abstraction disposes it.
/// </summary>
public sealed class StreamFileAbstraction : TagLib.File.IFileAbstraction, IDisposable
{
    private readonly Stream _stream;

    /// <summary>The name's extension tells TagLib# which file type to create.</summary>
    public StreamFileAbstraction(string name, Stream stream)
    {
        Name = name;
        _stream = stream;
    }

    public string Name { get; }

    public Stream ReadStream => _stream;

    public Stream WriteStream => _stream;

    /// <summary>Does nothing: the stream stays usable until Dispose.</summary>
    public void CloseStream(Stream stream) { }

    public void Dispose() => _stream.Dispose();
}
