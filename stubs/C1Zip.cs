// Stand-in for the outside C1.C1Zip library, which cannot be had here: only the members that the
// tasks call, handing the zip work to the framework's System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    /// <summary>
    /// One file inside a zip
    /// </summary>
    public class C1ZipEntry
    {
        private string file_name;

        public C1ZipEntry(string file_name)
        {
            this.file_name = file_name;
        }

        public string FileName { get { return this.file_name; } }
    }

    /// <summary>
    /// The files of a zip: read, extracted and added
    /// </summary>
    public class C1ZipEntryCollection
    {
        private ZipArchive archive;
        private List<C1ZipEntry> entries = new List<C1ZipEntry>();

        public C1ZipEntryCollection(ZipArchive archive)
        {
            this.archive = archive;
            if (archive.Mode != ZipArchiveMode.Create)
                foreach (ZipArchiveEntry entry in archive.Entries)
                    this.entries.Add(new C1ZipEntry(entry.FullName));
        }

        public int Count { get { return this.entries.Count; } }

        public C1ZipEntry this[int index] { get { return this.entries[index]; } }

        /// <summary>
        /// Writes the entry to the destination file, replacing it
        /// </summary>
        public void Extract(string entry_name, string destination)
        {
            this.archive.GetEntry(entry_name).ExtractToFile(destination, true);
        }

        /// <summary>
        /// Adds the file under its own name
        /// </summary>
        public void Add(string file_name)
        {
            this.archive.CreateEntryFromFile(file_name, Path.GetFileName(file_name));
            this.entries.Add(new C1ZipEntry(Path.GetFileName(file_name)));
        }
    }

    /// <summary>
    /// A zip file opened for reading, or created
    /// </summary>
    public class C1ZipFile
    {
        private ZipArchive archive;
        private C1ZipEntryCollection entries;

        public C1ZipFile(string file_name)
            : this(file_name, false)
        {
        }

        public C1ZipFile(string file_name, bool create)
        {
            this.archive = create ? ZipFile.Open(file_name, ZipArchiveMode.Create) : ZipFile.OpenRead(file_name);
            this.entries = new C1ZipEntryCollection(this.archive);
        }

        public C1ZipEntryCollection Entries { get { return this.entries; } }

        public void Close()
        {
            this.archive.Dispose();
        }
    }
}
