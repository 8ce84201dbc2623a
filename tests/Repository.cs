/*
 * Locates checkout files and makes temporary folders for the tests.
 */
using System;
using System.IO;

static class Repository {
    // The checkout's own files (stubs/), found above the test assembly.
    public static string File(string relative) {
        // Walks from the test assembly's folder up to the root and returns the first match.
        for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent) {
            string path = Path.Combine(folder.FullName, relative);
            if (System.IO.File.Exists(path)) return path;
        }
        throw new FileNotFoundException(relative);
    }

    public static string TempFolder() {
        // The GUID in "N" form makes each folder unique.
        string folder = Path.Combine(Path.GetTempPath(), "ixvetor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
