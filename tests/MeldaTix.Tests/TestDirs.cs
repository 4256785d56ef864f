using System;
using System.IO;
using System.IO.Pipes;
using Normezo.Viewer.Host.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Normezo.Viewer.Host.Tests {
    // Points the machine and per-user config at a fresh folder for each test.
    public abstract class TestDirs : IDisposable {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "meldatix-test-" + Guid.NewGuid().ToString("N"));

        protected TestDirs() {
            Directory.CreateDirectory(Root);
            AgentConfig.MachineDir = Path.Combine(Root, "machine");
            AgentConfig.DefaultPath = Path.Combine(Root, "user", "config.json");
        }

        public virtual void Dispose() {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

namespace Normezo.Viewer.Host.Tests {
    // The service's end of the helper pipe, played by the tests: Mono lacks the pipe's access
    // rules, and a name that a failed attempt took stays taken in this process, so the tests
    // take it before any ServiceCore tries.
    public static class ServicePipe {
        public static readonly NamedPipeServerStream Server = new NamedPipeServerStream(
            ServiceNames.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }
}
