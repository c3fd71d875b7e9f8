// Stand-in for Swashbuckle.Core (Swashbuckle.Application, not served here): it records the set-up that SwaggerConfig
// makes (API version and title, XML comment files, the conflicting-actions resolver, the UI's title, stylesheet and
// API-key field) on the HttpConfiguration's Properties. It generates no Swagger document and serves no UI.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure?.Invoke(config);
            httpConfig.Properties[typeof(SwaggerDocsConfig)] = config;
            return new SwaggerEnabledConfiguration(httpConfig);
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;

        public SwaggerEnabledConfiguration(HttpConfiguration httpConfig)
        {
            _httpConfig = httpConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            var config = new SwaggerUiConfig();
            configure?.Invoke(config);
            _httpConfig.Properties[typeof(SwaggerUiConfig)] = config;
        }
    }

    public class SwaggerDocsConfig
    {
        public string Version { get; private set; }
        public string Title { get; private set; }
        public List<string> XmlCommentsPaths { get; } = new List<string>();
        public Func<IEnumerable<ApiDescription>, ApiDescription> ConflictingActionsResolver { get; private set; }

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void IncludeXmlComments(string filePath)
        {
            XmlCommentsPaths.Add(filePath);
        }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver)
        {
            ConflictingActionsResolver = conflictingActionsResolver;
        }
    }

    public class SwaggerUiConfig
    {
        public string Title { get; private set; }
        public List<string> Stylesheets { get; } = new List<string>();
        public string ApiKeyName { get; private set; }
        public string ApiKeyIn { get; private set; }

        public void DocumentTitle(string title)
        {
            Title = title;
        }

        public void InjectStylesheet(Assembly resourceAssembly, string resourceName)
        {
            // The assembly is ignored and only the resource name is kept. Swashbuckle instead
            // reads the stylesheet from that assembly's embedded resources and serves it with the
            // UI.
            Stylesheets.Add(resourceName);
        }

        public void EnableApiKeySupport(string name, string apiKeyIn)
        {
            ApiKeyName = name;
            ApiKeyIn = apiKeyIn;
        }
    }
}
