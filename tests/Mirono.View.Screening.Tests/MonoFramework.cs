using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Mirono.View.Screening.Tests.MonoFramework", "Mirono.View.Screening.Tests")]

namespace Mirono.View.Screening.Tests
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
