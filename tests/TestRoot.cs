/*
 * Creates an isolated install for one test: a temp folder as the application root, its SQLite
 * database, and a "bak" folder saved as the backup path in settings. Dispose undoes this in
 * reverse order.
 */
using System;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core;
using NorviZo.Core.Data;
using NorviZo.Core.Store;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviZo.Tests
{
    /// <summary>A fresh install folder with its database and a backup folder set in the settings.</summary>
    public sealed class TestRoot : IDisposable
    {
        public TestRoot()
        {
            Root = Path.Combine(Path.GetTempPath(), "norvizo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // The root must be set before OpenDefault so the database file is created inside this
            // folder.
            AppPaths.SetRootForTests(Root);
            Db = SqliteDb.OpenDefault();
            Bak = Path.Combine(Root, "bak");
            Directory.CreateDirectory(Bak);
            var settings = SettingsStore.Get(Db);
            settings.BakPath = Bak;
            SettingsStore.Save(Db, settings);
        }

        public string Root { get; private set; }
        public string Bak { get; private set; }
        public SqliteDb Db { get; private set; }

        /// <summary>A folder under the root holding the given files (relative path, text).</summary>
        public string MakeSource(string name, params string[] pathAndText)
        {
            var dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            // Arguments come in pairs (path, text); an odd trailing item is ignored. For example,
            // ("src", "a/b.txt", "hi") writes Root/src/a/b.txt.
            for (var i = 0; i + 1 < pathAndText.Length; i += 2)
            {
                var file = Path.Combine(dir, pathAndText[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathAndText[i + 1]);
            }
            return dir;
        }

        public void Dispose()
        {
            // The database is closed before the folder is deleted so its file isn't held open. A
            // failed delete is ignored and leaves the temp folder behind.
            Db.Dispose();
            AppPaths.SetRootForTests(null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
