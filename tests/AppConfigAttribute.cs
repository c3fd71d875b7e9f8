using System;
using System.Configuration;
using System.Reflection;
using Xunit.Sdk;

[assembly: Cyvivik.eContracts365.Tests.AppConfig]

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// Under Mono, System.Web swaps in a web configuration system the first time it is used (HttpUtility.HtmlEncode is
    /// enough), and that system finds no configuration in a test process: every app setting then reads empty. Before
    /// each test the application's configuration system is put back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AppConfigAttribute : BeforeAfterTestAttribute
    {
        public override void Before(MethodInfo methodUnderTest)
        {
            Restore();
        }

        public static void Restore()
        {
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            Type client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (field.GetValue(null).GetType() != client)
                field.SetValue(null, Activator.CreateInstance(client, true));
        }
    }
}
