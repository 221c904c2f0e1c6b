/*
 * Exercises the Updater end to end against a local server that Env.Serve starts from a generated
 * game folder and a published version number. Each test works in a fresh temporary root and builds
 * a new Updater for every Run, so anything carried from one run to the next lives on disk:
 * patch.ver, the kept launcher.manifest and the cache of file sizes and times. Most tests stop the
 * server in a finally block so that a failed assertion doesn't leave it running.
 */
using System;
using System.IO;
using RenleTec;
using StandIn;
using Xunit;

namespace MibeVio.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void Update_fills_an_empty_folder_then_finds_it_current_and_moves_unknown_programs_aside()
        {
            string game = Env.Game(), root = Env.Temp();
            // The second argument is the published version, which the first run writes to
            // patch.ver as "5".
            StandInServer s = Env.Serve(game, 5);
            try
            {
                Updater first = Env.Updater(root);
                Assert.Equal(UpdateResult.Updated, first.Run());
                // An empty root means every listed file is fetched, which is four files for this
                // game folder.
                Assert.Equal(4, first.Downloaded);
                Assert.Equal("5", File.ReadAllText(Path.Combine(root, "system", "patch.ver")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(game, "system", "l2.ini")), File.ReadAllBytes(Path.Combine(root, "system", "l2.ini")));

                // Option.ini holds the player's own settings, and the second run must leave its
                // contents exactly as written.
                File.WriteAllText(Path.Combine(root, "system", "Option.ini"), "[Video]\nplayer's own");   // user file
                File.WriteAllText(Path.Combine(root, "system", "hook.dll"), "unknown");
                File.WriteAllText(Path.Combine(root, "system", "extra.dll"), "allowed");
                File.WriteAllText(Path.Combine(root, "system", "notes.txt"), "not a program");
                // Only hook.dll is expected to move into launcher_removed; extra.dll stays where
                // it is, and notes.txt is left alone because it is not a .dll.
                Updater second = Env.Updater(root);
                Assert.Equal(UpdateResult.Launch, second.Run());
                Assert.Equal(0, second.Downloaded);
                // Removed entries are paths relative to root with forward slashes, such as
                // "system/hook.dll".
                Assert.Equal(new[] { "system/hook.dll" }, second.Removed.ToArray());
                Assert.True(File.Exists(Path.Combine(root, "launcher_removed", "hook.dll")));
                Assert.True(File.Exists(Path.Combine(root, "system", "extra.dll")));
                Assert.True(File.Exists(Path.Combine(root, "system", "notes.txt")));
                Assert.Equal("[Video]\nplayer's own", File.ReadAllText(Path.Combine(root, "system", "Option.ini")));
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Repair_hashes_every_file_and_fetches_one_changed_behind_the_cache()
        {
            string game = Env.Game(), root = Env.Temp();
            StandInServer s = Env.Serve(game, 1);
            try
            {
                Assert.Equal(UpdateResult.Updated, Env.Updater(root).Run());
                string ini = Path.Combine(root, "system", "l2.ini");
                // A fixed UTC time is kept so that the damaged file can later be given exactly the
                // same timestamp.
                DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(ini, written);
                // This run downloads nothing but records the new write time.
                Assert.Equal(UpdateResult.Launch, Env.Updater(root).Run());   // the cache learns that time
                byte[] good = File.ReadAllBytes(ini);
                byte[] bad = (byte[])good.Clone();
                // Flipping the low bit of the first byte keeps the length unchanged, so both size
                // and time still match what the cache holds.
                bad[0] ^= 1;
                File.WriteAllBytes(ini, bad);            // same size and time: the cache can't see it
                File.SetLastWriteTimeUtc(ini, written);

                // A normal run trusts the cache and launches with the damaged file in place.
                Assert.Equal(UpdateResult.Launch, Env.Updater(root).Run());
                // Passing true asks for every file to be hashed, which finds the one changed file,
                // so exactly one download follows.
                Updater repair = Env.Updater(root, true);
                Assert.Equal(UpdateResult.Updated, repair.Run());
                Assert.Equal(1, repair.Downloaded);
                Assert.Equal(good, File.ReadAllBytes(ini));
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Pause_stops_the_download_and_the_next_run_completes_it()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                Updater paused = Env.Updater(root);
                // Cancel is called from the first progress event that is not a scan, which means
                // as soon as downloading starts.
                paused.Progress += delegate(bool scanning, long done, long total, int i, int n, string file, double bps)
                {
                    if (!scanning) paused.Cancel();
                };
                Assert.Equal(UpdateResult.Cancelled, paused.Run());
                // The cancelled run must not have written patch.ver, so the install still counts
                // as unfinished.
                Assert.False(File.Exists(Path.Combine(root, "system", "patch.ver")));

                // A fresh Updater on the same root completes the download that was stopped.
                Assert.Equal(UpdateResult.Updated, Env.Updater(root).Run());
                Assert.True(File.Exists(Path.Combine(root, "system", "l2.exe")));
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Offline_plays_from_the_kept_signed_list_and_names_a_missing_file()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 3);
            Assert.Equal(UpdateResult.Updated, Env.Updater(root).Run());
            // The server is stopped here rather than in a finally block, because the rest of the
            // test needs it to be unreachable.
            s.Stop();

            Updater offline = Env.Updater(root);
            // With the server gone, the list kept from the last update lets the game launch
            // offline at version 3.
            Assert.Equal(UpdateResult.LaunchOffline, offline.Run());
            Assert.True(offline.Offline);
            Assert.Equal(3, offline.Manifest.Version);

            // Offline, a missing file can't be fetched, so the error names both the unreachable
            // server and the file.
            File.Delete(Path.Combine(root, "system", "l2.ini"));
            Updater missing = Env.Updater(root);
            Assert.Equal(UpdateResult.Failed, missing.Run());
            Assert.Contains("can't be reached", missing.Error);
            Assert.Contains("system/l2.ini", missing.Error);

            // Overwriting launcher.manifest so that it no longer matches its signature makes the
            // kept list unusable, and the offline path fails as well.
            File.WriteAllText(Path.Combine(root, "launcher.manifest"), "{\"version\":99,\"files\":[]}");   // not what was signed
            Updater forged = Env.Updater(root);
            Assert.Equal(UpdateResult.Failed, forged.Run());
            Assert.Contains("Can't reach the update server", forged.Error);
        }

        [Fact]
        public void A_list_signed_with_another_key_is_refused_and_nothing_is_downloaded()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1);
            // KeyField is static, so swapping in a different public key affects every Updater
            // until the finally block restores the server's key.
            Env.KeyField.SetValue(null, Env.RealKey);
            try
            {
                Updater u = Env.Updater(root);
                Assert.Equal(UpdateResult.Failed, u.Run());
                Assert.Contains("signature check", u.Error);
                // The refused list must stop the run before any game folder is created.
                Assert.False(Directory.Exists(Path.Combine(root, "system")));
                // QuickManifest applies the same signature check and reports the failure through
                // its out parameter.
                Assert.Null(Updater.QuickManifest(out string failure));
                Assert.Contains("signature check", failure);
            }
            finally
            {
                Env.KeyField.SetValue(null, StandInServer.PublicKeyXml);
                s.Stop();
            }
        }

        [Fact]
        public void No_list_on_the_server_says_so()
        {
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1);
            // Pointing the first patch base at a path the server doesn't serve makes the request
            // for the list return 404.
            Settings.PatchBases[0] = s.Url + "/nothing/";
            try
            {
                Updater u = Env.Updater(root);
                Assert.Equal(UpdateResult.Failed, u.Run());
                Assert.Contains("No update is published", u.Error);
                Assert.Contains("404", u.Error);
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Self_update_swaps_in_the_newer_launcher_and_keeps_the_old_one()
        {
            // The test overwrites the file of the assembly that holds Updater, and the previous
            // bytes end up in a .old file beside it.
            string self = typeof(Updater).Assembly.Location, old = self + ".old";
            byte[] mine = File.ReadAllBytes(self);
            string newer = Path.Combine(Env.Temp(), "MibeVio.exe");
            File.WriteAllBytes(newer, mine);
            // Appending text makes the newer launcher differ from the current one, so the run sees
            // an update to apply.
            File.AppendAllText(newer, "v20");
            string root = Env.Temp();
            StandInServer s = Env.Serve(Env.Game(), 1, 0, newer);
            try
            {
                // Restart means the run swapped in the new launcher and stopped before touching
                // any game files.
                Assert.Equal(UpdateResult.Restart, Env.Updater(root).Run());
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(self));
                Assert.Equal(mine, File.ReadAllBytes(old));
                Assert.False(Directory.Exists(Path.Combine(root, "system")));   // the game waits for the new launcher
            }
            finally
            {
                s.Stop();
                // Puts the original assembly back so that later tests run against unchanged bytes.
                if (File.Exists(old)) { File.Delete(self); File.Move(old, self); }
            }
        }
    }
}
