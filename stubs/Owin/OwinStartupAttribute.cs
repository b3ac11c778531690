// Stand-in for Microsoft.Owin's OwinStartupAttribute (Microsoft.Owin package, not served here).
using System;

namespace Microsoft.Owin
{
    /// <summary>
    /// Names the class whose Configuration(IAppBuilder) method WebApp.Start calls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; }
    }
}
