/*
 * Plain records for what Installer finds in the Skins folder. ArchiveInfo describes one entry
 * that Scan lists: a zip, rar or 7z file, or an unsettled folder. Inspect fills in the packs, dlls
 * and cover of a zip from its directory. For a folder only Path, FileName and IsFolder are set,
 * and for rar and 7z also Len. ArchivePack is one skin inside a zip: its Prefix is the zip folder
 * it is unpacked from, and its Target is the folder on disk it is unpacked to. SkinKind tells a
 * Customizer pack from a Stitchwork/Patchwork skin. Nothing here reads the disk: Installer sets
 * every value.
 */
using System.Collections.Generic;

namespace Exuvia
{
    internal enum SkinKind
    {
        // Atlas sheets or a Texture2D folder; installed to CustomizerRoot/<name>.
        Customizer,
        // An Exuvia, Stitchwork or Patchwork marker folder; installed to
        // StitchRoot/<name>/<marker>.
        Stitch
    }

    internal sealed class ArchiveInfo
    {
        /// <summary>Full path of the file or folder in SkinsDir; also the key of the failure
        /// marks.</summary>
        internal string Path;
        /// <summary>The last part of Path, such as "glia-v1.04.06.zip". Shown in the list and
        /// put in front of error texts.</summary>
        internal string FileName;
        internal bool IsFolder;
        /// <summary>Size in bytes of a zip, rar or 7z file; stays 0 for a folder or when the size
        /// could not be read.</summary>
        internal long Len;
        /// <summary>A zip's packs that hold at least one file of their own, sorted by name.
        /// Stays empty for folders, rar and 7z.</summary>
        internal readonly List<ArchivePack> Packs = new List<ArchivePack>();
        /// <summary>File names, without folders, of every dll in the zip, in entry
        /// order.</summary>
        internal readonly List<string> Dlls = new List<string>();
        /// <summary>Set together with the first entry added to Dlls.</summary>
        internal bool HasDll;
        /// <summary>Raw zip entry name of the cover at the archive root (icon.png, or
        /// preview.png, which wins); null when there is none.</summary>
        internal string Icon;
        /// <summary>Why reading or installing failed; null until something fails.</summary>
        internal string Error;
        /// <summary>Set when this entry failed and has not changed since; ProcessAll skips it and
        /// HasNew ignores it.</summary>
        internal bool Failed;
    }

    internal sealed class ArchivePack
    {
        /// <summary>The skin's folder name, already cleaned of characters a file name cannot
        /// hold.</summary>
        internal string Name;
        internal SkinKind Kind;
        /// <summary>Zip folder the pack's files sit under, with a trailing "/", such as
        /// "Knight/Stitchwork/" or "Hornet/"; "" for a pack that is the whole archive.</summary>
        internal string Prefix;
        /// <summary>The marker folder name as written in the zip (Exuvia, Stitchwork or
        /// Patchwork); null for a Customizer pack.</summary>
        internal string Marker;
        /// <summary>Folder on disk the pack's files are written to.</summary>
        internal string Target;
        /// <summary>Number and total unpacked size of the files that belong to this pack
        /// alone.</summary>
        internal int Files;
        internal long Bytes;
        /// <summary>Whether Target exists on disk: read by Inspect and set again after
        /// Install.</summary>
        internal bool Installed;
    }
}
