using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using Normezo.Viewer.Host.Service;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Normezo.Viewer.Host.Tests.SessionTestsFirst", "MeldaTix.Tests")]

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

namespace Normezo.Viewer.Host.Tests {
    // Mono posts the quit of a context without a main form to the thread that first used
    // Windows Forms in the process; the helper, which shares this process with the form tests,
    // must be that thread to end when its pipe closes.
    public sealed class SessionTestsFirst : ITestCollectionOrderer {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.EndsWith(".SessionTests") ? 0 : 1);
    }
}
