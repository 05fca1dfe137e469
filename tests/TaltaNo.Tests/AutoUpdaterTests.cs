using System;
using System.IO;
using System.Text;
using Xunit;

namespace TaltaNo.Tests
{
    /// <summary>The updater's rules: manifest, versions, the skipped version and SHA-256.</summary>
    public class AutoUpdaterTests
    {
        private const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        [Fact]
        public void ParseManifest_matches_keys_in_any_case_and_normalizes_the_values()
        {
            UpdateManifest m = AutoUpdater.ParseManifest(
                "{\"Version\":\" V1.2.0 \",\"URL\":\"https://updates.example/a.exe\",\"SHA256\":\"" + AbcSha256.ToUpperInvariant() + "\",\"notes\":\" 新增 \"}");

            Assert.Equal("1.2.0", m.Version);
            Assert.Equal("https://updates.example/a.exe", m.Url);
            Assert.Equal(AbcSha256, m.Sha256);
            Assert.Equal("新增", m.Notes);
        }

        [Theory]
        [InlineData(" ")]
        [InlineData("{\"version\":\"1.2.0-beta\",\"url\":\"https://updates.example/a.exe\"}")]
        [InlineData("{\"version\":\"1.2.0\",\"url\":\"http://updates.example/a.exe\"}")]
        [InlineData("{\"version\":\"1.2.0\"}")]
        public void ParseManifest_rejects_empty_text_bad_version_and_unsafe_url(string json)
        {
            Assert.Throws<InvalidDataException>(() => AutoUpdater.ParseManifest(json));
        }

        [Fact]
        public void IsNewerVersion_compares_normalized_versions_and_refuses_unparsable_ones()
        {
            Assert.True(AutoUpdater.IsNewerVersion("v1.1.1", AutoUpdater.AppVersion));
            Assert.False(AutoUpdater.IsNewerVersion("1.1.0.0", AutoUpdater.AppVersion));
            Assert.False(AutoUpdater.IsNewerVersion("1.0.9", AutoUpdater.AppVersion));
            Assert.False(AutoUpdater.IsNewerVersion("9", AutoUpdater.AppVersion));
            Assert.False(AutoUpdater.IsNewerVersion("1.2.0", "latest"));
        }

        [Fact]
        public void Skipped_version_is_matched_by_value_or_by_text_and_cleared()
        {
            string file = AutoUpdater.GetSkipVersionFilePath();
            byte[] saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                AutoUpdater.SaveSkippedVersion(" v1.2 ");
                Assert.True(AutoUpdater.IsVersionSkipped("1.2.0.0"));
                Assert.False(AutoUpdater.IsVersionSkipped("1.2.1"));

                AutoUpdater.SaveSkippedVersion("nightly");
                Assert.True(AutoUpdater.IsVersionSkipped(" NIGHTLY "));

                AutoUpdater.ClearSkippedVersion();
                Assert.False(File.Exists(file));
                Assert.False(AutoUpdater.IsVersionSkipped("nightly"));
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(file, saved);
                else AutoUpdater.ClearSkippedVersion();
            }
        }

        [Fact]
        public void Sha256_is_lowercase_hex_and_verified_only_at_full_length()
        {
            Assert.Equal(AbcSha256, AutoUpdater.ComputeSha256Hex(new MemoryStream(Encoding.ASCII.GetBytes("abc"))));

            Assert.True(AutoUpdater.VerifySha256(AbcSha256, " " + AbcSha256.ToUpperInvariant() + " "));
            Assert.False(AutoUpdater.VerifySha256(AbcSha256, AbcSha256.Substring(0, 63) + "e"));
            Assert.False(AutoUpdater.VerifySha256(AbcSha256.Substring(0, 12), AbcSha256.Substring(0, 12)));
            Assert.False(AutoUpdater.VerifySha256(AbcSha256, ""));
        }

        [Fact]
        public void Version_in_the_installer_file_name_keeps_only_safe_characters()
        {
            Assert.Equal("1.2.0", AutoUpdater.SanitizeVersionForFilename("../1.2.0"));
            Assert.Equal("1.2", AutoUpdater.SanitizeVersionForFilename("1..2/."));
            Assert.Equal("latest", AutoUpdater.SanitizeVersionForFilename("../"));
        }
    }
}
