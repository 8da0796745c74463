using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Zenrarex.Launcher;

namespace IxdeVio.Updates
{
    public static partial class LauncherUpdateCore
    {
        /// <summary>
        /// Checks every entry before anything is written and refuses the whole package at the first
        /// bad one. Names, links and special files follow PackageInstaller.ValidateEntry, so game and
        /// launcher packages share one rule set. The first name under the root must belong to the
        /// launcher's layout: PackageEntries on Windows, the bundle folder on macOS.
        /// </summary>
        internal static List<ZipArchiveEntry> ValidEntries(ZipArchive zip, LauncherUpdateArtifact artifact)
        {
            var allowed = artifact.platform == Mac ? new[] { artifact.executable.Split('/')[0] } : PackageEntries(artifact);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var entries = new List<ZipArchiveEntry>(); long total = 0;
            foreach (var entry in zip.Entries)
            {
                PackageInstaller.ValidateEntry(entry, artifact.archiveRoot);
                var name = entry.FullName.TrimEnd('/'); var parts = name.Split('/');
                // A single part is the root's own folder entry; ValidateEntry allows no other.
                if (parts.Length > 1 && Array.IndexOf(allowed, parts[1]) < 0) throw new InvalidDataException("Das Launcher-Paket enthält eine unbekannte Datei.");
                if (!names.Add(name)) throw new InvalidDataException("Das Launcher-Paket enthält doppelte Dateipfade.");
                total = checked(total + entry.Length);
                if (total > MaximumExpandedBytes) throw new InvalidDataException("Das entpackte Launcher-Paket ist zu groß.");
                entries.Add(entry);
            }
            return entries;
        }
    }
}
