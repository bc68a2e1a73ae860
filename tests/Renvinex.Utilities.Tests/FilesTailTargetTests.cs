using NLog;
using NLog.Config;
using Renvinex.Utilities.Logging;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class FilesTailTargetTests
    {
        [Fact]
        public void LineNumbersGoOnAfterTheLoggingConfigurationIsReloaded()
        {
            // As the log tail runs: lines are logged and cleared, then a reload makes a new target.
            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            var first = new TailTarget();
            config.AddRuleForAllLevels(first);
            factory.Configuration = config;
            factory.GetLogger("tail").Info("one");
            factory.GetLogger("tail").Info("two");
            long lastLineNo = first.Clear();

            var second = new TailTarget();

            Assert.Equal(lastLineNo, second.LastLineNo);
            factory.Shutdown();
        }
    }
}
