// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;

namespace Nancy
{
    /// <summary>
    /// One request and, once a route has answered, its response.
    /// </summary>
    public class NancyContext
    {
        public Request Request { get; set; }

        public Response Response { get; set; }
    }

    /// <summary>
    /// Hooks run after a route has answered (module.After += ctx => ...).
    /// </summary>
    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> _hooks = new List<Action<NancyContext>>();

        public static AfterPipeline operator +(AfterPipeline pipeline, Action<NancyContext> hook)
        {
            pipeline._hooks.Add(hook);
            return pipeline;
        }

        public void Invoke(NancyContext context)
        {
            foreach (var hook in _hooks)
            {
                hook(context);
            }
        }
    }
}
