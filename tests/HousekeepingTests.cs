/*
 * Fills the output folder's Log and Processed subfolders and its root with files of known age and
 * size, runs the output cleanup once and checks which files survive. OldFile sets each write time
 * to a number of minutes after a fixed base, so a lower index means an older file. The test joins
 * the Engine collection, and its finally block deletes every file it created, whether or not it
 * survived.
 */
using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class HousekeepingTests
    {
        public HousekeepingTests(EngineFixture engine)
        {
        }

        /// <summary>
        /// Creates the folder if needed, then a file set to the given length, then backdates it;
        /// minute 3 gives a write time three minutes after the base, newer than minute 2.
        /// </summary>
        private static string OldFile(string folder, string name, int minute, long length = 1)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            using (var file = File.Create(path))
                file.SetLength(length);
            File.SetLastWriteTimeUtc(path, new DateTime(2000, 1, 1).AddMinutes(minute));
            return path;
        }

        [Fact]
        public void The_output_cleanup_keeps_the_newest_files_and_the_data_files()
        {
            string output = Settings.Default.NormalizedOutputFolder;
            var logs = Enumerable.Range(0, 55).Select(i => OldFile(Path.Combine(output, "Log"), $"hk{i}.log", i)).ToList();
            var processed = Enumerable.Range(0, 105).Select(i => OldFile(Path.Combine(output, "Processed"), $"hk{i}.csv", i)).ToList();
            // Above 100 MB the oldest files of the folder itself go, data files stay.
            string big = OldFile(output, "hk-big.png", 0, 101L << 20);
            string data = OldFile(output, "hk-data.csv", 0);
            try
            {
                OutputFolderCleaner.RunCleanUpOutputRoutine(true);

                Assert.False(File.Exists(big));
                Assert.True(File.Exists(data));
                // Log keeps 50 of its 55 files; .sqlite3 files in Log are left out of the count
                // because the test did not create them.
                Assert.Equal(50, Directory.GetFiles(Path.Combine(output, "Log")).Count(f => !f.EndsWith(".sqlite3")));
                Assert.False(File.Exists(logs[0]));
                Assert.True(File.Exists(logs[54]));
                // Processed gets only an upper bound of 100, so the test checks just that the
                // oldest (index 0) went and the newest (104) stayed.
                Assert.True(Directory.GetFiles(Path.Combine(output, "Processed")).Length <= 100);
                Assert.False(File.Exists(processed[0]));
                Assert.True(File.Exists(processed[104]));
            }
            finally
            {
                foreach (string file in logs.Concat(processed).Concat(new[] { big, data }))
                    File.Delete(file);
            }
        }
    }
}
