/*
 * Starts one ApiServer for the whole "api" test collection and points ApiHandler.BaseUrl at it.
 * Port 0 lets the OS choose a free port. XDG_DATA_HOME is set to a fresh temporary folder before
 * any test runs, and that folder also holds the uploads.
 */
using System;
using System.IO;
using SelfUI.Handlers;
using Xunit;

namespace SelfUI.Tests
{
    /// <summary>
    /// Starts the API server replacement on 127.0.0.1 (free port) and keeps SelfUI's local data in a temporary folder.
    /// </summary>
    public sealed class ApiFixture : IDisposable
    {
        public ApiServer.ApiServer Server { get; }
        public string Home { get; }

        public ApiFixture()
        {
            Home = Path.Combine(Path.GetTempPath(), "selfui-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            Server = new ApiServer.ApiServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), 0, Path.Combine(Home, "uploads"));
            Server.Start();
            // This static URL is shared by every ApiHandler call.
            // ServerDownGivesNoDataAndKeepsLogs swaps it out and must put it back.
            ApiHandler.BaseUrl = Server.BaseUrl;
        }

        public void Dispose()
        {
            Server.Dispose();
            try
            {
                // Deletion errors are swallowed so that a locked file cannot fail teardown.
                Directory.Delete(Home, true);
            }
            catch
            {
            }
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
