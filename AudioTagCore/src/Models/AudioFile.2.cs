using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using AudioTagCore.Tags;
using TagLib;
using TagLib.Id3v2;

namespace AudioTagCore.Models
{
    public class AudioFile : INotifyPropertyChanged
    {
        /// <summary>
        /// Serializes saves across all instances.
        /// </summary>
        private static readonly object SaveLock = new object();
        
        private string _filePath;
        private string _fileName;
        private string _extension;
        private TagLib.File _tagFile;
        private StreamFileAbstraction _streamAbstraction;
        private bool _isReadOnly;
        private bool _isChecked;
        private double _durationSeconds;
        // Sample rate read from an .m4a's sample entry. Null until first asked for.
        private int? _mp4SampleRate;

        /// <summary>
        /// Display value for a missing property, shown in the grid exactly as
        /// written: no unit is appended, because the column already names the
        /// measured quantity.
        /// </summary>
        public const string UnknownValue = "N/A";

        /// <summary>
        /// Unit appended to a bit depth. Shared by the displayed value and the
        /// sort key, which strips it back off, so that the two cannot drift apart.
        /// </summary>
        public const string BitDepthSuffix = " bit";

        private const int FourCcLength = 4;
        private const int XtraNumberLength = 4;
        private const int XtraEntryHeaderLength = 12;
        private const int MaxXtraBodyLength = 65536;
        private const string PictureDescription = "Front Cover";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every tag this file holds, indexed by tag type.
        /// </summary>
        private TagSet _tags = TagSet.Empty;

        /// <summary>
        /// The value of every cataloged field, keyed by <see cref="TagFieldDefinition.Id"/>.
        /// The grid binds through <see cref="Value"/> and the typed properties below.
        /// </summary>
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

        public AudioFile(string filePath, bool readOnly = true)
        {
            _filePath = filePath;
            _fileName = Path.GetFileName(filePath);
            _extension = Path.GetExtension(filePath).ToLowerInvariant();
            Load(readOnly);
        }

        /// <summary>The value of a cataloged field by its <see cref="TagFieldDefinition.Id"/>.</summary>
        public string Value(string fieldId) => _values.TryGetValue(fieldId, out var v) ? v : string.Empty;

        /// <summary>
        /// Sets a cataloged field. Only what was set is raised, so a change to one
        /// cell refreshes that one cell's bindings rather than every binding on
        /// the row.
        /// </summary>
        public void SetValue(string fieldId, string value, [CallerMemberName] string propertyName = null)
        {
            // A null value is stored as an empty string, so Value never returns null for a field
            // that has been set.
            _values[fieldId] = value ?? string.Empty;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Typed views of the cataloged fields. Reading one yields the stored
        /// value, assigning it records the user's edit.
        /// </summary>
        public string Title { get => Value("Title"); set => SetValue("Title", value); }
        public string Artist { get => Value("Artist"); set => SetValue("Artist", value); }
        public string AlbumArtist { get => Value("AlbumArtist"); set => SetValue("AlbumArtist", value); }
        public string Album { get => Value("Album"); set => SetValue("Album", value); }
        public string DiscNumber { get => Value("DiscNumber"); set => SetValue("DiscNumber", value); }
        public string TrackNumber { get => Value("TrackNumber"); set => SetValue("TrackNumber", value); }
        public string TrackTotal { get => Value("TrackTotal"); set => SetValue("TrackTotal", value); }
        public string DiscTotal { get => Value("DiscTotal"); set => SetValue("DiscTotal", value); }
        public string ReleaseDate { get => Value("ReleaseDate"); set => SetValue("ReleaseDate", value); }

        /// <summary>
        /// Normalizes free-text date input into a canonical form the user might
        /// reasonably enter. Accepted inputs (which may use "/" or "-" as the
        /// separator for slashed dates):
        ///   - empty / whitespace               → ""
        ///   - "YYYY"                           → "YYYY"
        ///   - "YYYY-M" / "YYYY-MM"             → "YYYY-MM"
        ///   - "YYYY-M-D" / "YYYY-MM-DD"        → "YYYY-MM-DD"
        ///
        /// The format means "precision = what the input said". Writing uses
        /// <see cref="TagSet.LeadingYear"/> to extract the year for formats
        /// that need just the year.
        /// </summary>
        public static bool TryParseReleaseDate(string input, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(input)) return true;

            // Slashes become dashes first, so "2020/3/7" is read the same as "2020-3-7".
            var trimmed = input.Trim().Replace('/', '-');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var ds = System.Globalization.DateTimeStyles.None;

            // These formats accept either one or two digits for month and day, so "2020-3-07"
            // becomes "2020-03-07". An impossible date such as "2021-02-30" fails here and in the
            // month formats too, so the method returns false.
            string[] dateFormats = { "yyyy-MM-dd", "yyyy-M-d", "yyyy-M-dd", "yyyy-MM-d" };
            if (DateTime.TryParseExact(trimmed, dateFormats, inv, ds, out var full))
            {
                normalized = full.ToString("yyyy-MM-dd");
                return true;
            }

            string[] monthFormats = { "yyyy-MM", "yyyy-M" };
            if (DateTime.TryParseExact(trimmed, monthFormats, inv, ds, out var ym))
            {
                normalized = ym.ToString("yyyy-MM");
                return true;
            }

            // A four-character year from 0001 to 9999 is accepted. Leading zeros are kept, so
            // "0999" stays "0999".
            if (trimmed.Length == 4 && int.TryParse(trimmed, out var year) && year >= 1 && year <= 9999)
            {
                normalized = year.ToString("D4");
                return true;
            }

            return false;
        }

        public string Genre { get => Value("Genre"); set => SetValue("Genre", value); }
        public string Composer { get => Value("Composer"); set => SetValue("Composer", value); }
        public string Comment { get => Value("Comment"); set => SetValue("Comment", value); }
        /// <summary>
        /// The compilation flag is stored as "1" or an empty string, the same pair ReadTags writes.
        /// </summary>
        public bool IsCompilation { get => TagSet.IsFlagSet(Value("Compilation")); set => SetValue("Compilation", value ? "1" : ""); }

        /// <summary>
        /// The tag format native to this file's extension, if any.
        /// </summary>
        private TagFormat? TagContainer => TagFormats.Native(_extension);
        
        public string FilePath 
        { 
            get => _filePath; 
            set 
            { 
                // A new path clears the cached duration and sample rate, so they are read again
                // from the new file.
                _filePath = value; 
                _durationSeconds = 0;
                _mp4SampleRate = null;
                OnPropertyChanged(nameof(FilePath)); 
                OnPropertyChanged(nameof(FileName)); 
            } 
        }

        public string FileName 
        { 
            get => _fileName; 
            set { _fileName = value; OnPropertyChanged(nameof(FileName)); } 
        }
        
        public string Extension => _extension;

        public TagSet Tags => _tags;

        public string FileType => _extension.TrimStart('.').ToUpperInvariant();

        public bool IsChecked
        {
            get => _isChecked;
            set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
        }
        
        /// <summary>
        /// Sample rate in Hz of the audio itself, or zero when it is unknown.
        /// </summary>
        public int SampleRateHz
        {
            get
            {
                var bytes = _tagFile?.Properties?.AudioSampleRate;
                // A rate reported by TagLib comes first. When TagLib reports none, zero is
                // returned unless the m4a fallback applies.
                if ((bytes ?? 0) > 0) return bytes!.Value;

                // An .m4a whose properties carry no rate: read it from the
                // sample-entry bytes of the file itself.
                if (!_isReadOnly && _extension == ".m4a")
                    return _mp4SampleRate ??= Mp4SampleRate.Read(_filePath);

                return 0;
            }
        }

        public int BitsPerSample
        {
            get
            {
                // Without properties, or when TagLib reports no bit depth, the loop below may
                // still find one in an MPEG-4 sample entry.
                if (_tagFile?.Properties?.BitsPerSample is > 0)
                    return _tagFile.Properties.BitsPerSample;

                // Otherwise take the sample size of an MPEG-4 audio sample entry.
                if (_tagFile?.Properties?.Codecs != null)
                    foreach (var codec in _tagFile.Properties.Codecs)
                        if (codec is TagLib.Mpeg4.IsoAudioSampleEntry { AudioSampleSize: > 0 } sampleEntry)
                            return sampleEntry.AudioSampleSize;

                return 0;
            }
        }

        public string SampleRate => SampleRateHz > 0 ? $"{SampleRateHz} Hz" : UnknownValue;
        public string BitDepth => FormatBitDepth(BitsPerSample, UnknownValue);

        /// <summary>
        /// Formats a probed bit depth. Zero or less is the caller's
        /// <paramref name="whenUnknown"/>, so a genuinely missing value and one
        /// that is merely not applicable print identically.
        /// </summary>
        public static string FormatBitDepth(int bitsPerSample, string whenUnknown) =>
            bitsPerSample > 0 ? $"{bitsPerSample}{BitDepthSuffix}" : whenUnknown;
        public string Codec
        {
            get
            {
                if (_tagFile?.Properties == null) return UnknownValue;
                
                return _extension switch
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
            }
        }
        
        public string Duration
        {
            get
            {
                var secs = DurationSeconds;
                if (secs <= 0) return UnknownValue;
                var ts = TimeSpan.FromSeconds(secs);
                // Whole minutes are not capped at 59, so 3725 seconds show as "62:05".
                return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
            }
        }

        /// <summary>
        /// The duration TagLib reports comes first. A trimmed copy reports none, so the value
        /// cached by EnsureDurationLoaded or EnsurePropertiesLoaded is used.
        /// </summary>
        public double DurationSeconds => (_tagFile?.Properties?.Duration.TotalSeconds > 0
            ? _tagFile!.Properties!.Duration.TotalSeconds
            : _durationSeconds);

        public void EnsureDurationLoaded()
        {
            if (DurationSeconds > 0)
                return;

            // Re-open the local file with properties read to obtain the duration.
            try
            {
                // Any failure to open the file leaves the duration at zero, which is then shown as
                // the unknown value.
                using var file = TagLib.File.Create(_filePath, ReadStyle.Average);
                var secs = file.Properties?.Duration.TotalSeconds ?? 0;
                if (secs > 0)
                    _durationSeconds = secs;
            }
            catch
            {
            }
        }

        public string ModifiedDate
        {
            get
            {
                try
                {
                    var dt = System.IO.File.GetLastWriteTime(_filePath);
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch { return UnknownValue; }
            }
        }


        public void Load(bool readOnly)
        {
            try
            {
                // The old file and stream are released before the reload. If opening then fails,
                // the old handles are already gone and the exception is wrapped with the file
                // name.
                _tagFile?.Dispose();
                _streamAbstraction?.Dispose();
                _streamAbstraction = null;
                _isReadOnly = readOnly;
                _mp4SampleRate = null;

                if (readOnly)
                {
                    // ReadStyle.None skips reading the audio properties; tags
                    // are still fully parsed.
                    var stream = CreateTagOnlyStream(_filePath);
                    _streamAbstraction = new StreamFileAbstraction(_fileName, stream);
                    _tagFile = TagLib.File.Create(_streamAbstraction, ReadStyle.None);
                }
                else
                {
                    _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
                }

                DiscardInventedTags();
                ReadTags();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load {_fileName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates a stream containing only the metadata needed for tag reading.
        /// Files up to 4 MB, and files of other types, are read whole; larger
        /// WAV, M4A, FLAC, MP3 and DSF files have their audio data left out.
        /// </summary>
        private static MemoryStream CreateTagOnlyStream(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            var fileLength = fileInfo.Length;
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            // Files up to 4 MB are read whole, since copying them in full costs little.
            if (fileLength <= 4 * 1024 * 1024)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            if (ext == ".wav")
                return CreateTagOnlyStreamWav(filePath, fileLength);
            if (ext == ".m4a")
                return CreateTagOnlyStreamM4a(filePath, fileLength);
            if (ext == ".flac")
                return CreateTagOnlyStreamFlac(filePath, fileLength);
            if (ext == ".mp3")
                return CreateTagOnlyStreamMp3(filePath, fileLength);
            if (ext == ".dsf")
                return CreateTagOnlyStreamDsf(filePath, fileLength);

            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }

        // FLAC: keep header + all metadata blocks, skip audio frames.
        private static MemoryStream CreateTagOnlyStreamFlac(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 64 * 1024);
                var sig = new byte[4];
                if (fs.Read(sig, 0, 4) < 4 || sig[0] != 0x66 || sig[1] != 0x4C ||
                    sig[2] != 0x61 || sig[3] != 0x43) // "fLaC"
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var blockHeader = new byte[4];
                while (fs.Position < fileLength)
                {
                    if (fs.Read(blockHeader, 0, 4) < 4) break;
                    bool isLast = (blockHeader[0] & 0x80) != 0;
                    // The block length is a 24-bit big-endian value in bytes 1 to 3. The top bit
                    // of byte 0 marks the last metadata block.
                    int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];
                    fs.Seek(length, SeekOrigin.Current);
                    if (isLast) break;
                }

                // Everything up to the end of the last metadata block is kept, so the trimmed
                // stream holds the signature and every block but no audio frames.
                var result = new byte[fs.Position];
                fs.Seek(0, SeekOrigin.Begin);
                int read = fs.Read(result, 0, result.Length);
                return new MemoryStream(result, 0, read, writable: false);
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        // MP3: keep the ID3v2 tag at the start + the final 4 KB, skip audio.
        private static MemoryStream CreateTagOnlyStreamMp3(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 64 * 1024);
                var header = new byte[10];
                if (fs.Read(header, 0, 10) < 10 || header[0] != 0x49 || header[1] != 0x44 ||
                    header[2] != 0x33) // "ID3"
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                // ID3v2 size is a 28-bit syncsafe integer (7 bits per byte).
                int id3v2Size = ((header[6] & 0x7F) << 21) | ((header[7] & 0x7F) << 14) |
                                ((header[8] & 0x7F) << 7) | (header[9] & 0x7F);
                long id3v2End = 10 + id3v2Size;

                // The tail holds trailing tags such as ID3v1 if present.
                long tailSize = 4096;
                // Keeps the final 4 KB, or everything after the ID3v2 tag when that is closer to
                // the end. For a 10 MB file with a 2000-byte tag, audioStart is 10485760 - 4096 =
                // 10481664.
                long audioStart = Math.Max(id3v2End, fileLength - tailSize);
                long audioLength = fileLength - audioStart;

                // When the kept head and tail together cover the whole file, nothing would be left
                // out, so the file is read whole.
                if (id3v2End + audioLength >= fileLength)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var result = new byte[id3v2End + audioLength];
                fs.Seek(0, SeekOrigin.Begin);
                // The casts to int assume the tag and the tail each fit in an int; the syncsafe
                // size caps the tag at 2^28 - 1 bytes.
                int read1 = fs.Read(result, 0, (int)id3v2End);
                fs.Seek(audioStart, SeekOrigin.Begin);
                int read2 = fs.Read(result, read1, (int)audioLength);
                return new MemoryStream(result, 0, read1 + read2, writable: false);
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        // DSF: DSD, fmt and data chunk headers, a 4 KB padding block in place of
        // the audio, then the ID3v2 tag from the end of the file.
        private static MemoryStream CreateTagOnlyStreamDsf(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 64 * 1024);
                var hdr = new byte[28];
                if (fs.Read(hdr, 0, 28) < 28) // DSD_ chunk is 28 bytes
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                if (hdr[0] != 0x44 || hdr[1] != 0x53 || hdr[2] != 0x44 || hdr[3] != 0x20) // "DSD "
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                // Bytes 20 to 27 of the DSD chunk are a little-endian 64-bit offset to the
                // metadata; zero means the file has none.
                long id3Pointer = BitConverter.ToInt64(hdr, 20);

                var fmtHeader = new byte[12];
                if (fs.Read(fmtHeader, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                if (fmtHeader[0] != 0x66 || fmtHeader[1] != 0x6D || fmtHeader[2] != 0x74 || fmtHeader[3] != 0x20) // "fmt "
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                long fmtSize = BitConverter.ToInt64(fmtHeader, 4);
                // fmtSize counts the 12-byte chunk header too, so anything under 12 is malformed;
                // the upper bound keeps a damaged size from driving a large allocation.
                if (fmtSize < 12 || fmtSize > 1024)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var fmtBody = new byte[fmtSize - 12];
                if (fs.Read(fmtBody, 0, fmtBody.Length) < fmtBody.Length)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var dataHeader = new byte[12];
                if (fs.Read(dataHeader, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                if (dataHeader[0] != 0x64 || dataHeader[1] != 0x61 || dataHeader[2] != 0x74 || dataHeader[3] != 0x61) // "data"
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var id3Data = Array.Empty<byte>();
                // The ID3v2 tag is taken to run from the pointer to the end of the file. Tags of
                // 16 MB or more are dropped rather than copied.
                if (id3Pointer > 0 && id3Pointer < fileLength)
                {
                    long id3Length = fileLength - id3Pointer;
                    if (id3Length > 0 && id3Length < 16 * 1024 * 1024)
                    {
                        id3Data = new byte[id3Length];
                        fs.Seek(id3Pointer, SeekOrigin.Begin);
                        int totalRead = 0;
                        while (totalRead < id3Data.Length)
                        {
                            int r = fs.Read(id3Data, totalRead, id3Data.Length - totalRead);
                            if (r <= 0) break;
                            totalRead += r;
                        }
                        // A short read shrinks the buffer so that the pointer and total size
                        // written below describe only the bytes actually copied.
                        if (totalRead != id3Data.Length)
                            Array.Resize(ref id3Data, totalRead);
                    }
                }

                // Rewrite the headers for the shortened layout: the total size,
                // the ID3 pointer just after the padding block, and a data chunk
                // that holds only the padding.
                const int paddingBytes = 4096;
                long dataChunkSize = 4108; // 12-byte header + padding
                // The offset where the data chunk's payload begins: the 28-byte DSD chunk, the
                // whole fmt chunk and the 12-byte data chunk header.
                long audioEnd = 28 + fmtSize + 12;
                // For a 52-byte fmt chunk, audioEnd is 28 + 52 + 12 = 92, so the ID3 pointer
                // becomes 92 + 4096 = 4188 and the total size is 4188 plus the tag length.
                long newId3Pointer = id3Data.Length > 0 ? audioEnd + paddingBytes : 0;
                long newTotalSize = newId3Pointer > 0 ? newId3Pointer + id3Data.Length : audioEnd + paddingBytes;
                BitConverter.GetBytes(newTotalSize).CopyTo(hdr, 12);
                BitConverter.GetBytes(newId3Pointer).CopyTo(hdr, 20);

                BitConverter.GetBytes(dataChunkSize).CopyTo(dataHeader, 4);

                var ms = new MemoryStream();
                ms.Write(hdr, 0, 28);
                ms.Write(fmtHeader, 0, 12);
                ms.Write(fmtBody, 0, fmtBody.Length);
                ms.Write(dataHeader, 0, 12);
                ms.Write(new byte[paddingBytes], 0, paddingBytes);
                if (id3Data.Length > 0)
                    ms.Write(id3Data, 0, id3Data.Length);

                ms.Position = 0;
                return ms;
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        // M4A: preserves the box tree and metadata, shrinking each mdat box to
        // an 8-byte zero payload.
        private static MemoryStream CreateTagOnlyStreamM4a(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 64 * 1024);
                var ms = new MemoryStream();
                var boxHeader = new byte[8];

                while (fs.Position < fileLength)
                {
                    long boxStart = fs.Position;
                    if (fs.Read(boxHeader, 0, 8) < 8) break;
                    uint size = Mp4Boxes.ReadUInt32(boxHeader);
                    string type = System.Text.Encoding.ASCII.GetString(boxHeader, 4, 4);
                    // A box size below 8 cannot hold its own header; this also covers 1, which
                    // announces a 64-bit size this walk does not read, so the file is read whole.
                    if (size < 8)
                        return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                    // Every mdat box over 16 bytes is replaced by a 16-byte one, so the boxes that
                    // follow move earlier and offsets into mdat no longer point at audio. That is
                    // acceptable here only because the trimmed copy is opened with ReadStyle.None.
                    if (type == "mdat" && size > 16)
                    {
                        // Total size = 8-byte header + 8-byte empty payload = 16 bytes.
                        const uint emptyBoxSize = 16;
                        Mp4Boxes.WriteUInt32(ms, emptyBoxSize);
                        ms.Write(boxHeader, 4, 4); // "mdat"
                        ms.Write(new byte[8], 0, 8);
                        fs.Seek(boxStart + size, SeekOrigin.Begin);
                    }
                    else
                    {
                        ms.Write(boxHeader, 0, 8);
                        // The payload of any other box, including moov and its metadata, is copied
                        // byte for byte.
                        int payload = (int)size - 8;
                        if (payload > 0)
                        {
                            var data = new byte[payload];
                            int read = fs.Read(data, 0, payload);
                            ms.Write(data, 0, read);
                        }
                    }
                }

                ms.Position = 0;
                return ms;
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        // WAV: preserves RIFF/LIST/chunks structure and metadata, replaces each
        // "data" chunk payload larger than 4 KB with a 4 KB zero padding block and
        // fixes the chunk size and the RIFF size.
        private static MemoryStream CreateTagOnlyStreamWav(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 64 * 1024);

                var riffHeader = new byte[12];
                if (fs.Read(riffHeader, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                if (riffHeader[0] != 0x52 || riffHeader[1] != 0x49 || riffHeader[2] != 0x46 || riffHeader[3] != 0x46 ||
                    riffHeader[8] != 0x57 || riffHeader[9] != 0x41 || riffHeader[10] != 0x56 || riffHeader[11] != 0x45)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var ms = new MemoryStream();
                ms.Write(riffHeader, 0, 12);

                const int paddingSize = 4096;
                var chunkHeader = new byte[8];
                while (fs.Position < fileLength)
                {
                    long chunkStart = fs.Position;
                    if (fs.Read(chunkHeader, 0, 8) < 8) break;

                    string fourcc = System.Text.Encoding.ASCII.GetString(chunkHeader, 0, 4);
                    uint size = BitConverter.ToUInt32(chunkHeader, 4);

                    // Only a data chunk larger than the padding is shrunk; a smaller one is copied
                    // whole, so the output is never longer than the input.
                    if (fourcc == "data" && size > paddingSize)
                    {
                        // Replace PCM data with a padding block.
                        ms.Write(chunkHeader, 0, 4);
                        ms.Write(BitConverter.GetBytes(paddingSize), 0, 4);
                        ms.Write(new byte[paddingSize], 0, paddingSize);
                        // Skips the real payload plus its pad byte. For a data chunk at offset 36
                        // with odd size 10000001, the next chunk starts at 36 + 8 + 10000001 + 1 =
                        // 10000046.
                        long dataEnd = chunkStart + 8 + size;
                        if ((size & 1) != 0) dataEnd++;
                        fs.Seek(dataEnd, SeekOrigin.Begin);
                    }
                    else
                    {
                        ms.Write(chunkHeader, 0, 8);
                        long payload = size;
                        if ((payload & 1) != 0) payload++;
                        // A chunk whose declared size runs past the end of the file is treated as
                        // the tail: whatever bytes remain are copied as they are and the walk
                        // stops.
                        if (payload > 0 && fs.Position + (long)payload <= fileLength)
                        {
                            var data = new byte[payload];
                            int read = fs.Read(data, 0, (int)payload);
                            ms.Write(data, 0, read);
                        }
                        else
                        {
                            var remaining = new byte[fileLength - fs.Position];
                            int rem = fs.Read(remaining, 0, remaining.Length);
                            ms.Write(remaining, 0, rem);
                            break;
                        }
                    }
                }

                // The RIFF size field counts every byte after its own 8-byte header, so it is
                // rewritten from the trimmed stream's real length. For a 4152-byte stream the
                // field becomes 4144.
                long total = ms.Length;
                ms.Seek(4, SeekOrigin.Begin);
                ms.Write(BitConverter.GetBytes((uint)(total - 8)), 0, 4);
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }
        
        /// <summary>
        /// Property work deferred by the limited-load strategy – see
        /// <see cref="CreateTagOnlyStream"/>. Re-opens the file with its
        /// properties read and re-reads the tags. No-op once loaded.
        /// </summary>
        public void EnsurePropertiesLoaded()
        {
            if (!_isReadOnly)
                return;

            // After this call the file is opened fully from disk and is no longer read-only, so a
            // second call returns at once.
            _tagFile?.Dispose();
            _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
            DiscardInventedTags();

            // The duration is cached as well, so that DurationSeconds keeps a value even if the
            // file object is later replaced.
            var liveDuration = _tagFile.Properties?.Duration.TotalSeconds ?? 0;
            if (liveDuration > 0)
                _durationSeconds = liveDuration;

            ReadTags();
            _isReadOnly = false;
        }

        private void DiscardInventedTags()
        {
            if (_tagFile == null) return;

            TagWriter.DiscardInventedTags(_tagFile, _extension);
        }

        private void ReadTags()
        {
            if (_tagFile == null) return;

            _tags = TagReader.Read(_tagFile, _extension);

            // One entry per cataloged field. Boolean flags are stored as "1"/"" -
            // the same pair the typed property maps on and off through.
            _values.Clear();
            // Every cataloged field gets an entry, including empty ones, so the values match the
            // field catalog one to one.
            foreach (var field in TagFieldCatalog.Fields)
                _values[field.Id] = field.Kind == TagValueKind.Boolean
                    ? (_tags.Flag(field.Id) ? "1" : string.Empty)
                    : _tags.Text(field.Id);
            // Raise one blanket change for all properties.
            OnPropertyChanged(null);
        }
        
        /// <summary>
        /// Writes the edited tags back into the open file, one catalog field at a
        /// time, then the release date.
        /// </summary>
        public void WriteTags(int id3Version = Id3Version.V23)
        {
            if (_tagFile == null) return;

            // Every field is written, not just the edited ones, so the stored tags always follow
            // the current values.
            foreach (var field in TagFieldCatalog.Fields)
                TagWriter.Write(_tagFile, _extension, _tags, field.Id, _values);

            WriteReleaseDate(id3Version);
        }
        
        private void WriteReleaseDate(int id3Version)
        {
            if (_tagFile == null) return;

            // Only a container whose native tag is ID3v2 gets one created here;
            // any other file is written only when it already holds one.
            var isNative = TagContainer == TagFormat.Id3v2;
            if (!isNative && !TagFormats.Holds(_tagFile, TagFormat.Id3v2))
                return;

            // create is true only for a container whose native tag is ID3v2; any other file only
            // has its existing tag changed.
            var id3v2 = _tagFile.GetTag(TagTypes.Id3v2, create: isNative) as TagLib.Id3v2.Tag;
            if (id3v2 == null) return;

            var formatted = Value("ReleaseDate");
            string sideSlot = null;
            // Dissolve every slot the date may be held in before writing it once.
            foreach (var slot in TagFieldCatalog.SlotsFor("ReleaseDate", TagFormat.Id3v2))
            {
                var slotName = _tags.AsSpelled(slot).Name;
                // Keeps the first slot that names a user text description; on ID3v2.3 the full
                // date is written there.
                sideSlot ??= TagSlotNames.Id3UserTextDescription(slotName);
                RemoveId3v2Slot(id3v2, slotName);
            }

            // TDAT holds the day and month of an ID3v2.3 date. It is cleared so an old value
            // cannot sit next to a new year.
            RemoveId3v2TextFrame(id3v2, "TDAT");

            if (string.IsNullOrEmpty(formatted))
                return;

            // ID3v2.4 has a release-date frame that holds the full date.
            if ((isNative ? EffectiveId3Version(id3Version) : id3v2.Version) >= Id3Version.V24)
            {
                var tdrl = TextInformationFrame.Get(id3v2, new ByteVector("TDRL"), true);
                tdrl.Text = new[] { formatted };
                tdrl.TextEncoding = StringType.UTF8;
                return;
            }

            // ID3v2.3 has none: the full date goes to the user text slot, the
            // year to TYER.
            if (sideSlot != null)
            {
                var frame = UserTextInformationFrame.Get(id3v2, sideSlot, true);
                frame.Text = new[] { formatted };
                frame.TextEncoding = StringType.UTF8;
            }

            // An ID3v2.3 year frame holds only the year, so "2021-07-04" writes "2021" to TYER.
            var year = AudioTagCore.Tags.TagSet.LeadingYear(formatted);
            if (year.Length == 0)
                return;

            var tyer = TextInformationFrame.Get(id3v2, new ByteVector("TYER"), true);
            tyer.Text = new[] { year };
            tyer.TextEncoding = StringType.UTF8;
        }

        /// <summary>
        /// Dissolves one ID3v2 slot before this write. A user text slot is
        /// dropped by description; any other slot is a text frame id.
        /// </summary>
        private static void RemoveId3v2Slot(TagLib.Id3v2.Tag id3v2, string slotName)
        {
            var userText = TagSlotNames.Id3UserTextDescription(slotName);
            if (userText != null)
                RemoveId3v2UserTextFrame(id3v2, userText);
            else
                RemoveId3v2TextFrame(id3v2, slotName);
        }

        private static void RemoveId3v2TextFrame(TagLib.Id3v2.Tag id3v2, string frameId)
        {
            var frame = TextInformationFrame.Get(id3v2, new ByteVector(frameId), false);
            if (frame != null) id3v2.RemoveFrame(frame);
        }

        private static void RemoveId3v2UserTextFrame(TagLib.Id3v2.Tag id3v2, string description)
        {
            var frame = UserTextInformationFrame.Get(id3v2, description, false);
            if (frame != null) id3v2.RemoveFrame(frame);
        }

        /// <summary>
        /// WAV files are always written as ID3v2.3; other files keep the
        /// requested version.
        /// </summary>
        private int EffectiveId3Version(int requested) => _extension == ".wav" ? Id3Version.V23 : requested;

        public void Save(int id3Version = Id3Version.V23)
        {
            // Saves are serialized across all instances, because saving changes shared TagLib
            // settings.
            lock (SaveLock)
            {
                SaveHoldingLock(id3Version);
            }
        }

        private void SaveHoldingLock(int id3Version)
        {
            // The values and pictures are taken before the current file is disposed, because they
            // are applied to the freshly opened file.
            var state = CaptureTagValues();
            
            // Dispose existing file handles
            _tagFile?.Dispose();
            _streamAbstraction?.Dispose();
            _streamAbstraction = null;

            // Open fully for writing
            _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
            DiscardInventedTags();
            ApplyTagValues(state);
            _isReadOnly = false;

            if (_tagFile == null) return;

            // Write tags
            WriteTags(id3Version);

            // Save to file
            if (TagContainer == TagFormat.Xiph)
            {
                _tagFile.Save();
            }
            else if (TagContainer == TagFormat.Id3v2)
            {
                // A WAV file drops its RIFF INFO, MovieId and DivX tags here; the
                // INFO chunk is appended again after saving.
                if (_extension == ".wav")
                    _tagFile.RemoveTags(TagTypes.RiffInfo | TagTypes.MovieId | TagTypes.DivX);

                var effectiveVersion = EffectiveId3Version(id3Version);

                // Force the ID3v2 version both on the existing tag and on the
                // version TagLib renders at save.
                var id3v2 = _tagFile.GetTag(TagTypes.Id3v2, create: true) as TagLib.Id3v2.Tag;
                if (id3v2 != null) id3v2.Version = (byte)effectiveVersion;

                // DefaultVersion and ForceDefaultVersion are static and shared by every TagLib
                // file. They are changed only inside SaveLock and restored in finally, so one
                // save's version never reaches another save.
                var temporalDefault = TagLib.Id3v2.Tag.DefaultVersion;
                TagLib.Id3v2.Tag.DefaultVersion = (byte)effectiveVersion;
                TagLib.Id3v2.Tag.ForceDefaultVersion = true;
                try
                {
                    _tagFile.Save();
                }
                finally
                {
                    TagLib.Id3v2.Tag.ForceDefaultVersion = false;
                    TagLib.Id3v2.Tag.DefaultVersion = temporalDefault;
                }

                if (_extension == ".wav")
                {
                    AppendStandardRiffInfoChunk(_filePath, RiffInfoChunkFields());
                    // Appending the LIST chunk grows the file, so the RIFF size is updated
                    // afterwards to match the new length.
                    FixRiffSizeToFileLength(_filePath);
                }
            }
            else if (TagContainer == TagFormat.Mp4)
            {
                _tagFile.Save();
                // The Xtra-atom check must run on the saved bytes.
                NeutralizeBrokenXtraAtom(_filePath);
            }
            else
            {
                _tagFile.Save();
            }

            // The WAV file was changed on disk after TagLib saved it, so reopen
            // it before reading the tags back.
            if (_extension == ".wav")
            {
                _tagFile.Dispose();
                _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
                DiscardInventedTags();
            }

            // Only the tag set is refreshed here; the field values already match what was just
            // written.
            _tags = TagReader.Read(_tagFile, _extension);
        }

        /// <summary>
        /// Quick RIFF/WAVE header check used by post-write repair helpers so they
        /// skip non-WAV files written with a .wav extension.
        /// </summary>
        private static bool ValidateRiffWaveHeader(Stream s)
        {
            if (s.Length < 12) return false;
            var prev = s.Position;
            s.Position = 0;
            var header = new byte[12];
            // On a short read or a header mismatch the stream position is put back, so a caller
            // can keep reading from where it was.
            if (s.Read(header, 0, 12) != 12) { s.Position = prev; return false; }
            var ok = header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46
                  && header[8] == 0x57 && header[9] == 0x41 && header[10] == 0x56 && header[11] == 0x45;
            if (!ok) s.Position = prev; // restore so callers can resume reads
            return ok;
        }

        /// <summary>
        /// Sets the RIFF size field to the real file length when it differs.
        /// </summary>
        private static void FixRiffSizeToFileLength(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return;
                fs.Position = 4;
                var sizeRead = new byte[4];
                if (fs.Read(sizeRead, 0, 4) != 4) return;
                uint current = BitConverter.ToUInt32(sizeRead, 0);
                // The RIFF size covers everything after the first 8 bytes of the file.
                uint expected = (uint)(fs.Length - 8);
                if (current == expected) return;
                fs.Seek(4, SeekOrigin.Begin);
                fs.Write(BitConverter.GetBytes(expected), 0, 4);
            }
            catch
            {
                // Leave file as-is on I/O errors
            }
        }

        /// <summary>
        /// The wav write's standard INFO chunk payload, as (FourCC, value) pairs
        /// in catalog order: each field's first value-holding RIFF INFO slot,
        /// followed by the file's uncatalogued INFO fields.
        /// </summary>
        private System.Collections.Generic.List<(string FourCc, string Value)> RiffInfoChunkFields()
        {
            var fields = new System.Collections.Generic.List<(string FourCc, string Value)>();

            foreach (var field in TagFieldCatalog.Fields)
            {
                TagStorageSlot slot = null;
                // Only the first slot that holds values is used. A field with no such slot is left
                // out of the INFO chunk.
                foreach (var contender in field.SlotsFor(TagFormat.RiffInfo))
                    if (contender.HoldsValues) { slot = contender; break; }
                if (slot == null) continue;

                var value = Value(field.Id);
                if (!string.IsNullOrEmpty(value))
                    fields.Add((slot.Name, value));
            }

            // Uncatalogued INFO fields ride along as they are.
            foreach (var raw in _tags.UncataloguedFields)
            {
                // Only uncatalogued fields with a non-empty first value are kept, which prevents a
                // known field from being written twice.
                if (raw.Format != TagFormat.RiffInfo ||
                    TagFieldCatalog.IsKnownSlot(raw.Format, raw.Name) ||
                    raw.First.Length == 0)
                    continue;

                fields.Add((raw.Name, raw.First));
            }
            return fields;
        }

        /// <summary>
        /// Appends a standard RIFF LIST INFO chunk for WAV files. Empty values
        /// are skipped, and no chunk is written when no value remains.
        /// </summary>
        private static void AppendStandardRiffInfoChunk(string path, System.Collections.Generic.IReadOnlyList<(string FourCc, string Value)> fields)
        {
            try
            {
                using var chunk = new MemoryStream();
                chunk.Write(System.Text.Encoding.ASCII.GetBytes("INFO"), 0, 4);

                foreach (var field in fields)
                {
                    var fourcc = field.FourCc;
                    var value = field.Value;
                    WriteRiffInfoField(chunk, fourcc, value);
                }

                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return;
                // Runs before the LIST strip so a padded JUNK chunk still lets the chunk walk
                // reach the end of the tree and find the trailing LIST chunks.
                AbsorbTrailingJunkGap(fs);
                // Cut LIST chunks at the end of the file so one fresh LIST goes at EOF.
                StripTrailingListChunks(fs);
                // The buffer always starts with the 4-byte "INFO" id, so a length of 4 means no
                // field was written and no LIST is appended.
                if (chunk.Length > 4)
                {
                    fs.Seek(0, SeekOrigin.End);
                    // A chunk must start on an even offset, so one pad byte is written first when
                    // the file ends on an odd offset.
                    if ((fs.Position & 1) != 0) fs.WriteByte(0);
                    fs.Write(System.Text.Encoding.ASCII.GetBytes("LIST"), 0, 4);
                    fs.Write(BitConverter.GetBytes((uint)chunk.Length), 0, 4);
                    chunk.Position = 0;
                    chunk.CopyTo(fs);
                    // RIFF chunk payloads are word-aligned.
                    if ((chunk.Length & 1) != 0) fs.WriteByte(0);
                }
            }
            catch { }
        }

        /// <summary>
        /// When the chunk tree ends in a JUNK chunk followed by at most 16 zero
        /// bytes that do not form a chunk, grows the JUNK chunk's size to cover
        /// those bytes.
        /// </summary>
        private static void AbsorbTrailingJunkGap(FileStream fs)
        {
            try
            {
                long fileLen = fs.Length;
                if (fileLen < 12) return;
                long pos = 12;
                long lastChunkStart = -1;
                var buf = new byte[4];
                uint lastChunkSize = 0;
                var headerBuf = new byte[8];
                while (pos < fileLen)
                {
                    // A chunk header needs 8 bytes, so fewer remaining bytes cannot start a chunk
                    // and count as a trailing gap.
                    if (pos > fileLen - 8) break;
                    fs.Position = pos;
                    if (fs.Read(headerBuf, 0, 8) != 8) return;
                    // A chunk id must be four printable ASCII characters; anything else is where
                    // the chunk tree ends.
                    bool looksLikeId = headerBuf[0] >= 0x20 && headerBuf[0] <= 0x7E &&
                                       headerBuf[1] >= 0x20 && headerBuf[1] <= 0x7E &&
                                       headerBuf[2] >= 0x20 && headerBuf[2] <= 0x7E &&
                                       headerBuf[3] >= 0x20 && headerBuf[3] <= 0x7E;
                    if (!looksLikeId) break;
                    uint chunkSize = BitConverter.ToUInt32(headerBuf, 4);
                    // The next chunk starts after the 8-byte header, the payload and one pad byte
                    // when the size is odd.
                    long chunkEnd = pos + 8 + chunkSize + ((chunkSize & 1) != 0 ? 1 : 0);
                    if (chunkEnd > fileLen) return; // indeterminate damage: do not guess
                    lastChunkStart = pos;
                    Array.Copy(headerBuf, buf, 4);
                    lastChunkSize = chunkSize;
                    pos = chunkEnd;
                }

                // The walk ended exactly on the file end, so there is no gap to absorb.
                if (pos >= fileLen) return;

                bool isKnownJunk = lastChunkStart >= 0 && buf[0] == (byte)'J' && buf[1] == (byte)'U' &&
                               buf[2] == (byte)'N' && buf[3] == (byte)'K';
                if (!isKnownJunk) return;

                long trailingLen = fileLen - pos;
                // A gap of 1 to 16 bytes is absorbed; a larger one is left alone.
                if (trailingLen <= 0 || trailingLen > 16) return;

                fs.Position = pos;
                var trailing = new byte[trailingLen];
                if (fs.Read(trailing, 0, (int)trailingLen) != trailingLen) return;
                for (int i = 0; i < trailingLen; i++)
                {
                    if (trailing[i] != 0) return; // non-NUL trailing bytes may be content
                }

                // The JUNK payload grows by the gap. A 28-byte JUNK chunk followed by 4 stray zero
                // bytes gets size 32, and the chunk tree then ends exactly at the file end.
                uint newSize = (uint)(lastChunkSize + trailingLen);
                fs.Position = lastChunkStart + 4;
                fs.Write(BitConverter.GetBytes(newSize), 0, 4);
            }
            catch { }
        }

        /// <summary>
        /// Truncates the run of contiguous LIST chunks that ends the RIFF chunk
        /// tree. Refuses anything not parsed here as an all-LIST tail, so a
        /// genuine other chunk after a LIST is never cut.
        /// </summary>
        private static void StripTrailingListChunks(FileStream fs)
        {
            try
            {
                long fileLen = fs.Length;
                if (fileLen < 12) return;
                long listRunStart = -1;
                long pos = 12;
                var head = new byte[8];
                while (pos < fileLen)
                {
                    if (pos > fileLen - 8) break;
                    fs.Position = pos;
                    if (fs.Read(head, 0, 8) != 8) return;
                    if (head[0] < 0x20 || head[0] > 0x7E || head[1] < 0x20 || head[1] > 0x7E ||
                        head[2] < 0x20 || head[2] > 0x7E || head[3] < 0x20 || head[3] > 0x7E)
                        return;
                    uint chunkSize = BitConverter.ToUInt32(head, 4);
                    long chunkEnd = pos + 8 + chunkSize + ((chunkSize & 1) != 0 ? 1 : 0);
                    if (chunkEnd > fileLen) return;
                    if (head[0] == (byte)'L' && head[1] == (byte)'I' &&
                        head[2] == (byte)'S' && head[3] == (byte)'T')
                    {
                        // Records the first LIST of the current run; a later LIST keeps the same
                        // start.
                        if (listRunStart < 0) listRunStart = pos;
                    }
                    else if (listRunStart >= 0)
                        return; // non-LIST chunk past an earlier LIST: indeterminate tail
                    pos = chunkEnd;
                }
                // Truncation only happens when the run of LIST chunks reaches the end of the chunk
                // tree and starts after the 12-byte RIFF header.
                if (listRunStart <= 12) return; // no LIST, or nothing before it
                // Cutting here drops every trailing LIST, including one left by TagLib, so the
                // single fresh LIST appended next is the only one at the end.
                fs.SetLength(listRunStart);
            }
            catch { }
        }

        /// <summary>
        /// Writes a single RIFF LIST INFO field as a NUL-terminated value,
        /// padded to an even length.
        /// </summary>
        private static void WriteRiffInfoField(Stream s, string fourcc, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            var bytes = RiffInfoText.Encode(value);
            // The value is followed by a NUL byte, and the size field counts that byte. For "Rock"
            // the size is 5 and one more pad byte makes the payload even.
            var payloadSize = bytes.Length + 1; // NUL-terminated
            s.Write(System.Text.Encoding.ASCII.GetBytes(fourcc), 0, 4);
            s.Write(BitConverter.GetBytes((uint)payloadSize), 0, 4);
            s.Write(bytes, 0, bytes.Length);
            s.WriteByte(0);
            // The pad byte is not counted in the size field.
            if ((payloadSize & 1) != 0) s.WriteByte(0);
        }

        /// <summary>
        /// Checks the entry chain of the moov/udta/Xtra box after an MP4 save and
        /// converts the box to a 'free' box, ignored on re-read, when its entries
        /// do not align.
        /// </summary>
        private static void NeutralizeBrokenXtraAtom(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (Mp4Boxes.Find(fs, "moov", 0, fs.Length) is not { } moov) return;
                if (Mp4Boxes.Find(fs, "udta", moov.ContentStart, moov.ContentEnd) is not { } udta) return;
                if (Mp4Boxes.Find(fs, "Xtra", udta.ContentStart, udta.ContentEnd) is not { } xtra) return;

                var bodyLen = xtra.ContentEnd - xtra.ContentStart;
                // The body size is limited so that a damaged box size cannot force a large read.
                if (bodyLen <= 0 || bodyLen > MaxXtraBodyLength) return;
                var body = new byte[bodyLen];
                fs.Position = xtra.ContentStart;
                if (fs.Read(body, 0, (int)bodyLen) != bodyLen) return;
                if (XtraEntryChainIsIntact(body)) return;

                // Only the 4-byte type is overwritten; the box size stays the same, so no other
                // offset in the file moves.
                fs.Position = xtra.TypePosition;
                fs.Write(System.Text.Encoding.ASCII.GetBytes("free"), 0, 4);
            }
            catch { }
        }

        private static bool XtraEntryChainIsIntact(byte[] body)
        {
            int pos = 0;
            // Each Xtra entry starts with a 4-byte big-endian total size, followed by a 4-byte
            // value covered by that size; the 12-byte header is the least an entry may take.
            while (pos + XtraEntryHeaderLength <= body.Length)
            {
                long entrySize = Mp4Boxes.ReadUInt32(body.AsSpan(pos));
                long entryContent = Mp4Boxes.ReadUInt32(body.AsSpan(pos + 4));
                if (entrySize < XtraEntryHeaderLength) return false;
                if (pos + entrySize > body.Length) return false;
                if (entryContent > entrySize) return false;
                pos += (int)entrySize;
            }
            // The chain is intact only when the entries end exactly at the end of the body, with
            // no leftover bytes.
            return pos == body.Length;
        }
        
        public void Reload()
        {
            // The name and extension are taken from the current path again, so a renamed file is
            // reloaded with the right format.
            _fileName = Path.GetFileName(_filePath);
            _extension = Path.GetExtension(_filePath).ToLowerInvariant();
            Load(_isReadOnly);
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(FileType));
            OnPropertyChanged(nameof(SampleRate));
            OnPropertyChanged(nameof(BitDepth));
            OnPropertyChanged(nameof(Codec));
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(ModifiedDate));
        }
        
        public byte[] GetCoverArtData()
        {
            if (_tagFile?.Tag?.Pictures == null || _tagFile.Tag.Pictures.Length == 0)
                return null;
            // Only the first picture is returned.
            return _tagFile.Tag.Pictures[0].Data.Data;
        }
        
        public BitmapImage GetCoverArtImage(int maxSize = 200)
        {
            var data = GetCoverArtData();
            if (data == null || data.Length == 0) return null;
            
            try
            {
                using var ms = new MemoryStream(data);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                // Only the width is set, so the height scales with it and the aspect ratio is
                // kept.
                image.DecodePixelWidth = maxSize;
                // OnLoad decodes the image while the stream is still open, so disposing the stream
                // afterwards does not affect the image; Freeze lets other threads use it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
        
        public bool AddCoverArt(string imagePath)
        {
            if (_tagFile == null) return false;
            
            try
            {
                var imageData = System.IO.File.ReadAllBytes(imagePath);
                var mimeType = ImageFormats.MimeTypeForExtension(System.IO.Path.GetExtension(imagePath).ToLowerInvariant());
                
                var picture = new Picture
                {
                    Type = PictureType.FrontCover,
                    MimeType = mimeType,
                    Description = PictureDescription,
                    Data = new ByteVector(imageData)
                };
                
                // The new cover replaces every picture the file had, not just the front cover.
                _tagFile.Tag.Pictures = new IPicture[] { picture };
                return true;
            }
            catch { return false; }
        }
        
        public void RemoveCoverArt()
        {
            if (_tagFile == null) return;
            
            _tagFile.Tag.Pictures = Array.Empty<IPicture>();
        }

        /// <summary>
        /// Replaces all pictures with a single front cover made from the given
        /// bytes; empty data removes the pictures.
        /// </summary>
        public void SetCoverArtData(byte[] data, string mimeType = null)
        {
            if (_tagFile == null) return;
            
            if (data == null || data.Length == 0)
            {
                _tagFile.Tag.Pictures = Array.Empty<IPicture>();
                return;
            }
            
            // When no type is given, it is detected from the image bytes. Bytes that are not
            // recognized are labeled as PNG.
            mimeType ??= ImageFormats.DetectFromMagic(data) ?? "image/png";
            
            var picture = new Picture
            {
                Type = PictureType.FrontCover,
                MimeType = mimeType,
                Description = PictureDescription,
                Data = new ByteVector(data)
            };
            
            _tagFile.Tag.Pictures = new IPicture[] { picture };
        }

        /// <summary>
        /// Deep-copies every attached picture, preserving type and description.
        /// </summary>
        public TagLib.IPicture[] GetPictures()
        {
            var pictures = _tagFile?.Tag?.Pictures;
            if (pictures == null || pictures.Length == 0)
                return Array.Empty<IPicture>();
            
            var copies = new IPicture[pictures.Length];
            for (int i = 0; i < pictures.Length; i++)
                copies[i] = CopyPicture(pictures[i]);
            return copies;
        }
        
        public void SetPictures(IReadOnlyList<IPicture> pictures)
        {
            if (_tagFile == null) return;
            
            var copies = new IPicture[pictures.Count];
            for (int i = 0; i < pictures.Count; i++)
                copies[i] = CopyPicture(pictures[i]);
            _tagFile.Tag.Pictures = copies;
        }

        private static IPicture CopyPicture(IPicture picture)
        {
            // Copy the bytes so the new picture doesn't alias the source's storage.
            var data = picture.Data.Data;
            // A FLAC picture is copied as a FLAC picture, so FLAC-specific fields are carried
            // over.
            var copy = picture is TagLib.Flac.Picture
                ? (IPicture)new TagLib.Flac.Picture(picture)
                : new Picture(picture);
            copy.Data = new ByteVector(data);
            // Prefer the MIME type detected from the image bytes.
            copy.MimeType = ImageFormats.DetectFromMagic(data) ?? picture.MimeType;
            return copy;
        }

        /// <summary>
        /// Captures the in-memory tag state of this file so callers can restore
        /// it after <see cref="Save"/> fails. Only field values and pictures are
        /// captured, never the audio bytes.
        /// </summary>
        public TagState CaptureState() => new()
        {
            FilePath = _filePath,
            Values = new Dictionary<string, string>(_values, StringComparer.Ordinal),
            Pictures = GetPictures()
        };

        public void RestoreState(TagState state)
        {
            _values.Clear();
            foreach (var (key, value) in state.Values)
                _values[key] = value;
            // Values are raised before pictures are restored, so bindings see the restored text
            // even if SetPictures returns early for a file that is not open.
            OnPropertyChanged(null);
            SetPictures(state.Pictures);
        }

        /// <summary>
        /// Captures the tag values and pictures <see cref="Save"/> carries over
        /// while it re-opens the file for writing.
        /// </summary>
        private (Dictionary<string, string> Values, TagLib.IPicture[] Pictures) CaptureTagValues()
            => (new Dictionary<string, string>(_values, StringComparer.Ordinal), _tagFile?.Tag?.Pictures);

        private void ApplyTagValues((Dictionary<string, string> Values, TagLib.IPicture[] Pictures) state)
        {
            if (_tagFile == null) return;
            _values.Clear();
            foreach (var (key, value) in state.Values)
                _values[key] = value;
            // When there were no pictures to carry over, the freshly opened file keeps its own
            // pictures.
            if (state.Pictures != null)
                _tagFile.Tag.Pictures = state.Pictures;
        }
        
        private string DetectM4aCodec()
        {
            if (_tagFile?.Properties?.Description != null)
            {
                var desc = _tagFile.Properties.Description.ToUpperInvariant();
                // ALAC is checked before AAC because a description can mention both.
                if (desc.Contains("ALAC")) return "ALAC";
                if (desc.Contains("AAC")) return "AAC";
            }
            
            try
            {
                if (_tagFile is TagLib.Mpeg4.File mp4File)
                {
                    var props = mp4File.Properties;
                    if (props != null)
                    {
                        var format = props.Description ?? string.Empty;
                        if (format.Contains("Apple Lossless", StringComparison.OrdinalIgnoreCase))
                            return "ALAC";
                    }
                }
            }
            catch { }
            
            // An m4a whose codec cannot be identified is shown as AAC.
            return "AAC";
        }
        
        public void Dispose()
        {
            _tagFile?.Dispose();
            _tagFile = null;
        }
        
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The ID3v2 minor versions this class writes.
        /// </summary>
        public static class Id3Version
        {
            /// <summary>ID3v2.3.</summary>
            public const int V23 = 3;
            /// <summary>ID3v2.4.</summary>
            public const int V24 = 4;
        }
    }
}
