/*
 * Reads tag metadata from audio files and copies it between them, using AudioFile objects that are
 * opened, used and disposed within a single call. CopyMetadata writes every catalog field from the
 * source to the target, can add cover art, and then saves. The read-only methods go through Read,
 * which turns any exception into a fixed fallback value. ReadCoverArt is shared by copying and
 * extraction, so both treat missing, empty or undetected image bytes as no art. Only constants are
 * held between calls.
 */
using AudioTagCore.Models;
using AudioTagCore.Tags;

namespace LufsUnifier.Core
{
    public static class MetadataService
    {
        private const string CoverArtTempPrefix = "cover_";
        private const string UnknownTagFormat = "Unknown";
        private const string TagFormatSeparator = " + ";

        /// <summary>
        /// Returns false on any exception, whether from opening, setting values or saving. Save
        /// runs last, so a failure before it leaves this call's changes unsaved.
        /// </summary>
        public static bool CopyMetadata(string sourcePath, string targetPath, bool copyCoverArt = true)
        {
            AudioFile? source = null;
            AudioFile? target = null;
            try
            {
                source = new AudioFile(sourcePath);
                target = new AudioFile(targetPath);

                foreach (TagFieldDefinition field in TagFieldCatalog.Fields)
                {
                    // Values are passed on as read, including empty or null ones, so every catalog
                    // field on the target is assigned.
                    target.SetValue(field.Id, source.Value(field.Id));
                }

                if (copyCoverArt)
                {
                    (byte[]? art, string? mime) = ReadCoverArt(source);
                    // When the source has no usable art, the null art and type pair is still
                    // passed to the target.
                    target.SetCoverArtData(art, mime);
                }

                target.Save();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Either file may still be null here if its constructor threw.
                source?.Dispose();
                target?.Dispose();
            }
        }

        public static string? ExtractCoverArt(string filePath)
        {
            return Read(filePath, file =>
            {
                (byte[]? art, string? mime) = ReadCoverArt(file);
                if (art is null || mime is null)
                {
                    return null;
                }
                // The Guid in N format is 32 hex digits with no hyphens, so each call writes a new
                // temp file. Nothing here deletes it.
                string tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"{CoverArtTempPrefix}{Guid.NewGuid():N}{ImageFormats.ExtensionFor(mime)}");
                File.WriteAllBytes(tempPath, art);
                return tempPath;
            }, null);
        }

        public static string? GetAlbumName(string filePath)
        {
            return Read(filePath, file =>
            {
                string? album = file.Value("Album");
                if (!string.IsNullOrEmpty(album))
                {
                    return album;
                }
                return null;
            }, null);
        }

        public static int CountTags(string filePath)
        {
            return Read(filePath, file =>
            {
                int count = 0;
                foreach (TagFieldDefinition field in TagFieldCatalog.Fields)
                {
                    if (!string.IsNullOrEmpty(file.Value(field.Id)))
                    {
                        count++;
                    }
                }
                // Cover art counts as one tag, so three filled fields plus art returns 4.
                if (file.GetCoverArtData() is not null)
                {
                    count++;
                }
                return count;
            }, 0);
        }

        public static string GetTagFormat(string filePath)
        {
            return Read(filePath, file =>
            {
                var foundFormats = new List<string>();
                // Each container is listed at most once, because the break stops after its first
                // matching raw field. Two matching containers give their names joined by the
                // separator.
                foreach (TagFormat format in file.Tags.Containers)
                {
                    foreach (RawTagField raw in file.Tags.RawFields)
                    {
                        if (raw.Format == format)
                        {
                            foundFormats.Add(format.ToString());
                            break;
                        }
                    }
                }
                return foundFormats.Count > 0 ? string.Join(TagFormatSeparator, foundFormats) : UnknownTagFormat;
            }, UnknownTagFormat);
        }

        /// <summary>
        /// Returns whenUnreadable if opening the file or the read delegate throws.
        /// </summary>
        private static T Read<T>(string filePath, Func<AudioFile, T> read, T whenUnreadable)
        {
            AudioFile? file = null;
            try
            {
                file = new AudioFile(filePath);
                return read(file);
            }
            catch (Exception)
            {
                return whenUnreadable;
            }
            finally
            {
                file?.Dispose();
            }
        }

        private static (byte[]? Art, string? MimeType) ReadCoverArt(AudioFile source)
        {
            byte[]? art = source.GetCoverArtData();
            // An empty array is treated like missing art.
            if (art is null || art.Length == 0)
            {
                return (null, null);
            }
            string? mime = ImageFormats.DetectFromMagic(art);
            // Bytes whose image type can't be detected are dropped, so art is only ever returned
            // together with its type.
            return mime is null ? ((byte[]?)null, (string?)null) : (art, mime);
        }
    }
}
