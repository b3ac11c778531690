// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            // Lists and objects made by the model's constructor are replaced by the body's, not
            // added to.
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// Reads the request body as JSON into a TModel; an empty body gives a new TModel.
        /// </summary>
        public static TModel Bind<TModel>(this NancyModule module)
        {
            var body = module.Request.Body.AsString();
            var model = string.IsNullOrWhiteSpace(body)
                ? default(TModel)
                : JsonConvert.DeserializeObject<TModel>(body, Settings);

            return model == null ? Activator.CreateInstance<TModel>() : model;
        }
    }
}
