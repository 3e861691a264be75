/*
 * Starts and stops the service through a subclass that exposes its protected OnStart and OnStop. A
 * BasicHttpBinding channel then checks that the web service answers only while started and that
 * both events are logged.
 */
using System.ServiceModel;
using Sitecore.PrintStudio.DashBoardClient;
using Xunit;

namespace DashBoardServer.Tests
{
    public class ServiceTests
    {
        private class Service : Sitecore.PrintStudio.DashBoardServer.DashBoardServer
        {
            public void RunOnStart() => OnStart(new string[0]);

            public void RunOnStop() => OnStop();
        }

        [Fact]
        public void StartOpensTheWebServiceAndStopClosesIt()
        {
            Env.Reset();
            // The binding and address must match where OnStart opens the web service.
            ChannelFactory<IDashBoardWebService> factory = new ChannelFactory<IDashBoardWebService>(new BasicHttpBinding(), "http://localhost:8732/DashBoardWebService");
            Service service = new Service();

            service.RunOnStart();
            Assert.False(factory.CreateChannel().HasJob("Idle"));
            service.RunOnStop();

            // After stop nothing listens at the address, so the call fails with a
            // CommunicationException.
            Assert.ThrowsAny<CommunicationException>(() => factory.CreateChannel().HasJob("Idle"));
            Assert.Contains("INFO DashBoardService started.", Env.Log());
            Assert.Contains("INFO DashBoardService closed.", Env.Log());
        }
    }
}
