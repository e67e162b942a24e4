/*
 * Wraps one audio file's tags for a WPF tag editor. It opens the file through TagLib#, either from
 * an in-memory copy that holds only headers and tags (fast read-only listing) or from the file
 * itself (editing). It then flattens the slots that TagReader finds into a per-field string map,
 * which bindings read and write. Edits change only that map and the TagLib# picture list until
 * WriteTags or Save pushes them through TagWriter. Save runs under a process-wide lock: it
 * rehearses the write on a tag-only copy to learn whether the audio data would shift, writes in
 * place or through a staged work copy, patches WAV INFO chunks and MP4 Xtra atoms, then reopens
 * the file. Undo snapshots pair a copy of the value map with deep-copied pictures.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using AudioTagCore.Tags;
using TagLib;
using TagLib.Id3v2;
using File = TagLib.File;

namespace AudioTagCore.Models;

/// <summary>One file's tags and audio properties, backed by TagLib#.</summary>
public class AudioFile : INotifyPropertyChanged
{
    /// <summary>
    /// ID3v2 major version numbers, as assigned to TagLib#'s one-byte tag Version and
    /// DefaultVersion during a save.
    /// </summary>
    public static class Id3Version
    {
        public const int V23 = 3;
        public const int V24 = 4;
    }

    /// <summary>
    /// Text shown for any audio property that cannot be derived, such as a zero sample rate or
    /// duration.
    /// </summary>
    public const string UnknownValue = "N/A";
    public const string BitDepthSuffix = " bit";
    private const string PictureDescription = "Front Cover";

    /// <summary>
    /// Static, so every instance shares one lock. Only one save runs at a time in the process,
    /// which also keeps two saves from racing on TagLib#'s static ID3v2 DefaultVersion and
    /// ForceDefaultVersion switches.
    /// </summary>
    private static readonly object SaveLock = new();

    // ── Identity ───────────────────────────────────────────────────

    private string _filePath = null!;
    public string FilePath
    {
        get => _filePath;
        // The cached duration and MP4 sample rate belong to the old path, so they are cleared and
        // re-derived lazily. The name and extension are not recomputed here; Reload does that.
        set
        {
            _filePath = value;
            _durationSeconds = 0;
            _mp4SampleRate = null;
            OnPropertyChanged(nameof(FilePath));
            OnPropertyChanged(nameof(FileName));
        }
    }

    private string _fileName = null!;
    public string FileName
    {
        get => _fileName;
        set { _fileName = value; OnPropertyChanged(nameof(FileName)); }
    }

    private string _extension = null!;
    /// <summary>
    /// Lower-case extension including the dot, for example ".flac". It is set only by the
    /// constructor and Reload, and it picks the tag-only reader, codec label and save repairs.
    /// </summary>
    public string Extension => _extension;

    /// <summary>
    /// The live TagLib# file. It is null until Load succeeds and is replaced by Load,
    /// EnsurePropertiesLoaded and Save; pictures and audio properties are read from it.
    /// </summary>
    private TagLib.File? _tagFile;
    /// <summary>
    /// Set only for read-only loads, where it wraps the in-memory tag-only stream. It is disposed
    /// before every reload or save.
    /// </summary>
    private StreamFileAbstraction? _streamAbstraction;
    /// <summary>
    /// True when _tagFile was built from the tag-only copy, whose audio properties may be
    /// incomplete. SampleRateHz then skips probing the file, and EnsurePropertiesLoaded reopens the
    /// real file.
    /// </summary>
    private bool _isReadOnly;
    /// <summary>
    /// Lazily filled by SampleRateHz. Null means not yet looked up, while a cached 0 means it was
    /// looked up and nothing was found.
    /// </summary>
    private int? _mp4SampleRate;

    /// <summary>The tag format native to this file's container.</summary>
    private TagFormat? TagContainer => TagFormats.Native(_extension);

    // ── Checkbox state ──────────────────────────────────────────────

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
    }

    // ── Tag values ──────────────────────────────────────────────────
    //
    //  One map, keyed by catalogue id.  The raw slots the file actually holds live in
    //  _tags; this is what the "merged display value" resolves to per field, which is
    //  what the rest of the app reads and writes.

    private TagSet _tags = TagSet.Empty;
    /// <summary>
    /// Ordinal keys so field ids match exactly. ReadTags fills an entry for every catalogue field,
    /// and a missing key reads as "" through Value.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public TagSet Tags => _tags;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Defaults to a read-only, tag-only load for fast listing. Any load failure surfaces as the
    /// wrapped exception from Load.
    /// </summary>
    public AudioFile(string filePath, bool readOnly = true)
    {
        _filePath = filePath;
        _fileName = Path.GetFileName(filePath);
        _extension = Path.GetExtension(filePath).ToLowerInvariant();
        Load(readOnly);
    }

    // ── Accessors ───────────────────────────────────────────────────

    /// <summary>The merged <i>display</i> value of a field — what an edit actually changed.</summary>
    public string Value(string fieldId) => _values.TryGetValue(fieldId, out var value) ? value : "";

    /// <summary>
    /// A null value is stored as "". The property name is null because callers address fields by
    /// id, not by property, so every binding is refreshed.
    /// </summary>
    public void SetValue(string fieldId, string value)
    {
        _values[fieldId] = value ?? "";
        // Bindings may read this field through any of its properties, so report that
        // everything may have changed.
        OnPropertyChanged(null);
    }

    /// <summary>
    /// Setters land here.  The <paramref name="propertyName"/> must be the property that was
    /// called, not a hand-typed string: the tabs bind to these, and a name that does not match
    /// what the binding asked for is a field that never updates.
    /// </summary>
    private void SetProperty(string fieldId, string value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Null becomes "", so readers never see null through Value.
        _values[fieldId] = value ?? "";
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Each field property maps to the catalogue id of the same name. CallerMemberName supplies the
    /// property name, so setting Title raises a change for "Title".
    /// </summary>
    public string Title { get => Value("Title"); set => SetProperty("Title", value); }

    public string Artist { get => Value("Artist"); set => SetProperty("Artist", value); }

    public string AlbumArtist { get => Value("AlbumArtist"); set => SetProperty("AlbumArtist", value); }

    public string Album { get => Value("Album"); set => SetProperty("Album", value); }

    public string DiscNumber { get => Value("DiscNumber"); set => SetProperty("DiscNumber", value); }

    public string TrackNumber { get => Value("TrackNumber"); set => SetProperty("TrackNumber", value); }

    public string TrackTotal { get => Value("TrackTotal"); set => SetProperty("TrackTotal", value); }

    public string DiscTotal { get => Value("DiscTotal"); set => SetProperty("DiscTotal", value); }

    /// <summary>
    /// Release date as entered; <see cref="TryParseReleaseDate"/> normalizes input to
    /// <c>yyyy</c>, <c>yyyy-MM</c> or <c>yyyy-MM-dd</c>.
    /// </summary>
    public string ReleaseDate
    {
        get => Value("ReleaseDate");
        set => SetProperty("ReleaseDate", value);
    }

    /// <summary>Normalizes user-entered dates, or returns false to keep the raw input.</summary>
    public static bool TryParseReleaseDate(string? input, out string normalized)
    {
        // Blank input counts as success with an empty result, which clears the date.
        normalized = "";
        if (string.IsNullOrWhiteSpace(input))
            return true;

        // Slashes become dashes before parsing, so "2021/3/7" is tried as "2021-3-7".
        var trimmed = input.Trim().Replace('/', '-');
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var styles = System.Globalization.DateTimeStyles.None;

        string[] dayFormats = ["yyyy-MM-dd", "yyyy-M-d", "yyyy-M-dd", "yyyy-MM-d"];
        // Exact parsing with the invariant culture rejects impossible days. "2021-3-7" matches
        // "yyyy-M-d" and becomes "2021-03-07", while "2021-02-30" fails here and also fails every
        // later test, so false is returned.
        if (System.DateTime.TryParseExact(trimmed, dayFormats, ic, styles, out var day))
        {
            normalized = day.ToString("yyyy-MM-dd");
            return true;
        }

        // Year and month only: "2021-3" becomes "2021-03".
        string[] monthFormats = ["yyyy-MM", "yyyy-M"];
        if (System.DateTime.TryParseExact(trimmed, monthFormats, ic, styles, out var month))
        {
            normalized = month.ToString("yyyy-MM");
            return true;
        }

        // A bare year must be exactly four characters in the range 1–9999. "0999" stays "0999",
        // "999" fails the length check, and "0000" parses to 0 and is rejected.
        if (trimmed.Length == 4
            && int.TryParse(trimmed, out var year)
            && year is >= 1 and <= 9999)
        {
            normalized = year.ToString("D4");
            return true;
        }

        // Anything else is left to the caller, which keeps the raw input.
        return false;
    }

    public string Genre { get => Value("Genre"); set => SetProperty("Genre", value); }

    public string Composer { get => Value("Composer"); set => SetProperty("Composer", value); }

    public string Comment { get => Value("Comment"); set => SetProperty("Comment", value); }

    /// <summary>Stored as "1" when set, empty otherwise.</summary>
    public bool IsCompilation
    {
        get => TagSet.IsFlagSet(Value("Compilation"));
        // The setter runs with CallerMemberName "IsCompilation", so that is the name raised, while
        // the value is stored under the id "Compilation" as "1" or "".
        set => SetProperty("Compilation", value ? "1" : "");
    }

    /// <summary>
    /// For example, ".flac" is shown as "FLAC".
    /// </summary>
    public string FileType => _extension.TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Hz as stored in the header.  When the header gives none for an editable <i>.m4a</i>, the
    /// rate is read from the file's MP4 sample entry.
    /// </summary>
    public int SampleRateHz
    {
        get
        {
            // A positive rate from TagLib#'s header properties always wins.
            int fromHeader = _tagFile?.Properties?.AudioSampleRate ?? 0;
            if (fromHeader > 0)
                return fromHeader;

            // Read-only loads and non-.m4a files report 0 rather than touching the file on disk.
            if (_isReadOnly || _extension != ".m4a")
                return 0;

            // ??= caches whatever the probe returns, 0 included, so the file is read at most once
            // until Load or the FilePath setter clears the cache.
            return _mp4SampleRate ??= Mp4SampleRate.Read(_filePath);
        }
    }

    /// <summary>
    /// Bit depth from the container's audio properties, or the MP4 sample entry when TagLib
    /// leaves it unset.
    /// </summary>
    public int BitsPerSample
    {
        get
        {
            // A positive bit depth from TagLib# is used first.
            if (_tagFile?.Properties?.BitsPerSample is > 0 and var bits)
                return bits;

            if (_tagFile?.Properties?.Codecs != null)
            {
                // Otherwise the first MP4 audio sample entry with a positive sample size supplies
                // the depth. With neither, the result is 0, shown as "N/A".
                foreach (var codec in _tagFile.Properties.Codecs)
                {
                    if (codec is TagLib.Mpeg4.IsoAudioSampleEntry { AudioSampleSize: > 0 } sampleEntry)
                        return sampleEntry.AudioSampleSize;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// For example, 44100 becomes "44100 Hz"; 0 becomes "N/A".
    /// </summary>
    public string SampleRate => SampleRateHz > 0 ? $"{SampleRateHz} Hz" : UnknownValue;

    public string BitDepth => FormatBitDepth(BitsPerSample, UnknownValue);

    public static string FormatBitDepth(int bitsPerSample, string whenUnknown)
    {
        // For example, FormatBitDepth(24, "N/A") gives "24 bit", and 0 gives the fallback text.
        return bitsPerSample > 0 ? $"{bitsPerSample}{BitDepthSuffix}" : whenUnknown;
    }

    /// <summary>
    /// The label comes from the extension. MP3 adds the bitrate, so 320 gives "MP3 320kbps". DSF
    /// divides the rate by 1000 with integer division, so 2822400 Hz gives "DSD 2822kHz". Without
    /// loaded properties, every type shows "N/A".
    /// </summary>
    public string Codec => _tagFile?.Properties == null
        ? UnknownValue
        : _extension switch
        {
            ".flac" => "FLAC",
            ".wav" => "PCM",
            ".mp3" => _tagFile.Properties.AudioBitrate > 0
                ? $"MP3 {_tagFile.Properties.AudioBitrate}kbps"
                : "MP3",
            ".m4a" => DetectM4aCodec(),
            ".dsf" => _tagFile.Properties.AudioSampleRate > 0
                ? $"DSD {_tagFile.Properties.AudioSampleRate / 1000}kHz"
                : "DSD",
            _ => UnknownValue
        };

    public string Duration
    {
        get
        {
            var d = DurationSeconds;
            if (d <= 0)
                return UnknownValue;
            var ts = TimeSpan.FromSeconds(d);
            // Minutes are the truncated total, so durations over an hour keep counting: 3725.4 s
            // has TotalMinutes 62.09 and Seconds 5, giving "62:05".
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
        }
    }

    // Duration read from the whole file, for when the tag-only stream lacks the audio data.
    private double _durationSeconds;

    public double DurationSeconds
    {
        get
        {
            // TagLib#'s duration is preferred when positive. Otherwise the value cached by
            // EnsureDurationLoaded or EnsurePropertiesLoaded is used, because a tag-only stream
            // may report none.
            double d = _tagFile?.Properties?.Duration.TotalSeconds ?? 0;
            return d > 0 ? d : _durationSeconds;
        }
    }

    /// <summary>
    /// Opens the whole file in a separate, short-lived TagLib# instance and keeps only its
    /// duration; _tagFile and the read-only mode stay as they are. Any failure is swallowed, and
    /// Duration keeps showing "N/A".
    /// </summary>
    public void EnsureDurationLoaded()
    {
        if (DurationSeconds > 0)
            return;
        try
        {
            using var file = File.Create(_filePath, TagLib.ReadStyle.Average);
            double d = file.Properties?.Duration.TotalSeconds ?? 0;
            if (d > 0)
                _durationSeconds = d;
        }
        catch { }
    }

    public string ModifiedDate
    {
        get
        {
            try
            {
                // Local last-write time. Any I/O error shows "N/A".
                var t = System.IO.File.GetLastWriteTime(_filePath);
                return t.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { return "N/A"; }
        }
    }

    // ── I/O ─────────────────────────────────────────────────────────

    /// <summary>Loads through a tag-only stream (fast listing for large files) or from the file itself when it may be edited.</summary>
    public void Load(bool readOnly)
    {
        try
        {
            // The previous TagLib# file is disposed before the abstraction that owns its stream,
            // and both are released before the new one is opened.
            _tagFile?.Dispose();
            _streamAbstraction?.Dispose();
            _streamAbstraction = null;
            _isReadOnly = readOnly;
            // The cached rate belongs to the previous load.
            _mp4SampleRate = null;

            if (readOnly)
            {
                var tagStream = CreateTagOnlyStream(_filePath);
                _streamAbstraction = new StreamFileAbstraction(_fileName, tagStream);
                // ReadStyle.None asks TagLib# for no deeper audio-property reading, which suits
                // the tag-only copy.
                _tagFile = File.Create(_streamAbstraction, ReadStyle.None);
            }
            else
            {
                _tagFile = File.Create(_filePath, ReadStyle.Average);
            }

            // Runs before ReadTags, so the value map reflects the tags left after
            // TagWriter.DiscardInventedTags.
            DiscardInventedTags(_tagFile);
            ReadTags();
        }
        catch (Exception ex)
        {
            // Every failure is rethrown with the file name prepended, and the original kept as the
            // inner exception.
            throw new Exception($"Failed to load {_fileName}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Files up to 4 MiB are read whole; larger ones are read with their audio data left out
    /// or stubbed, so only the tags and headers are held in memory.
    /// </summary>
    private static MemoryStream CreateTagOnlyStream(string filePath)
    {
        var info = new FileInfo(filePath);
        long length = info.Length;
        string extension = Path.GetExtension(filePath).ToLowerInvariant();

        // 4 MiB is 4,194,304 bytes. At or below it, and for any extension without a dedicated
        // reader, the file is read whole.
        if (length <= 4L * 1024 * 1024)
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

        if (extension == ".wav")
            return CreateTagOnlyStreamWav(filePath, length);
        if (extension == ".m4a")
            return CreateTagOnlyStreamM4a(filePath, length);
        if (extension == ".flac")
            return CreateTagOnlyStreamFlac(filePath, length);
        if (extension == ".mp3")
            return CreateTagOnlyStreamMp3(filePath, length);
        if (extension == ".dsf")
            return CreateTagOnlyStreamDsf(filePath, length);

        return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
    }

    /// <summary>FLAC: everything up to the end of the metadata blocks.</summary>
    private static MemoryStream CreateTagOnlyStreamFlac(string filePath, long fileLength)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            // If the end of the metadata cannot be found, the whole file is read instead.
            if (AudioDataStart.FlacMetadataEnd(fs) is not { } metadataEnd)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            // A single Read call fills the head, and the stream covers only the bytes actually
            // read.
            var head = new byte[metadataEnd];
            fs.Seek(0, SeekOrigin.Begin);
            int read = fs.Read(head, 0, head.Length);
            return new MemoryStream(head, 0, read, false);
        }
        catch
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }
    }

    /// <summary>MP3: the ID3v2 tag followed by the last 4 KiB of the file.</summary>
    private static MemoryStream CreateTagOnlyStreamMp3(string filePath, long fileLength)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            // No ID3v2 tag (null or 0) means nothing can be split off, so the file is read whole.
            if (AudioDataStart.Id3v2End(fs) is not { } tagEnd || tagEnd <= 0)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            // The tail starts no earlier than the end of the tag. For a 10,000,000-byte file whose
            // tag ends at 50,000, tailStart is 9,995,904, tailLength is 4096, and the buffer is
            // 54,096 bytes. The last 4 KiB is kept, where trailing tags such as ID3v1 sit.
            long tailStart = Math.Max(tagEnd, fileLength - 4096);
            long tailLength = fileLength - tailStart;
            // When the tag and the tail together reach the file length, splitting saves nothing,
            // so the whole file is read.
            if (tagEnd + tailLength >= fileLength)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            var buffer = new byte[tagEnd + tailLength];
            fs.Seek(0, SeekOrigin.Begin);
            int headRead = fs.Read(buffer, 0, (int)tagEnd);
            fs.Seek(tailStart, SeekOrigin.Begin);
            int tailRead = fs.Read(buffer, headRead, (int)tailLength);
            return new MemoryStream(buffer, 0, headRead + tailRead, false);
        }
        catch
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }
    }

    /// <summary>
    /// DSF: the DSD and fmt chunks, a 4 KiB stand-in data chunk, and the trailing metadata,
    /// with the header's sizes and offsets rewritten to match.
    /// </summary>
    private static MemoryStream CreateTagOnlyStreamDsf(string filePath, long fileLength)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);

            // The 28-byte DSF header holds the signature, an 8-byte value at offset 12 and the
            // metadata pointer at offset 20. Both 8-byte values are rewritten below.
            var header = new byte[28];
            if (fs.Read(header, 0, 28) < 28)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            if (header[0] != (byte)'D' || header[1] != (byte)'S' || header[2] != (byte)'D' || header[3] != (byte)' ')
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            long metadataOffset = BitConverter.ToInt64(header, 20);

            var fmtHeader = new byte[12];
            if (fs.Read(fmtHeader, 0, 12) < 12)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            if (fmtHeader[0] != (byte)'f' || fmtHeader[1] != (byte)'m' || fmtHeader[2] != (byte)'t' || fmtHeader[3] != (byte)' ')
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            long fmtSize = BitConverter.ToInt64(fmtHeader, 4);
            // The fmt size includes its own 12-byte header; capping it at 1024 bytes keeps the
            // allocation small.
            if (fmtSize < 12 || fmtSize > 1024)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            var fmtBody = new byte[fmtSize - 12];
            if (fs.Read(fmtBody, 0, fmtBody.Length) < fmtBody.Length)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            var dataHeader = new byte[12];
            if (fs.Read(dataHeader, 0, 12) < 12)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            if (dataHeader[0] != (byte)'d' || dataHeader[1] != (byte)'a' || dataHeader[2] != (byte)'t' || dataHeader[3] != (byte)'a')
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            byte[] metadata = [];
            // Trailing metadata is copied only when the pointer falls inside the file and the tail
            // is under 16 MiB. Otherwise the copy carries no metadata, and its pointer is written
            // as 0.
            if (metadataOffset > 0 && metadataOffset < fileLength)
            {
                long metadataLength = fileLength - metadataOffset;
                if (metadataLength > 0 && metadataLength < 16 * 1024 * 1024)
                {
                    metadata = new byte[metadataLength];
                    fs.Seek(metadataOffset, SeekOrigin.Begin);
                    int total = 0;
                    // Read may return fewer bytes than asked for, so it loops. A short file leaves
                    // the array trimmed to what arrived.
                    while (total < metadata.Length)
                    {
                        int read = fs.Read(metadata, total, metadata.Length - total);
                        if (read <= 0)
                            break;
                        total += read;
                    }
                    if (total != metadata.Length)
                        Array.Resize(ref metadata, total);
                }
            }

            // The data chunk's size counts its 12-byte header plus 4096 bytes of zeros.
            long dataChunkSize = 12 + 4096;
            // Offset just past the data header. With fmtSize 52, audioStart is 28 + 52 + 12 = 92,
            // the metadata moves to 4188, and with 1,000 bytes of metadata the value at offset 12
            // becomes 5188.
            long audioStart = 28 + fmtSize + 12;
            long newMetadataOffset = metadata.Length != 0 ? audioStart + 4096 : 0;

            Array.Copy(BitConverter.GetBytes(newMetadataOffset > 0 ? newMetadataOffset + metadata.Length : audioStart + 4096), 0, header, 12, 8);
            Array.Copy(BitConverter.GetBytes(newMetadataOffset), 0, header, 20, 8);
            Array.Copy(BitConverter.GetBytes(dataChunkSize), 0, dataHeader, 4, 8);

            var stream = new MemoryStream();
            stream.Write(header, 0, 28);
            stream.Write(fmtHeader, 0, 12);
            stream.Write(fmtBody, 0, fmtBody.Length);
            stream.Write(dataHeader, 0, 12);
            stream.Write(new byte[4096], 0, 4096);
            if (metadata.Length != 0)
                stream.Write(metadata, 0, metadata.Length);
            stream.Position = 0;
            return stream;
        }
        catch
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }
    }

    /// <summary>MP4: every top-level box as is, except <c>mdat</c>, which is replaced by an empty 16-byte box.</summary>
    private static MemoryStream CreateTagOnlyStreamM4a(string filePath, long fileLength)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            var stream = new MemoryStream();
            var boxHeader = new byte[8];

            // Top-level boxes are copied in file order until the end or a short header.
            while (fs.Position < fileLength)
            {
                long boxStart = fs.Position;
                if (fs.Read(boxHeader, 0, 8) < 8)
                    break;

                // A size below 8 includes 0 (box runs to end of file) and 1 (64-bit size follows),
                // which this walk cannot follow, so it reads the whole file instead.
                uint size = Mp4Boxes.ReadUInt32(boxHeader);
                string type = Encoding.ASCII.GetString(boxHeader, 4, 4);
                if (size < 8)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                // A large mdat becomes a 16-byte box of the same type: a size of 16, the type and
                // 8 zero bytes. The original body is skipped by seeking past it.
                if (type == "mdat" && size > 16)
                {
                    Mp4Boxes.WriteUInt32(stream, 16u);
                    stream.Write(boxHeader, 4, 4);
                    stream.Write(new byte[8], 0, 8);
                    fs.Seek(boxStart + size, SeekOrigin.Begin);
                }
                else
                {
                    stream.Write(boxHeader, 0, 8);
                    // Any other box body is copied with a single Read, and a short read copies
                    // only what arrived.
                    int bodyLength = (int)size - 8;
                    if (bodyLength > 0)
                    {
                        var body = new byte[bodyLength];
                        int read = fs.Read(body, 0, bodyLength);
                        stream.Write(body, 0, read);
                    }
                }
            }

            stream.Position = 0;
            return stream;
        }
        catch
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }
    }

    /// <summary>
    /// WAV: every chunk as is, except a <c>data</c> chunk over 4 KiB, which is cut to 4 KiB of
    /// silence; the RIFF size is rewritten to match.
    /// </summary>
    private static MemoryStream CreateTagOnlyStreamWav(string filePath, long fileLength)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);

            var riffHeader = new byte[12];
            if (fs.Read(riffHeader, 0, 12) < 12)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            // Checks the four-byte signature at offset 0 and the form type at offset 8. Any
            // mismatch falls back to reading the whole file.
            if (riffHeader[0] != 0x52 || riffHeader[1] != 0x49 || riffHeader[2] != 0x46 || riffHeader[3] != 0x46
                || riffHeader[8] != 0x57 || riffHeader[9] != 0x41 || riffHeader[10] != 0x56 || riffHeader[11] != 0x45)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            var stream = new MemoryStream();
            stream.Write(riffHeader, 0, 12);
            var chunkHeader = new byte[8];

            while (fs.Position < fileLength)
            {
                long chunkStart = fs.Position;
                if (fs.Read(chunkHeader, 0, 8) < 8)
                    break;

                string id = Encoding.ASCII.GetString(chunkHeader, 0, 4);
                uint size = BitConverter.ToUInt32(chunkHeader, 4);

                // A data chunk over 4096 bytes keeps its id, gets size 4096 and zeroed contents.
                // The source skips the original body and its pad byte: with size 10,000,001 (odd),
                // the next chunk starts at chunkStart + 8 + 10,000,002.
                if (id == "data" && size > 4096)
                {
                    stream.Write(chunkHeader, 0, 4);
                    stream.Write(BitConverter.GetBytes(4096u), 0, 4);
                    stream.Write(new byte[4096], 0, 4096);
                    long next = chunkStart + 8 + size;
                    if (size % 2 != 0)
                        next++;
                    fs.Seek(next, SeekOrigin.Begin);
                }
                else
                {
                    stream.Write(chunkHeader, 0, 8);
                    long padded = size;
                    if (padded % 2 != 0)
                        padded++;

                    // Bodies are copied with their pad byte. A chunk that claims to run past the
                    // end has the rest of the file copied as is, and the walk stops.
                    if (padded > 0 && fs.Position + padded <= fileLength)
                    {
                        var body = new byte[padded];
                        int read = fs.Read(body, 0, (int)padded);
                        stream.Write(body, 0, read);
                    }
                    else
                    {
                        var rest = new byte[fileLength - fs.Position];
                        int read = fs.Read(rest, 0, rest.Length);
                        stream.Write(rest, 0, read);
                        break;
                    }
                }
            }

            // The RIFF size excludes the 8-byte id and size at the start, so a 6,000-byte copy
            // gets 5,992.
            long length = stream.Length;
            stream.Seek(4, SeekOrigin.Begin);
            stream.Write(BitConverter.GetBytes((uint)(length - 8)), 0, 4);
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
        catch
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }
    }

    /// <summary>
    /// Swaps a read-only load for the real file so audio properties are complete. It does nothing
    /// when already editable, and ReadTags discards unsaved edits in the value map.
    /// </summary>
    public void EnsurePropertiesLoaded()
    {
        if (!_isReadOnly) return;
        _tagFile?.Dispose();
        _tagFile = File.Create(_filePath, ReadStyle.Average);
        DiscardInventedTags(_tagFile);
        double d = _tagFile.Properties?.Duration.TotalSeconds ?? 0;
        if (d > 0)
            _durationSeconds = d;
        ReadTags();
        // From here on SampleRateHz may probe the MP4 sample entry.
        _isReadOnly = false;
    }

    /// <summary>See <see cref="TagWriter.DiscardInventedTags"/>.</summary>
    private void DiscardInventedTags(TagLib.File file)
    {
        TagWriter.DiscardInventedTags(file, _extension);
    }

    /// <summary>Re-reads the file's tags, discarding any unsaved edits.</summary>
    /// <remarks>
    /// The slots are refilled from scratch rather than patched — fields the file no longer holds
    /// must come back empty, not keep the edited text.
    /// </remarks>
    private void ReadTags()
    {
        if (_tagFile == null) return;
        _tags = TagReader.Read(_tagFile, _extension);

        // The map is cleared and refilled for every catalogue field, so each catalogued id has an
        // entry afterwards, even if empty.
        _values.Clear();
        foreach (var field in TagFieldCatalog.Fields)
        {
            // Boolean fields become "1" or "". Other fields join their stored values with
            // TagValueList.Join, and a field with no stored value becomes the join of an empty
            // list.
            _values[field.Id] = field.Kind == TagValueKind.Boolean
                ? (_tags.Flag(field.Id) ? "1" : "")
                : TagValueList.Join(_tags.Value(field.Id)?.Values ?? []);
        }
        // A null name refreshes every binding at once.
        OnPropertyChanged(null);
    }

    /// <summary>Writes the edited values into the loaded file's tags, without saving.</summary>
    public void WriteTags(int id3Version = Id3Version.V23)
    {
        // Changes only the in-memory TagLib# tags; nothing reaches the disk until that file is
        // saved.
        if (_tagFile == null) return;
        WriteTags(_tagFile, id3Version);
    }

    private void WriteTags(File file, int id3Version)
    {
        // Every catalogue field goes through TagWriter with the effective ID3 version. The release
        // date is then rewritten, and because WriteReleaseDate first removes every ID3v2 slot of
        // ReleaseDate, its frames are the ones that remain.
        foreach (var field in TagFieldCatalog.Fields)
            TagWriter.Write(file, _extension, _tags, field.Id, _values, EffectiveId3Version(id3Version));
        // Receives the requested version; WriteReleaseDate applies EffectiveId3Version itself for
        // native ID3v2 files.
        WriteReleaseDate(file, id3Version);
    }

    /// <summary>
    /// Writes the release date into ID3v2: <c>TDRL</c> for 2.4, otherwise the user-text frame
    /// the file spells it with plus the leading year in <c>TYER</c>.
    /// </summary>
    private void WriteReleaseDate(File file, int id3Version)
    {
        // A file whose native format is not ID3v2 is touched here only if it already holds an
        // ID3v2 tag.
        bool native = TagContainer == TagFormat.Id3v2;
        if (!native && !TagFormats.Holds(file, TagFormat.Id3v2))
            return;

        // The create flag equals native, so an ID3v2 tag is created only for files whose native
        // format is ID3v2.
        if (file.GetTag(TagTypes.Id3v2, native) is not TagLib.Id3v2.Tag id3v2)
            return;

        // The display text is split into a value list with TagValueList.Split, given the values
        // currently stored for the field.
        var values = TagValueList.Split(Value("ReleaseDate"), _tags.Value("ReleaseDate")?.Values);

        string? userTextDescription = null;
        // Every ID3v2 slot of ReleaseDate is removed. The user-text description comes from the
        // first slot name that maps to one, for reuse on version 2.3 files.
        foreach (var slot in TagFieldCatalog.SlotsFor("ReleaseDate", TagFormat.Id3v2))
        {
            var name = _tags.AsSpelled(slot).Name;
            userTextDescription ??= TagSlotNames.Id3UserTextDescription(name);
            RemoveId3v2Slot(id3v2, name);
        }
        // TDAT is removed as well, so no day-and-month frame from an earlier date is left behind.
        RemoveId3v2TextFrame(id3v2, "TDAT");

        // An empty date ends with all of its frames removed and nothing written.
        if (values.Count == 0)
            return;

        // Native files use the requested version (2.3 for WAV). A foreign ID3v2 tag keeps its own
        // version.
        int version = native ? EffectiveId3Version(id3Version) : id3v2.Version;
        // Version 2.4 stores every value in TDRL as UTF-8 and returns, writing no user-text or
        // TYER frame.
        if (version >= 4)
        {
            var tdrl = TextInformationFrame.Get(id3v2, "TDRL", true);
            tdrl.Text = TagWriter.Id3Strings("TDRL", values, version);
            tdrl.TextEncoding = StringType.UTF8;
            return;
        }

        // Older versions write all values to the user-text frame, when a slot gave a description.
        if (userTextDescription != null)
        {
            var userText = UserTextInformationFrame.Get(id3v2, userTextDescription, true);
            userText.Text = values.ToArray();
            userText.TextEncoding = StringType.UTF8;
        }

        // TYER gets only what LeadingYear returns for the first value, and it is skipped when that
        // is empty.
        var year = TagSet.LeadingYear(values[0]);
        if (year.Length > 0)
        {
            var tyer = TextInformationFrame.Get(id3v2, "TYER", true);
            tyer.Text = [year];
            tyer.TextEncoding = StringType.UTF8;
        }
    }

    private static void RemoveId3v2Slot(TagLib.Id3v2.Tag id3v2, string slotName)
    {
        // Slot names that map to a user-text description are removed as TXXX frames with that
        // description; any other name is removed as a text frame with that id.
        var description = TagSlotNames.Id3UserTextDescription(slotName);
        if (description != null)
        {
            RemoveId3v2UserTextFrame(id3v2, description);
            return;
        }
        RemoveId3v2TextFrame(id3v2, slotName);
    }

    private static void RemoveId3v2TextFrame(TagLib.Id3v2.Tag id3v2, string frameId)
    {
        // Get with create set to false returns null when the frame is absent, so a missing frame
        // is a no-op.
        var frame = TextInformationFrame.Get(id3v2, frameId, false);
        if (frame != null)
            id3v2.RemoveFrame(frame);
    }

    private static void RemoveId3v2UserTextFrame(TagLib.Id3v2.Tag id3v2, string description)
    {
        var frame = UserTextInformationFrame.Get(id3v2, description, false);
        if (frame != null)
            id3v2.RemoveFrame(frame);
    }

    /// <summary>WAV files are always written as ID3v2.3.</summary>
    private int EffectiveId3Version(int requested)
    {
        // The requested version is ignored for .wav.
        return _extension == ".wav" ? Id3Version.V23 : requested;
    }

    /// <summary>Saves the edited tags to disk and reloads the file for editing.</summary>
    public void Save(int id3Version = Id3Version.V23)
    {
        lock (SaveLock)
        {
            SaveHoldingLock(id3Version);
        }
    }

    /// <summary>Called with <see cref="SaveLock"/> held.</summary>
    private void SaveHoldingLock(int id3Version)
    {
        // Picture edits live on the current TagLib# object. They are captured before it is
        // disposed and re-applied to the freshly opened file.
        var pictures = _tagFile?.Tag?.Pictures;

        // Both the TagLib# file and the stream abstraction are released before the file is
        // reopened for writing.
        _tagFile?.Dispose();
        _streamAbstraction?.Dispose();
        _streamAbstraction = null;

        // The work-copy path is taken whenever the rehearsal shows the audio moving or cannot
        // tell.
        if (WouldMoveAudio(pictures, id3Version))
            SaveThroughWorkCopy(pictures, id3Version);
        else
            SaveTo(_filePath, pictures, id3Version);

        // The file is reopened fully editable. _tags is re-read so the next save starts from what
        // is now on disk; _values stays as edited.
        var reloaded = File.Create(_filePath, ReadStyle.Average);
        DiscardInventedTags(reloaded);

        _tagFile = reloaded;
        _isReadOnly = false;
        _tags = TagReader.Read(reloaded, _extension);
    }

    /// <summary>
    /// Will writing these changes move the audio data?
    /// </summary>
    /// <remarks>
    /// The save is tried on an in-memory tag-only copy, and the start of the audio data is
    /// compared before and after.
    /// </remarks>
    private bool WouldMoveAudio(IPicture[]? pictures, int id3Version)
    {
        try
        {
            // The tag-only stream is copied into a fresh, growable MemoryStream. Some tag-only
            // streams are fixed-size or read-only, so TagLib# could not save into them.
            var work = new MemoryStream();
            using (var original = CreateTagOnlyStream(_filePath))
                original.CopyTo(work);

            // The audio start is measured on the untouched copy. If it cannot be found, the audio
            // is treated as moving.
            if (AudioDataStart.Find(work, _extension) is not { } audioStart)
                return true;   // cannot tell where it would start, so assume it moves

            using var abstraction = new StreamFileAbstraction(_fileName, work);
            using var outcome = File.Create(abstraction, ReadStyle.None);
            // The same pictures, values and version are saved into the copy, so the new layout
            // mirrors the real save.
            SaveWithTagLib(outcome, pictures, id3Version);

            // Any difference, including an audio start that can no longer be found after the save,
            // counts as moving.
            return AudioDataStart.Find(work, _extension) != audioStart;
        }
        catch (Exception)
        {
            return true;   // when unsure, the careful path
        }
    }

    /// <summary>
    /// Saves when the audio would move: writes to a work copy, commits it over the original,
    /// and deletes the work copy in any case.
    /// </summary>
    private void SaveThroughWorkCopy(IPicture[]? pictures, int id3Version)
    {
        // The work copy is written, then committed over the original. The finally block deletes it
        // whether the save or commit succeeds or throws, and exceptions still propagate to Save.
        var work = SaveStaging.CreateWorkCopy(_filePath);
        try
        {
            SaveTo(work, pictures, id3Version);
            SaveStaging.Commit(work, _filePath);
        }
        finally
        {
            SaveStaging.TryDelete(work);
        }
    }

    private void SaveTo(string path, IPicture[]? pictures, int id3Version)
    {
        // TagLib# saves first; FinishPastTagLib then patches the bytes on the same path.
        using var file = File.Create(path, ReadStyle.Average);
        SaveWithTagLib(file, pictures, id3Version);
        FinishPastTagLib(path);
    }

    /// <summary>
    /// Applies the pictures and tags and saves through TagLib#.
    /// </summary>
    /// <remarks>
    /// For ID3v2 containers the requested version is set on the tag and held as TagLib#'s
    /// forced default for the duration of the save.
    /// </remarks>
    private void SaveWithTagLib(File file, IPicture[]? pictures, int id3Version)
    {
        // Order matters: discard, then pictures, then field values, so the values are written onto
        // the cleaned tags.
        DiscardInventedTags(file);
        ApplyPictures(file, pictures);
        WriteTags(file, id3Version);

        // Xiph-native files need no version handling and are saved directly.
        if (TagContainer is TagFormat.Xiph)
        {
            file.Save();
        }
        else if (TagContainer is TagFormat.Id3v2)
        {
            // WAV drops TagLib#'s RIFF INFO, MovieID and DivX tags; the standard INFO chunk is written afterwards.
            if (_extension == ".wav")
                file.RemoveTags(TagTypes.RiffInfo | TagTypes.MovieId | TagTypes.DivX);

            // The tag's version is set, and it is also forced as TagLib#'s default so the save
            // renders that version.
            int version = EffectiveId3Version(id3Version);
            if (file.GetTag(TagTypes.Id3v2, true) is TagLib.Id3v2.Tag id3v2)
                id3v2.Version = (byte)version;

            // The static default is saved and restored in finally, so an exception cannot leave
            // later saves forced to this version. SaveLock keeps concurrent saves off these
            // statics.
            byte previousDefault = TagLib.Id3v2.Tag.DefaultVersion;
            TagLib.Id3v2.Tag.DefaultVersion = (byte)version;
            TagLib.Id3v2.Tag.ForceDefaultVersion = true;
            try
            {
                file.Save();
            }
            finally
            {
                TagLib.Id3v2.Tag.ForceDefaultVersion = false;
                TagLib.Id3v2.Tag.DefaultVersion = previousDefault;
            }
        }
        else
        {
            file.Save();
        }
    }

    /// <summary>
    /// Repairs what TagLib#'s save leaves behind: for WAV, appends a standard RIFF INFO chunk
    /// and fixes the RIFF size; for MP4, neutralizes a broken <c>Xtra</c> atom.
    /// </summary>
    private void FinishPastTagLib(string path)
    {
        // The INFO chunk is appended before the RIFF size is corrected, because appending changes
        // the file length.
        if (_extension == ".wav")
        {
            AppendStandardRiffInfoChunk(path, RiffInfoChunkFields());
            FixRiffSizeToFileLength(path);
        }

        // MP4-native files get the Xtra check after TagLib# has written.
        if (TagContainer is TagFormat.Mp4)
            NeutralizeBrokenXtraAtom(path);
    }

    // ── WAV helper methods ──────────────────────────────────────────

    private static bool ValidateRiffWaveHeader(Stream s)
    {
        // Reads the first 12 bytes. On a mismatch the position is restored; on a match it is left
        // just past the header, and callers seek before reading further.
        if (s.Length < 12)
            return false;

        var savedPos = s.Position;
        s.Position = 0;
        var hdr = new byte[12];
        if (s.Read(hdr, 0, 12) != 12)
        {
            s.Position = savedPos;
            return false;
        }

        // The signature must appear at offset 0 and the form type at offset 8.
        bool ok = hdr[0] == 0x52 && hdr[1] == 0x49 && hdr[2] == 0x46 && hdr[3] == 0x46
                  && hdr[8] == 0x57 && hdr[9] == 0x41 && hdr[10] == 0x56 && hdr[11] == 0x45;

        if (!ok)
            s.Position = savedPos;

        return ok;
    }

    /// <summary>
    /// Patches the RIFF size field (offset 4) if it does not match the actual file length.
    /// </summary>
    /// <remarks>
    /// Chunks appended after TagLib#'s save leave the size it wrote behind, so this runs after
    /// the save and corrects it.
    /// </remarks>
    private static void FixRiffSizeToFileLength(string path)
    {
        try
        {
            // FileShare.Read lets readers keep the file open while the size is patched.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

            if (!ValidateRiffWaveHeader(fs))
                return;

            fs.Position = 4;
            var sizeBytes = new byte[4];
            if (fs.Read(sizeBytes, 0, 4) != 4)
                return;

            var current = BitConverter.ToUInt32(sizeBytes, 0);
            // The RIFF size excludes its own 8 header bytes, so a 1,000,000-byte file should carry
            // 999,992.
            var expected = (uint)(fs.Length - 8);

            if (current == expected)
                return;

            fs.Seek(4, SeekOrigin.Begin);
            fs.Write(BitConverter.GetBytes(expected), 0, 4);
        }
        catch { /* do not spoil the save because of it */ }
    }

    /// <summary>
    /// The fields to write into the RIFF INFO chunk: each catalogued field with a RIFF INFO
    /// slot, then the file's own INFO fields the catalogue does not know.
    /// </summary>
    private List<(string Id, string Value)> RiffInfoChunkFields()
    {
        // Catalogued fields come first in catalogue order, followed by the file's own unknown INFO
        // fields.
        var fields = new List<(string Id, string Value)>();

        foreach (var field in TagFieldCatalog.Fields)
        {
            // One INFO field per value: the first slot that holds values.
            TagStorageSlot? slot = null;
            // Only the first slot that holds values is used, so a field yields at most one INFO
            // entry.
            foreach (var candidate in field.SlotsFor(TagFormat.RiffInfo))
            {
                if (candidate.HoldsValues)
                {
                    slot = candidate;
                    break;
                }
            }
            if (slot == null)
                continue;

            // The display text is split against the stored values and re-joined. Empty text adds
            // nothing, which drops a cleared field from the rewritten chunk.
            var text = TagValueList.Join(TagValueList.Split(Value(field.Id), _tags.Value(field.Id)?.Values));
            if (text.Length > 0)
                fields.Add((slot.Name, text));
        }

        // Fourcc-named fields the app has no field for.  The INFO chunk is replaced on every
        // save, so leaving these out would drop them.
        foreach (var raw in _tags.UncataloguedFields)
        {
            // Only RIFF INFO fields whose names no catalogue slot claims are carried over; known
            // names are already covered by the loop above.
            if (raw.Format != TagFormat.RiffInfo || TagFieldCatalog.IsKnownSlot(raw.Format, raw.Name))
                continue;
            var text = TagValueList.Join(raw.Values);
            if (text.Length > 0)
                fields.Add((raw.Name, text));
        }
        // A slot whose value has been cleared contributes nothing, so its stale chunk is removed.
        return fields;
    }

    /// <summary>
    /// Appends a standard <c>LIST … INFO</c> chunk to a RIFF WAVE file.
    /// </summary>
    /// <remarks>
    /// Trailing <c>LIST</c> chunks are removed first, so the file ends with exactly one INFO
    /// chunk, or none when there is nothing to write.  Values are encoded by
    /// <see cref="RiffInfoText.Encode"/>.
    /// </remarks>
    private static void AppendStandardRiffInfoChunk(string path,
        IReadOnlyList<(string Id, string Value)> fields)
    {
        try
        {
            // The payload starts with the INFO form type and is built before the file is opened.
            using var payload = new MemoryStream();
            payload.Write(Encoding.ASCII.GetBytes("INFO"), 0, 4);
            foreach (var (fourcc, value) in fields)
                WriteRiffInfoField(payload, fourcc, value);

            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

            // A file that does not look like RIFF WAVE is left unchanged.
            if (!ValidateRiffWaveHeader(fs))
                return;

            // Fold a zero gap after a trailing JUNK chunk into it, then drop trailing LIST chunks.
            AbsorbTrailingJunkGap(fs);
            StripTrailingListChunks(fs);

            // INFO with nothing in it is not a tag.
            if (payload.Length <= 4)
                return;

            fs.Seek(0, SeekOrigin.End);
            // RIFF chunks start at even offsets, so an odd file length gets a pad byte first.
            if ((fs.Position & 1L) != 0)
                fs.WriteByte(0);

            fs.Write(Encoding.ASCII.GetBytes("LIST"), 0, 4);
            // The LIST size counts the form type and every field, not the trailing pad. One field
            // "INAM" with "Hi" takes 8 + 3 + 1 pad = 12 bytes, so the payload and the size are 16.
            fs.Write(BitConverter.GetBytes((uint)payload.Length), 0, 4);
            payload.Position = 0;
            payload.CopyTo(fs);

            if ((payload.Length & 1L) != 0)
                fs.WriteByte(0);
        }
        catch
        {
            // Never fail a save because of an auxiliary tag sync.
        }
    }

    /// <summary>
    /// Folds up to 16 zero bytes that follow the file's last chunk into that chunk when it is
    /// a <c>JUNK</c> chunk.
    /// </summary>
    private static void AbsorbTrailingJunkGap(FileStream fs)
    {
        try
        {
            long fileLen = fs.Length;
            if (fileLen < 12)
                return;

            // The walk starts after the 12-byte RIFF header.
            long pos = 12;
            long lastChunk = -1;
            var fourcc = new byte[4];
            uint lastChunkSize = 0;
            var chunkHeader = new byte[8];

            while (pos < fileLen)
            {
                if (pos > fileLen - 8)
                    break;

                fs.Position = pos;
                if (fs.Read(chunkHeader, 0, 8) != 8)
                    return;

                // A chunk id that is not printable ASCII ends the walk; that spot is treated as
                // the gap.
                if (chunkHeader[0] < 32 || chunkHeader[0] > 126 || chunkHeader[1] < 32 || chunkHeader[1] > 126
                    || chunkHeader[2] < 32 || chunkHeader[2] > 126 || chunkHeader[3] < 32 || chunkHeader[3] > 126)
                    break;

                uint size = BitConverter.ToUInt32(chunkHeader, 4);
                long next = pos + 8 + size;
                if ((size & 1) == 1)
                    next++;
                // A chunk that claims to run past the end aborts without changes.
                if (next > fileLen)
                    return;

                // The position, id and size of every chunk are recorded, so after the loop they
                // describe the last whole chunk, whatever its id.
                lastChunk = pos;
                Array.Copy(chunkHeader, fourcc, 4);
                lastChunkSize = size;
                pos = next;
            }

            // The method goes on only when a gap remains after the last whole chunk and that chunk
            // is JUNK.
            if (pos >= fileLen
                || lastChunk < 0
                || fourcc[0] != (byte)'J'
                || fourcc[1] != (byte)'U'
                || fourcc[2] != (byte)'N'
                || fourcc[3] != (byte)'K')
                return;

            long trailing = fileLen - pos;
            // Only gaps of 1 to 16 bytes, all zero, are absorbed.
            if (trailing <= 0 || trailing > 16)
                return;

            fs.Position = pos;
            var gap = new byte[trailing];
            if (fs.Read(gap, 0, (int)trailing) != trailing)
                return;

            for (int i = 0; i < trailing; i++)
            {
                if (gap[i] != 0)
                    return;
            }

            // The gap is added to the chunk's size: a JUNK chunk of size 28 followed by 4 zero
            // bytes is rewritten with size 32.
            uint absorbed = (uint)(lastChunkSize + trailing);
            fs.Position = lastChunk + 4;
            fs.Write(BitConverter.GetBytes(absorbed), 0, 4);
        }
        catch { }
    }

    /// <summary>
    /// Cuts off the run of <c>LIST</c> chunks that ends the file, so a fresh INFO chunk can be
    /// appended in its place.
    /// </summary>
    private static void StripTrailingListChunks(FileStream fs)
    {
        try
        {
            long fileLen = fs.Length;
            if (fileLen < 12)
                return;

            // Start of the current run of LIST chunks, of any list type. The first non-LIST chunk
            // after a run returns without cutting, so only a run that reaches the end is removed.
            long listRunStart = -1;
            long pos = 12;
            var hdr = new byte[8];

            while (pos < fileLen)
            {
                // Fewer than 8 bytes left ends the walk; such scraps after a LIST run are cut
                // along with it.
                if (pos > fileLen - 8)
                    break;

                fs.Position = pos;
                if (fs.Read(hdr, 0, 8) != 8)
                    return;

                // Unlike the junk walk, a non-printable id here abandons the strip entirely.
                if (hdr[0] < 32 || hdr[0] > 126 || hdr[1] < 32 || hdr[1] > 126
                    || hdr[2] < 32 || hdr[2] > 126 || hdr[3] < 32 || hdr[3] > 126)
                    return;

                uint size = BitConverter.ToUInt32(hdr, 4);
                long next = pos + 8 + size;
                if ((size & 1) == 1)
                    next++;
                if (next > fileLen)
                    return;

                bool isList = hdr[0] == (byte)'L' && hdr[1] == (byte)'I' && hdr[2] == (byte)'S'
                              && hdr[3] == (byte)'T';

                if (isList)
                {
                    if (listRunStart < 0)
                        listRunStart = pos;
                }
                else if (listRunStart >= 0)
                {
                    return;
                }

                pos = next;
            }

            // Nothing is cut when there is no run (-1) or when the run starts right after the
            // header, which would leave a bare header.
            if (listRunStart <= 12)
                return;

            fs.SetLength(listRunStart);
        }
        catch { }
    }

    private static void WriteRiffInfoField(Stream s, string fourcc, string value)
    {
        // Empty values get no entry.
        if (string.IsNullOrEmpty(value))
            return;

        byte[] data = RiffInfoText.Encode(value);
        // The size counts the terminator but not the pad byte. "Rock" encodes to 4 bytes, rawLen
        // is 5, and the entry takes 8 + 5 + 1 pad = 14 bytes.
        uint rawLen = (uint)data.Length + 1; // +1 null terminator

        s.Write(Encoding.ASCII.GetBytes(fourcc), 0, 4);
        s.Write(BitConverter.GetBytes(rawLen), 0, 4);
        s.Write(data, 0, data.Length);
        s.WriteByte(0);
        if ((rawLen & 1) != 0)
            s.WriteByte(0);
    }

    // ── MP4 Xtra atom repair ───────────────────────────────────────

    private const int FourCcLength = 4;
    private const int XtraNumberLength = 4;
    /// <summary>
    /// The smallest valid Xtra entry, as checked by XtraEntryChainIsIntact.
    /// </summary>
    private const int XtraEntryHeaderLength = 12;
    /// <summary>
    /// Xtra bodies larger than this are left alone unread.
    /// </summary>
    private const int MaxXtraBodyLength = 64 * 1024;

    /// <summary>
    /// Renames a <c>moov/udta/Xtra</c> atom whose entries do not chain up to <c>free</c>, so
    /// readers skip it instead of failing on it.
    /// </summary>
    /// <remarks>
    /// Only the four-character type is overwritten; no bytes move, so no other offset in the
    /// file changes.
    /// </remarks>
    private static void NeutralizeBrokenXtraAtom(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

            // moov, then udta inside it, then Xtra inside that. If any is missing, the file is
            // left as is.
            if (Mp4Boxes.Find(fs, "moov", 0, fs.Length) is not { } moov)
                return;
            if (Mp4Boxes.Find(fs, "udta", moov.ContentStart, moov.ContentEnd) is not { } udta)
                return;
            if (Mp4Boxes.Find(fs, "Xtra", udta.ContentStart, udta.ContentEnd) is not { } xtra)
                return;

            long xtraBodyLength = xtra.ContentEnd - xtra.ContentStart;
            if (xtraBodyLength <= 0 || xtraBodyLength > MaxXtraBodyLength)
                return;

            var body = new byte[xtraBodyLength];
            fs.Position = xtra.ContentStart;
            if (fs.Read(body, 0, (int)xtraBodyLength) != xtraBodyLength)
                return;

            if (XtraEntryChainIsIntact(body))
                return;

            // Only the four type bytes become "free"; the size is kept, so readers skip the box as
            // free space.
            fs.Position = xtra.TypePosition;
            fs.Write(Encoding.ASCII.GetBytes("free"), 0, FourCcLength);
        }
        catch
        {
            // Never fail a save because of an auxiliary box.
        }
    }

    /// <summary>Whether the bytes are a whole number of well-formed, back-to-back entries.</summary>
    private static bool XtraEntryChainIsIntact(byte[] body)
    {
        // Walks entries whose first 32 bits give their length and whose next 32 bits must not
        // exceed it. A 40-byte body of entries 24 and 16 ends at 40 and is intact; if the second
        // claimed 20, 24 + 20 > 40 fails. Leftover bytes fewer than 12 leave pos short of the
        // length, so the result is false.
        int pos = 0;
        while (pos + XtraEntryHeaderLength <= body.Length)
        {
            long length = Mp4Boxes.ReadUInt32(body.AsSpan(pos));
            long padding = Mp4Boxes.ReadUInt32(body.AsSpan(pos + FourCcLength));
            if (length < XtraEntryHeaderLength || pos + length > body.Length || padding > length)
                return false;
            pos += (int)length;
        }
        return pos == body.Length;
    }

    // ── Post-save side effects ──────────────────────────────────────

    /// <summary>Re-reads the file from disk (discards unsaved changes).</summary>
    public void Reload()
    {
        // The name and extension are re-derived from the path (the FilePath setter does not do
        // this), then the file is reloaded in its current mode.
        _fileName = Path.GetFileName(_filePath);
        _extension = Path.GetExtension(_filePath).ToLowerInvariant();
        Load(_isReadOnly);
        // Load already refreshes every binding through ReadTags. These name the derived properties
        // explicitly as well.
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileType));
        OnPropertyChanged(nameof(SampleRate));
        OnPropertyChanged(nameof(BitDepth));
        OnPropertyChanged(nameof(Codec));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(ModifiedDate));
    }

    // ── Cover art ──────────────────────────────────────────────────

    public byte[]? GetCoverArtData()
    {
        // Returns the bytes of the front cover, or of the first picture; null when there are none.
        var pictures = _tagFile?.Tag?.Pictures;
        if (pictures == null || pictures.Length == 0) return null;
        return FrontCover(pictures).Data.Data;
    }

    /// <summary>
    /// The picture marked as the front cover, or the first picture when none is.
    /// </summary>
    public static IPicture FrontCover(IReadOnlyList<IPicture> pictures)
    {
        // Callers must pass a non-empty list, as indexing the first element fails otherwise;
        // GetCoverArtData checks this.
        foreach (var picture in pictures)
        {
            if (picture.Type == PictureType.FrontCover)
                return picture;
        }
        return pictures[0];
    }

    public BitmapImage? GetCoverArtImage(int maxSize = 200)
    {
        var data = GetCoverArtData();
        if (data == null || data.Length == 0) return null;

        try
        {
            using var ms = new System.IO.MemoryStream(data);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            // Decodes at maxSize pixels wide, and WPF keeps the aspect ratio. OnLoad reads the
            // stream during EndInit, so disposing it afterwards is fine, and Freeze allows use
            // from other threads.
            bitmap.DecodePixelWidth = maxSize;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    public bool AddCoverArt(string imagePath)
    {
        if (_tagFile == null) return false;
        try
        {
            var data = System.IO.File.ReadAllBytes(imagePath);
            // The MIME type comes from the image file's extension.
            var mimeType = ImageFormats.MimeTypeForExtension(System.IO.Path.GetExtension(imagePath).ToLowerInvariant());
            var pic = new Picture
            {
                Type = PictureType.FrontCover,
                MimeType = mimeType,
                Description = PictureDescription,
                Data = new ByteVector(data)
            };
            // All pictures are replaced by this single front cover; it reaches the disk only when
            // Save copies the picture list.
            _tagFile.Tag.Pictures = [pic];
            return true;
        }
        catch { return false; }
    }

    public void RemoveCoverArt()
    {
        if (_tagFile == null) return;
        // An empty list makes the next save write no pictures.
        _tagFile.Tag.Pictures = [];
    }

    public void SetCoverArtData(byte[]? data, string? mimeType = null)
    {
        if (_tagFile == null) return;
        if (data == null || data.Length == 0)
        {
            _tagFile.Tag.Pictures = [];
            return;
        }
        // An explicit MIME type wins; otherwise one detected from the bytes, else "image/png".
        mimeType ??= ImageFormats.DetectFromMagic(data) ?? "image/png";
        var pic = new Picture
        {
            Type = PictureType.FrontCover,
            MimeType = mimeType,
            Description = PictureDescription,
            Data = new ByteVector(data)
        };
        _tagFile.Tag.Pictures = [pic];
    }

    // ── Picture collection (album artwork workflow) ───────────────

    /// <summary>
    /// Snapshot of every embedded picture, preserving <see cref="IPicture.Type"/>,
    /// description, and bytes.
    /// </summary>
    public IPicture[] GetPictures()
    {
        var pictures = _tagFile?.Tag?.Pictures;
        if (pictures == null || pictures.Length == 0)
            return [];
        // Each picture is copied, so the snapshot is unaffected by later edits to the file's
        // pictures.
        var copy = new IPicture[pictures.Length];
        for (int i = 0; i < pictures.Length; i++)
            copy[i] = CopyPicture(pictures[i]);
        return copy;
    }

    /// <summary>Replaces all embedded pictures (album artwork sync per file).</summary>
    public void SetPictures(IReadOnlyList<IPicture> pictures)
    {
        if (_tagFile == null)
            return;
        // Copies are stored, so the caller's picture objects never become the file's own. Without
        // a loaded file nothing happens.
        var set = new IPicture[pictures.Count];
        for (int i = 0; i < pictures.Count; i++)
            set[i] = CopyPicture(pictures[i]);
        _tagFile.Tag.Pictures = set;
    }

    /// <summary>
    /// Deep-copies a picture with its own copy of the image data.
    /// Used when mirroring artwork across files and when undo snapshots restore covers.
    /// The <see cref="IPicture.MimeType"/> is re-derived from the bytes when they are recognized.
    /// </summary>
    public static IPicture CopyPicture(IPicture picture)
    {
        // For FLAC pictures, TagLib#'s FLAC picture class is kept.
        var bytes = picture.Data.Data;
        // Keep TagLib#'s FLAC picture class for FLAC pictures.
        IPicture result = picture is TagLib.Flac.Picture
            ? new TagLib.Flac.Picture(picture)
            : new Picture(picture);
        result.Data = new ByteVector(bytes);
        // Re-derive the MIME type from the actual bytes, falling back to the stated one.
        result.MimeType = ImageFormats.DetectFromMagic(bytes) ?? picture.MimeType;
        return result;
    }

    /// <summary>Captures a deep-copy snapshot of this file's editable fields for undo/redo.</summary>
    public TagState CaptureState() => new()
    {
        FilePath = _filePath,
        Values = new Dictionary<string, string>(_values, StringComparer.Ordinal),
        Pictures = GetPictures()
    };

    /// <summary>Restores a previously captured snapshot (undo or redo).</summary>
    public void RestoreState(TagState state)
    {
        // The whole map is replaced, so any field the snapshot lacks reads as "" afterwards.
        _values.Clear();
        foreach (var (id, value) in state.Values)
            _values[id] = value;

        // Bindings are refreshed before the pictures are restored; the pictures are skipped when
        // no file is loaded.
        OnPropertyChanged(null);
        SetPictures(state.Pictures);
    }

    private static void ApplyPictures(File file, IPicture[]? pictures)
    {
        // Null leaves the file's pictures alone, while an empty array clears them.
        if (pictures == null) return;
        file.Tag.Pictures = pictures;
    }

    // ── Helpers ─────────────────────────────────────────────────────

    private string DetectM4aCodec()
    {
        // TagLib# exposes codec information via the properties' description
        if (_tagFile?.Properties?.Description != null)
        {
            // ALAC is tested before AAC in the upper-cased description.
            var desc = _tagFile.Properties.Description.ToUpperInvariant();
            if (desc.Contains("ALAC")) return "ALAC";
            if (desc.Contains("AAC")) return "AAC";
        }
        // Fallback: look for Apple Lossless in the MP4 file's description
        try
        {
            // A second, case-insensitive look for "Apple Lossless"; anything unmatched is reported
            // as AAC.
            if (_tagFile is TagLib.Mpeg4.File mp4file)
            {
                var description = mp4file.Properties?.Description ?? "";
                if (description.Contains("Apple Lossless", StringComparison.OrdinalIgnoreCase))
                    return "ALAC";
            }
        }
        catch { }
        // Default assumption for .m4a files
        return "AAC";
    }

    // ── Dispose ─────────────────────────────────────────────────────

    public void Dispose()
    {
        // Releases the TagLib# file and clears the reference, so accessors that read it report
        // unknown values afterwards.
        _tagFile?.Dispose();
        _tagFile = null;
    }

    /// <summary>
    /// A null name tells WPF bindings that every property may have changed.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
