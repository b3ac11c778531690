// Stand-in for Nancy.Owin (Nancy's OWIN glue, not served here).
using Nancy.Bootstrapper;

namespace Nancy.Owin
{
    public class NancyOptions
    {
        public INancyBootstrapper Bootstrapper { get; set; }
    }
}
