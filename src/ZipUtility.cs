/*
 * Packs a whole directory into a zip archive and unpacks an archive into a directory.
 */
using System.IO;
using System.IO.Compression;
using UnityEditor;
using UnityEngine;

namespace WebGLPublisher
{
    public static class ZipUtility
    {
        public static void CompressDirectory(string sourceDirectory, string destinationArchiveFileName)
        {
            if (File.Exists(destinationArchiveFileName))
            {
                // CreateFromDirectory throws if the archive already exists, so any old one is
                // deleted first.
                File.Delete(destinationArchiveFileName);
            }
            // Passing false leaves the source folder itself out, so entries start at its contents.
            ZipFile.CreateFromDirectory(sourceDirectory, destinationArchiveFileName, CompressionLevel.Optimal, false);
        }

        public static void DecompressToDirectory(string sourceArchiveFileName, string destinationDirectory)
        {
            // Throws if an extracted file would overwrite an existing one.
            ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectory);
        }
    }
}
