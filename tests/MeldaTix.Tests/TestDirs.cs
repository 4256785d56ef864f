using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Normezo.Viewer.Host.Tests {
    // Points the machine and per-user config at a fresh folder for each test.
    public abstract class TestDirs : IDisposable {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "meldatix-test-" + Guid.NewGuid().ToString("N"));

        protected TestDirs() {
            AgentConfig.MachineDir = Path.Combine(Root, "machine");
            AgentConfig.DefaultPath = Path.Combine(Root, "user", "config.json");
        }

        public virtual void Dispose() {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
