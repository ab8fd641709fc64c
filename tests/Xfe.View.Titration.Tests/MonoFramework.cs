using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Xfe.View.Titration.Tests.MonoFramework", "Xfe.View.Titration.Tests")]

namespace Xfe.View.Titration.Tests
{
    /// <summary>
    /// xunit's own framework, made before it looks at this assembly's types: the views derive from
    /// WPF types, so the Mono copies of those must be findable first.
    /// </summary>
    public class MonoFramework : XunitTestFramework
    {
        public MonoFramework(IMessageSink messageSink) : base(messageSink)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }
    }
}
