/*
 * Registers files and folders under one garbage identity and a file under a second identity, then
 * collects the first identity and checks which paths remain.
 */
using System.IO;
using VD.Core.FileGarbage;
using Xunit;

namespace VDCore.Tests
{
    public class GarbageFileManagerTests
    {
        [Fact]
        public void CollectingAnIdentityDeletesItsGarbageOnlyAndGoesOnPastAFailure()
        {
            string folder = TestData.NewFolder();
            string identity = GarbageFileManager.GetNewIdentity();
            string otherIdentity = GarbageFileManager.GetNewIdentity();
            // A folder registered as a file can't be deleted as a file, even by root.
            string undeletable = Directory.CreateDirectory(Path.Combine(folder, "program")).FullName;
            File.WriteAllText(Path.Combine(undeletable, "ffmpeg.exe"), "tool");
            string tempFile = Path.Combine(folder, "temp.vob");
            string excludedFile = Path.Combine(folder, "result.avi");
            string otherFile = Path.Combine(folder, "other.vob");
            // Parent gives the dvd folder, so the folder registered below is non-empty and holds a
            // subfolder.
            string tempFolder = Directory.CreateDirectory(Path.Combine(folder, "dvd", "VIDEO_TS")).Parent.FullName;
            File.WriteAllText(Path.Combine(tempFolder, "VIDEO_TS", "VTS_01_1.VOB"), "vob");
            foreach (string file in new[] { tempFile, excludedFile, otherFile })
                File.WriteAllText(file, "data");

            // The undeletable entry is added first, so the later deletions show that collection
            // carries on after it fails.
            GarbageFileManager.Instance.AddFile(undeletable, identity);
            GarbageFileManager.Instance.AddFile(tempFile, identity);
            GarbageFileManager.Instance.AddFile(excludedFile, identity);
            // The excluded file stays registered but must survive collection.
            GarbageFileManager.Instance.ExcludeFile(excludedFile, identity);
            GarbageFileManager.Instance.AddFolder(tempFolder, identity);
            GarbageFileManager.Instance.AddFile(otherFile, otherIdentity);
            GarbageFileManager.Instance.CollectMyGarbage(identity);

            Assert.True(File.Exists(Path.Combine(undeletable, "ffmpeg.exe")));
            Assert.False(File.Exists(tempFile));
            // The whole dvd tree, VIDEO_TS and its file included, must be gone.
            Assert.False(Directory.Exists(tempFolder));
            Assert.True(File.Exists(excludedFile));
            // otherFile belongs to otherIdentity and must be left alone.
            Assert.True(File.Exists(otherFile));
        }
    }
}
