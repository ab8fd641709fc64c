using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Xfe.View.Runtime.Tests.MonoFramework", "Xfe.View.Runtime.Tests")]

namespace Xfe.View.Runtime.Tests
{
    /// <summary>xunit's own framework, made after the Mono copies of the WPF types are findable.</summary>
    public class MonoFramework : XunitTestFramework
    {
        public MonoFramework(IMessageSink messageSink) : base(messageSink)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }
    }
}
