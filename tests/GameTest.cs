using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeTor.Tests
{
    /// <summary>Each test starts a fresh engine with its own PlayerPrefs folder.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "seldetor-tests", Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            Loop.Reset();
        }

        /// <summary>Ends the program and starts it again on the same saved data.</summary>
        protected void RestartProgram() => Loop.Reset();

        public void Dispose()
        {
            Loop.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
