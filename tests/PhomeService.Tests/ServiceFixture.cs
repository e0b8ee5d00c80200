using System;
using System.IO;
using Xunit;

namespace PhomeService.Tests
{
    /// <summary>
    /// Lays out a fresh data directory under the temp folder and makes it the working directory
    /// before any test touches the service's singletons.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public string DataDir { get; }

        public ServiceFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "phome-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Directory.SetCurrentDirectory(DataDir);
        }

        public void Dispose()
        {
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
