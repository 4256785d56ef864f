using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Normezo.Viewer.Host.Service;
using Xunit;

namespace Normezo.Viewer.Host.Tests {
    public class SetupTests : TestDirs {
        const string Fp = "AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89";
        readonly List<string> said = new List<string>();

        // Mono has no service control manager: setup stops there, after the config is written.
        void UpToServiceControl(Action run) {
            try { run(); } catch (NotImplementedException) { }
        }

        [Fact]
        public void Configure_writes_server_fingerprint_and_password_key_but_no_password() {
            UpToServiceControl(() => ServiceSetup.ConfigureCommand(
                new Options { Server = "127.0.0.1:21116", ServerFingerprint = Fp, Password = "rahasia123" }, said.Add));

            var text = File.ReadAllText(AgentConfig.MachinePath);
            Assert.DoesNotContain("rahasia123", text);
            var cfg = AgentConfig.LoadMachine();
            Assert.Equal("127.0.0.1:21116", cfg.Server);
            Assert.Equal(Fp, cfg.EffectiveFingerprint);
            Assert.True(cfg.HasUnattendedPassword);
            Assert.Equal(64, cfg.DeviceKey.Length);
            Assert.Equal(cfg.DeviceKey, AgentConfig.LoadMachine().DeviceKey);
        }

        [Fact]
        public void First_configure_takes_id_key_and_server_from_the_user_config() {
            var user = AgentConfig.Load(AgentConfig.DefaultPath, true);
            user.Server = "relay.example:21116";
            user.ServerFingerprint = Fp;
            user.Save();

            UpToServiceControl(() => ServiceSetup.ConfigureCommand(new Options { Password = "rahasia123" }, said.Add));

            var cfg = AgentConfig.LoadMachine();
            Assert.Equal(user.DeviceKey, cfg.DeviceKey);
            Assert.Equal("relay.example:21116", cfg.Server);
            Assert.Contains("ID dan server diambil dari konfigurasi MeldaTix milik pengguna ini", said);

            // A new server drops the pinned fingerprint; the ID key stays.
            UpToServiceControl(() => ServiceSetup.ConfigureCommand(new Options { Server = "127.0.0.1:9" }, said.Add));
            cfg = AgentConfig.LoadMachine();
            Assert.Null(cfg.EffectiveFingerprint);
            Assert.Equal(user.DeviceKey, cfg.DeviceKey);
        }

        [Fact]
        public void Configure_refuses_missing_or_malformed_fields() {
            var e = Assert.Throws<ArgumentException>(() => ServiceSetup.ConfigureCommand(new Options { Server = "h:1" }, said.Add));
            Assert.Contains("--password", e.Message);
            e = Assert.Throws<ArgumentException>(() => ServiceSetup.ConfigureCommand(new Options { Password = "rahasia123" }, said.Add));
            Assert.Contains("--server", e.Message);
            e = Assert.Throws<ArgumentException>(() => ServiceSetup.ConfigureCommand(
                new Options { Server = "h:1", Password = "rahasia123", ServerFingerprint = "AB:CD" }, said.Add));
            Assert.Contains("64 digit hex", e.Message);
            Assert.False(File.Exists(AgentConfig.MachinePath));
        }

        [Fact]
        public void Install_enables_the_sas_policy_and_keeps_the_previous_value() {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
            using (var k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("SoftwareSASGeneration", 2, RegistryValueKind.DWord);
            try {
                var opt = new Options { Server = "127.0.0.1:21116", Password = "rahasia123" };
                UpToServiceControl(() => ServiceSetup.Install(opt, said.Add));
                UpToServiceControl(() => ServiceSetup.Install(opt, said.Add));

                using (var k = Registry.LocalMachine.OpenSubKey(key)) Assert.Equal(3, k.GetValue("SoftwareSASGeneration"));
                Assert.Equal(2, AgentConfig.LoadMachine().SasPolicyPrevious);
                Assert.Single(said, s => s.StartsWith("Kebijakan Windows SoftwareSASGeneration diaktifkan"));
            } finally {
                using (var k = Registry.LocalMachine.CreateSubKey(key)) k.DeleteValue("SoftwareSASGeneration", false);
            }
        }

        [Fact]
        public void Set_password_rejects_a_short_one_and_replaces_the_key() {
            UpToServiceControl(() => ServiceSetup.ConfigureCommand(new Options { Server = "h:1", Password = "rahasia123" }, said.Add));
            var before = AgentConfig.LoadMachine();

            Assert.Throws<ArgumentException>(() => ServiceSetup.SetPassword("1234567", said.Add));
            Assert.Equal(before.PasswordKey, AgentConfig.LoadMachine().PasswordKey);

            ServiceSetup.SetPassword("12345678", said.Add);
            var after = AgentConfig.LoadMachine();
            Assert.NotEqual(before.PasswordKey, after.PasswordKey);
            Assert.NotEqual(before.PasswordSalt, after.PasswordSalt);
            Assert.Equal(before.DeviceKey, after.DeviceKey);
        }
    }
}
