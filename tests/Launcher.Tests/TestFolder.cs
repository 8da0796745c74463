using System.IO.Compression;

namespace Launcher.Tests;

/// <summary>A temporary folder that the test lays out and that is deleted afterwards.</summary>
sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    /// <summary>Writes a file below the folder, creating its parents, and returns its full path; by default a small PE file.</summary>
    public string File(string relative, string contents = null)
    {
        string path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, contents ?? "MZ" + new string('x', 100));
        return path;
    }

    /// <summary>A zip of the given entries; a name ending in "/" is a folder, attributes go to ExternalAttributes.</summary>
    public string Zip(string name, params (string entry, int attributes)[] entries)
    {
        string path = System.IO.Path.Combine(Path, name);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach ((string entry, int attributes) in entries)
            {
                ZipArchiveEntry created = zip.CreateEntry(entry);
                created.ExternalAttributes = attributes;
                if (!entry.EndsWith('/')) using (StreamWriter writer = new(created.Open())) writer.Write("content of " + entry);
            }
        return path;
    }

    public void Dispose() { Directory.Delete(Path, true); }
}
