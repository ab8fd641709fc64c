using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Xfe.View.AnalyzeFrame.Tests.MonoFramework", "Xfe.View.AnalyzeFrame.Tests")]

namespace Xfe.View.AnalyzeFrame.Tests
{
    /// <summary>
    /// xunit's own framework, made before it looks at this assembly's types: the test views derive
    /// from WPF types, so the Mono copies of those must be findable first.
    /// </summary>
    public class MonoFramework : XunitTestFramework
    {
        public MonoFramework(IMessageSink messageSink) : base(messageSink)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }
    }
}
