/*
 * Reads tag fields and cover art from audio files and copies them from one file to another. Every
 * failure becomes a fixed fallback: false, null, zero or the unknown format name. The read-only
 * queries all go through Read, which opens and disposes the handle. CopyMetadata opens both files
 * itself and disposes them in its own finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AudioTagCore.Models;
using AudioTagCore.Tags;

namespace LufsUnifier.Core
{
    public static class MetadataService
    {
        /// <summary>
        /// Start of the temporary cover-art file names; a GUID without hyphens and an extension
        /// from the image's MIME type follow it.
        /// </summary>
        private const string CoverArtTempPrefix = "cover_";
        // Format when a file has no tag container, and the separator joining several.
        private const string UnknownTagFormat = "Unknown";
        private const string TagFormatSeparator = " + ";

        /// <summary>
        /// Every carried tag field, then the cover art. <paramref name="copyCoverArt"/> lets the
        /// caller keep the target's own art.
        /// </summary>
        public static bool CopyMetadata(string sourcePath, string targetPath, bool copyCoverArt = true)
        {
            // Declared outside the try so the finally block can dispose whichever files opened
            // before a failure.
            AudioFile? source = null;
            AudioFile? target = null;
            try
            {
                source = new AudioFile(sourcePath, readOnly: true);
                target = new AudioFile(targetPath, readOnly: true);

                foreach (var field in TagFieldCatalog.Fields)
                {
                    // Each carried field on the target takes the source's value, with no check for
                    // empty values.
                    target.SetValue(field.Id, source.Value(field.Id));
                }

                if (copyCoverArt)
                {
                    target.SetPictures(source.GetPictures());
                }

                target.Save();
                return true;
            }
            catch (Exception)
            {
                // Any exception from opening, copying or saving gives false, and the cause is not
                // passed on.
                return false;
            }
            finally
            {
                source?.Dispose();
                target?.Dispose();
            }
        }

        public static string? ExtractCoverArt(string filePath) =>
            Read<string?>(filePath, file =>
            {
                var (data, mimeType) = ReadCoverArt(file);
                if (data == null || mimeType == null) return null;
                // Each call writes a new, uniquely named file, and nothing here deletes it.
                var tempPath = Path.Combine(Path.GetTempPath(), $"{CoverArtTempPrefix}{Guid.NewGuid():N}{ImageFormats.ExtensionFor(mimeType)}");
                File.WriteAllBytes(tempPath, data);
                return tempPath;
            }, null);

        public static string? GetAlbumName(string filePath) =>
            Read<string?>(filePath, file =>
            {
                var album = file.Value("Album");
                // An empty album becomes null, so callers test only for null.
                return string.IsNullOrEmpty(album) ? null : album;
            }, null);

        public static int CountTags(string filePath) =>
            Read(filePath, file =>
            {
                var count = 0;
                foreach (var field in TagFieldCatalog.Fields)
                {
                    if (!string.IsNullOrEmpty(file.Value(field.Id))) count++;
                }
                // Cover art adds one, so three filled fields plus art give 4; any non-null data
                // counts, even an empty array.
                if (file.GetCoverArtData() != null) count++;
                return count;
            }, 0);

        /// <summary>
        /// A display name for every tag container the file carries that holds at least one field,
        /// joined together.
        /// </summary>
        public static string GetTagFormat(string filePath) =>
            Read(filePath, file =>
            {
                var names = new List<string>();
                foreach (var container in file.Tags.Containers)
                {
                    foreach (var rawField in file.Tags.RawFields)
                    {
                        if (rawField.Format == container)
                        {
                            names.Add(container.ToString());
                            // The break stops at the first matching field, so each container is
                            // named once however many fields it holds; two such containers give
                            // their names joined by the separator.
                            break;
                        }
                    }
                }
                return names.Count > 0 ? string.Join(TagFormatSeparator, names) : UnknownTagFormat;
            }, UnknownTagFormat);

        /// <summary>Opens the file read-only, runs <paramref name="read"/>, and either way
        /// disposes the handle. A file that cannot be opened or read yields
        /// <paramref name="whenUnreadable"/>.</summary>
        private static T Read<T>(string filePath, Func<AudioFile, T> read, T whenUnreadable)
        {
            AudioFile? file = null;
            try
            {
                file = new AudioFile(filePath, readOnly: true);
                return read(file);
            }
            catch (Exception)
            {
                // Exceptions thrown inside the read delegate also land here, so a failing query
                // yields the fallback just as a file that will not open does.
                return whenUnreadable;
            }
            finally
            {
                file?.Dispose();
            }
        }

        private static (byte[]? data, string? mimeType) ReadCoverArt(AudioFile source)
        {
            var imageData = source.GetCoverArtData();
            if (imageData == null || imageData.Length == 0)
                return (null, null);

            // Art whose bytes match no known image signature is treated as absent, so
            // ExtractCoverArt writes nothing for it.
            var detectedFormat = ImageFormats.DetectFromMagic(imageData);
            if (detectedFormat != null)
                return (imageData, detectedFormat);

            return (null, null);
        }
    }
}
