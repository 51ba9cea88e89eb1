/*
 * Checks the text and level of CaldeRel's trace records by reading them back from the Memory
 * appender on the Trace logger. The constructor sets a test principal, forces CaldeRel's static
 * set-up, empties the appender and builds the fields expected between Action and Method. Each test
 * then calls Entry or Exit and compares what was rendered. The WCF test hosts TracedService on a
 * loopback port to show that the user name comes from the request's claim.
 */
namespace MinoTia.Tracing.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;

    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Repository.Hierarchy;
    using Xunit;

    [ServiceContract]
    public interface ITracedService
    {
        [OperationContract]
        void Run();
    }

    public class TracedService : ITracedService
    {
        public void Run()
        {
            CaldeRel.Entry(MethodBase.GetCurrentMethod(), DateTime.Now);
        }
    }

    public class CaldeRelTests : IDisposable
    {
        /// <summary>
        /// The milliseconds let the expected Time text, 20261213 08:30:15.250, check the yyyyMMdd
        /// HH:mm:ss.fff layout down to the millisecond.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 13, 8, 30, 15, 250);
        private readonly Logger logger;
        private readonly MemoryAppender memory;
        private readonly string fields;

        public CaldeRelTests()
        {
            // Gives the UserName#tester field, so it is set before any record is written.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("tester"), new string[0]);
            // First use of CaldeRel configures log4net from App.config.
            RuntimeHelpers.RunClassConstructor(typeof(CaldeRel).TypeHandle);
            logger = (Logger)LogManager.GetLogger(typeof(CaldeRel).Assembly, "Trace").Logger;
            memory = (MemoryAppender)logger.GetAppender("Memory");
            memory.Clear();
            // With no entry assembly the expected application name is w3wp.
            var application = Assembly.GetEntryAssembly()?.GetName().Name ?? "w3wp";
            fields = ",Application#" + application + ",UserName#tester,Class#CaldeRelTests,Method#";
        }

        public void Dispose()
        {
            // A test that changes the Trace logger's level leaves it changed, so each test ends by
            // setting it to Debug, where Exit records are still written.
            logger.Level = Level.Debug;
        }

        [Fact]
        public void Entry_WritesInfoRecord()
        {
            CaldeRel.Entry(MethodBase.GetCurrentMethod(), Start);

            var record = memory.GetEvents().Single();
            Assert.Equal(Level.Info, record.Level);
            Assert.Equal("Action#Entry" + fields + "Entry_WritesInfoRecord,Time#20261213 08:30:15.250", record.RenderedMessage);
        }

        [Fact]
        public void Exit_WritesDebugRecordWithDurationWithoutDays()
        {
            // Exit time is Start plus 1 day 02:03:04.005, so Time is 20261214 10:33:19.255, while
            // Duration reads 02:03:04.005 because the day is dropped.
            CaldeRel.Exit(MethodBase.GetCurrentMethod(), Start.Add(new TimeSpan(1, 2, 3, 4, 5)), Start);

            var record = memory.GetEvents().Single();
            Assert.Equal(Level.Debug, record.Level);
            Assert.Equal("Action#Exit" + fields + "Exit_WritesDebugRecordWithDurationWithoutDays,Time#20261214 10:33:19.255,Duration#02:03:04.005", record.RenderedMessage);
        }

        [Fact]
        public void LevelSwitches_FollowTraceLogger()
        {
            var method = MethodBase.GetCurrentMethod();
            // At Info the Info-level Entry record is written and the Debug-level Exit record is
            // not; at Warn neither is.
            logger.Level = Level.Info;
            Assert.True(CaldeRel.IsInfoEnable && CaldeRel.IsEntryEnabled);
            Assert.False(CaldeRel.IsExitEnabled);
            CaldeRel.Entry(method, Start);
            CaldeRel.Exit(method, Start, Start);
            Assert.Equal(new[] { Level.Info }, memory.GetEvents().Select(e => e.Level));

            memory.Clear();
            logger.Level = Level.Warn;
            Assert.False(CaldeRel.IsInfoEnable || CaldeRel.IsEntryEnabled || CaldeRel.IsExitEnabled);
            CaldeRel.Entry(method, Start);
            CaldeRel.Exit(method, Start, Start);
            Assert.Empty(memory.GetEvents());
        }

        [Fact]
        public void NullMethodOrNoDeclaringType_WritesNothing()
        {
            // A DynamicMethod has no DeclaringType, so together with null it covers both cases
            // that produce no record.
            var dynamicMethod = new DynamicMethod("Dynamic", typeof(void), Type.EmptyTypes);
            foreach (var method in new MethodBase[] { null, dynamicMethod })
            {
                CaldeRel.Entry(method, Start);
                CaldeRel.Exit(method, Start, Start);
            }

            Assert.Empty(memory.GetEvents());
        }

        [Fact]
        public void Entry_InWcfOperation_TakesUserFromWindowsClaim()
        {
            // Port 0 makes the system choose a free port, which is read back and released for the
            // service host to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/traced");
            listener.Stop();
            var binding = new BasicHttpBinding();
            var host = new ServiceHost(typeof(TracedService));
            // The claim's user, not the thread's tester principal, is what the assertion expects.
            host.AddServiceEndpoint(typeof(ITracedService), binding, address).Behaviors.Add(new WindowsClaimBehavior(@"DOMAIN\wcfuser"));
            host.Open();
            try
            {
                var factory = new ChannelFactory<ITracedService>(binding, new EndpointAddress(address));
                factory.CreateChannel().Run();
                factory.Close();
            }
            finally
            {
                host.Close();
            }

            Assert.Contains(@",UserName#DOMAIN\wcfuser,Class#TracedService,Method#Run,", memory.GetEvents().Single().RenderedMessage);
        }
    }
}
