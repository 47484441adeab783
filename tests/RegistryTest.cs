using System;
using Xunit;

// Registry and environment variables are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvavia.ViewerStub.Tests
{
    /// <summary>
    /// Each test starts and ends with none of this program's registrations or settings in the
    /// registry (the test host's own, under the HOME that test.runsettings gives it).
    /// </summary>
    public abstract class RegistryTest : IDisposable
    {
        protected RegistryTest() { Associations.UnregisterAll(); }

        public virtual void Dispose() { Associations.UnregisterAll(); }
    }
}
